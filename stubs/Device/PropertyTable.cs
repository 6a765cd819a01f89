// Plain stand-in for a KNXnet/IP interface/router device (not a real one): its small in-memory property table.
using System;
using System.Collections.Generic;

namespace KnxDevice
{
	/// <summary>
	/// Properties of interface objects (instance 1 only), each an array of elements of one size.
	/// Element indexes are 1-based; index 0 is the element count.
	/// </summary>
	internal sealed class PropertyTable
	{
		/// <summary>cEMI error codes in a negative M_PropRead.con / M_PropWrite.con</summary>
		public const byte ErrorNone = 0x00;
		public const byte ErrorReadOnly = 0x03;
		public const byte ErrorNonexistentProperty = 0x07;
		public const byte ErrorIndexRange = 0x09;

		private sealed class Entry
		{
			public ushort _objectType;
			public byte _pid;
			public int _elementSize;
			public byte[] _data;
		}

		private readonly List<Entry> _entries = new List<Entry>();
		private readonly object _lock = new object();

		public void Add(ushort objectType, byte pid, int elementSize, byte[] data)
		{
			lock (_lock)
			{
				_entries.Add(new Entry { _objectType = objectType, _pid = pid, _elementSize = elementSize, _data = (byte[])data.Clone() });
			}
		}

		/// <summary>all elements of a property, null if there is none</summary>
		public byte[] Get(ushort objectType, byte pid)
		{
			lock (_lock)
			{
				Entry entry = Find(objectType, 1, pid);
				return entry == null ? null : (byte[])entry._data.Clone();
			}
		}

		/// <summary>replaces all elements of a property (the element count follows the length)</summary>
		public void Set(ushort objectType, byte pid, byte[] data)
		{
			lock (_lock)
			{
				Entry entry = Find(objectType, 1, pid);
				if (entry == null)
					throw new ArgumentException("no property " + pid + " in object type " + objectType);
				if (data == null || data.Length % entry._elementSize != 0)
					throw new ArgumentException("value length is not a multiple of the element size " + entry._elementSize);
				entry._data = (byte[])data.Clone();
			}
		}

		/// <summary>one element (1-based index) read as a big-endian number, 0 if there is none</summary>
		public ushort GetWord(ushort objectType, byte pid, int index)
		{
			lock (_lock)
			{
				Entry entry = Find(objectType, 1, pid);
				if (entry == null || entry._elementSize != 2 || index < 1 || index * 2 > entry._data.Length)
					return 0;
				return (ushort)((entry._data[index * 2 - 2] << 8) | entry._data[index * 2 - 1]);
			}
		}

		/// <summary>reads count elements from start; start 0 gives the element count (2 bytes). Returns an error code.</summary>
		public byte Read(ushort objectType, byte instance, byte pid, int count, int start, out byte[] data)
		{
			data = null;
			lock (_lock)
			{
				Entry entry = Find(objectType, instance, pid);
				if (entry == null)
					return ErrorNonexistentProperty;

				int elements = entry._data.Length / entry._elementSize;
				if (start == 0)
				{
					if (count != 1)
						return ErrorIndexRange;
					data = new byte[] { (byte)(elements >> 8), (byte)elements };
					return ErrorNone;
				}
				if (count < 1 || start + count - 1 > elements)
					return ErrorIndexRange;

				data = new byte[count * entry._elementSize];
				Buffer.BlockCopy(entry._data, (start - 1) * entry._elementSize, data, 0, data.Length);
				return ErrorNone;
			}
		}

		/// <summary>writes count elements from start (within the present elements). Returns an error code.</summary>
		public byte Write(ushort objectType, byte instance, byte pid, int count, int start, byte[] data)
		{
			lock (_lock)
			{
				Entry entry = Find(objectType, instance, pid);
				if (entry == null)
					return ErrorNonexistentProperty;
				if (start == 0)
					return ErrorReadOnly;

				int elements = entry._data.Length / entry._elementSize;
				if (count < 1 || start + count - 1 > elements || data.Length != count * entry._elementSize)
					return ErrorIndexRange;

				Buffer.BlockCopy(data, 0, entry._data, (start - 1) * entry._elementSize, data.Length);
				return ErrorNone;
			}
		}

		private Entry Find(ushort objectType, byte instance, byte pid)
		{
			if (instance != 1)
				return null;
			foreach (Entry entry in _entries)
			{
				if (entry._objectType == objectType && entry._pid == pid)
					return entry;
			}
			return null;
		}
	}
}
