// Small working replacement for the cEMI frame library (Knx.cEMI): a cEMI frame (KNX 03.06.03) held as bytes.
// Stand-in, not the maker's library: only the members that the EDIs in src/ and the KNXnet/IP stand-in use.
// Layout: [0] message code, [1] additional-info length (AddIL), the info blocks (type, length, value),
// then from ServiceInformationStart (= 2 + AddIL): Ctrl1, Ctrl2, SA (2), DA (2), length, TPCI/APCI, data.
using System;

namespace Knx.cEMI
{
	/// <summary>a cEMI frame, held as its bytes</summary>
	public class cEmiTelegram : ICloneable
	{
		/// <summary>cEMI message codes</summary>
		public enum cEmiService : byte
		{
			L_Raw_Data_req = 0x10,
			L_Data_req = 0x11,
			LDataReq = L_Data_req,
			L_DataRequest = L_Data_req,
			/// <summary>EMI 2 code of L_SystemBroadcast.req</summary>
			LDataSystemReq = 0x17,
			L_DataInd = 0x29,
			L_Busmon_ind = 0x2B,
			L_Busmon_Ind = L_Busmon_ind,
			LBusmonInd = L_Busmon_ind,
			L_Data_con = 0x2E,
			L_DataCon = L_Data_con,
			L_Raw_Data_con = 0x2F,
			TDataConnectedReq = 0x41,
			/// <summary>EMI 2 code: cEMI has no T_Data_Connected.con</summary>
			TDataConnectedCon = 0x8E,
			/// <summary>the answer to the 0xAC (read) / 0xA6 (write) requests the local download EDI takes: 0xAB,
			/// as M_PropRead.con 0xFB answers M_PropRead.req 0xFC</summary>
			DevicePropertyDescriptionInd = 0xAB,
			M_PropWrite_req = 0xF6,
			M_PropWrite_Req = M_PropWrite_req,
			M_PropRead_con = 0xFB,
			M_PropRead_Con = M_PropRead_con,
			M_PropRead_req = 0xFC,
			M_PropRead_Req = M_PropRead_req
		}

		/// <summary>control field 1 (a copy: change it, then set it back through Ctrl1)</summary>
		public struct CControlField1
		{
			public enum eFrameType { Extended, Standard }

			private byte _bValue;

			public CControlField1(byte bValue)
			{
				_bValue = bValue;
			}

			public byte Value
			{
				get { return _bValue; }
			}

			/// <summary>bit 7: set = standard frame, clear = extended frame</summary>
			public eFrameType FrameType
			{
				get { return (_bValue & 0x80) != 0 ? eFrameType.Standard : eFrameType.Extended; }
			}

			/// <summary>bit 5, inverted: true = bit clear (repeat allowed; in an indication: a repeated frame),
			/// false = bit set (do not repeat; in an indication: not a repeated frame)</summary>
			public bool RepeatFlag
			{
				set { _bValue = SetBit(_bValue, 0x20, !value); }
			}

			/// <summary>bit 0: true = error (negative confirmation)</summary>
			public bool ConfirmFlag
			{
				set { _bValue = SetBit(_bValue, 0x01, value); }
			}
		}

		/// <summary>control field 2 (a copy, read through Ctrl2)</summary>
		public struct CControlField2
		{
			public enum eAddressType { IndividualAddress, GroupAddress }

			private byte _bValue;

			public CControlField2(byte bValue)
			{
				_bValue = bValue;
			}

			/// <summary>bit 7: set = group address, clear = individual address</summary>
			public eAddressType AddressType
			{
				get { return (_bValue & 0x80) != 0 ? eAddressType.GroupAddress : eAddressType.IndividualAddress; }
			}
		}

		private byte[] _rgData;

		public cEmiTelegram()
		{
			_rgData = new byte[0];
		}

		public cEmiTelegram(int length)
		{
			_rgData = new byte[length];
		}

		/// <summary>copies the frame; a longer buffer (e.g. a FalconMessage2's 512 bytes) is kept whole</summary>
		public cEmiTelegram(byte[] frame)
		{
			_rgData = (byte[])frame.Clone();
		}

		public void InitializeFromcEmiFrame(int length, byte[] data)
		{
			_rgData = new byte[length];
			Array.Copy(data, _rgData, length);
		}

		/// <summary>the frame bytes; set replaces the frame</summary>
		public byte[] Data
		{
			get { return _rgData; }
			set { _rgData = value; }
		}

		public int Length
		{
			get { return _rgData.Length; }
		}

		public byte this[int index]
		{
			get { return _rgData[index]; }
			set { _rgData[index] = value; }
		}

		public cEmiService Service
		{
			get { return (cEmiService)ByteAt(0); }
			set { _rgData[0] = (byte)value; }
		}

		public int AddIL
		{
			get { return ByteAt(1); }
		}

		public int ServiceInformationStart
		{
			get { return 2 + AddIL; }
		}

		public CControlField1 Ctrl1
		{
			get { return new CControlField1(ByteAt(ServiceInformationStart)); }
			set { _rgData[ServiceInformationStart] = value.Value; }
		}

		public CControlField2 Ctrl2
		{
			get { return new CControlField2(ByteAt(ServiceInformationStart + 1)); }
		}

		/// <summary>source address</summary>
		public ushort SA
		{
			get { return (ushort)((ByteAt(ServiceInformationStart + 2) << 8) | ByteAt(ServiceInformationStart + 3)); }
			set
			{
				_rgData[ServiceInformationStart + 2] = (byte)(value >> 8);
				_rgData[ServiceInformationStart + 3] = (byte)value;
			}
		}

		/// <summary>destination address</summary>
		public ushort DA
		{
			get { return (ushort)((ByteAt(ServiceInformationStart + 4) << 8) | ByteAt(ServiceInformationStart + 5)); }
		}

		public void AddWordToAdditionalInfo(AdditionalInformation.ID id, ushort value)
		{
			AddToAdditionalInfo(id, new byte[] { (byte)(value >> 8), (byte)value });
		}

		public void AddByteToAdditionalInfo(AdditionalInformation.ID id, byte value)
		{
			AddToAdditionalInfo(id, new byte[] { value });
		}

		public void Resize(int newLength)
		{
			Array.Resize(ref _rgData, newLength);
		}

		public object Clone()
		{
			return new cEmiTelegram(_rgData);
		}

		/// <summary>inserts a type-length-value block at the end of the additional info</summary>
		private void AddToAdditionalInfo(AdditionalInformation.ID id, byte[] rgValue)
		{
			if (_rgData.Length < 2)
			{
				Resize(2);
			}
			int iInsertAt = ServiceInformationStart;
			int iBlockLength = 2 + rgValue.Length;
			byte[] rgNew = new byte[_rgData.Length + iBlockLength];
			Array.Copy(_rgData, 0, rgNew, 0, iInsertAt);
			rgNew[iInsertAt] = (byte)id;
			rgNew[iInsertAt + 1] = (byte)rgValue.Length;
			Array.Copy(rgValue, 0, rgNew, iInsertAt + 2, rgValue.Length);
			Array.Copy(_rgData, iInsertAt, rgNew, iInsertAt + iBlockLength, _rgData.Length - iInsertAt);
			rgNew[1] = (byte)(rgNew[1] + iBlockLength);
			_rgData = rgNew;
		}

		/// <summary>the byte at index, 0 beyond the frame</summary>
		private byte ByteAt(int index)
		{
			return index < _rgData.Length ? _rgData[index] : (byte)0;
		}

		private static byte SetBit(byte bValue, byte bMask, bool bSet)
		{
			return bSet ? (byte)(bValue | bMask) : (byte)(bValue & ~bMask);
		}
	}

	/// <summary>additional information blocks of a cEMI frame</summary>
	public class AdditionalInformation
	{
		public enum ID : byte
		{
			BusmonStatusInformation = 0x03,
			TimestampRelativeTime24BitTick = 0x04
		}
	}
}
