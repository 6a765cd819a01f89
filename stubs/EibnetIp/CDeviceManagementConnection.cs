// Small working replacement for the KNXnet/IP client stack (Knx.EibnetIp), not the maker's library:
// a device-management connection (KNXnet/IP 1.0 over UDP) with the property services the EDIs in src/ use.
using System;
using System.Threading;
using Knx.EibnetIp.CoreImpl;
using Knx.EibnetIp.Types;

namespace Knx.EibnetIp.DeviceManagementImpl
{
	/// <summary>
	/// A KNXnet/IP device management connection: CONNECT_REQUEST with CRI 02 03, cEMI frames both ways in
	/// DEVICE_CONFIGURATION_REQUESTs; M_PropRead / M_PropWrite on the KNXnet/IP device's interface objects.
	/// </summary>
	public class CDeviceManagementConnection : CEibnetIpConnection
	{
		private const byte M_PropRead_req = 0xFC;
		private const byte M_PropRead_con = 0xFB;
		private const byte M_PropWrite_req = 0xF6;
		private const byte M_PropWrite_con = 0xF5;
		/// <summary>the KNXnet/IP parameter object, the one WriteProperty writes into</summary>
		private const ushort IpParameterObjectType = 11;

		private int _nPropertyTimeoutMs = 3000;

		/// <summary>one property request at a time</summary>
		private readonly object _propertyLock = new object();
		private readonly object _awaitLock = new object();
		private CAwaitedConfirm _awaited;

		/// <param name="serverControlEndpoint">the KNXnet/IP device's control endpoint</param>
		/// <param name="natMode">true: HPAIs 0.0.0.0:0</param>
		public CDeviceManagementConnection(CIpv4Hpai serverControlEndpoint, bool natMode)
			: base(serverControlEndpoint, null, natMode)
		{
		}

		/// <summary>
		/// Reads property values (M_PropRead): the value bytes after the 7-byte header of the M_PropRead.con
		/// (start 0: the element count, 2 bytes). An error answer or none throws an ApplicationException.
		/// </summary>
		public byte[] ReadPropertyValues(ushort objectType, byte pid, int count, int start)
		{
			byte[] con = ReadProperty(objectType, pid, count, start);
			byte[] values = new byte[con.Length - 7];
			Array.Copy(con, 7, values, 0, values.Length);
			return values;
		}

		/// <summary>
		/// Reads property values (M_PropRead): the whole M_PropRead.con frame. An error answer or none throws
		/// an ApplicationException.
		/// </summary>
		public byte[] ReadProperty(ushort objectType, byte pid, int count, int start)
		{
			return PropertyService(M_PropRead_req, M_PropRead_con, objectType, pid, count, start, new byte[0]);
		}

		/// <summary>writes a 2-byte value (M_PropWrite) into the KNXnet/IP parameter object (type 11, instance 1)</summary>
		public void WriteProperty(byte pid, int count, int start, ushort value)
		{
			PropertyService(M_PropWrite_req, M_PropWrite_con, IpParameterObjectType, pid, count, start,
				new byte[] { (byte)(value >> 8), (byte)value });
		}

		protected override byte[] GetConnectionRequestInformation()
		{
			return new byte[] { 0x02, 0x03 };
		}

		protected override ushort DataRequestService
		{
			get { return DeviceConfigurationRequest; }
		}

		protected override ushort DataAckService
		{
			get { return DeviceConfigurationAck; }
		}

		/// <summary>an awaited property confirm is taken here; anything else goes to OnReceiveData</summary>
		protected override bool TakeReceivedFrame(byte[] cemi)
		{
			lock (_awaitLock)
			{
				CAwaitedConfirm awaited = _awaited;
				if (awaited == null || awaited._confirm != null || !awaited.Matches(cemi))
					return false;
				awaited._confirm = cemi;
				awaited._event.Set();
				return true;
			}
		}

		/// <summary>sends a property request and waits for its confirm; returns the confirm frame</summary>
		private byte[] PropertyService(byte requestCode, byte confirmCode, ushort objectType, byte pid, int count, int start, byte[] data)
		{
			lock (_propertyLock)
			{
				// message code, object type, instance 1, PID, NoE (4 bits) and start index (12 bits), data
				byte[] request = new byte[7 + data.Length];
				request[0] = requestCode;
				request[1] = (byte)(objectType >> 8);
				request[2] = (byte)objectType;
				request[3] = 0x01;
				request[4] = pid;
				request[5] = (byte)(((count & 0x0F) << 4) | ((start >> 8) & 0x0F));
				request[6] = (byte)start;
				Array.Copy(data, 0, request, 7, data.Length);

				string sWhat = (requestCode == M_PropRead_req ? "M_PropRead" : "M_PropWrite") + " object " + objectType
					+ " PID " + pid + " count " + count + " start " + start;
				CAwaitedConfirm awaited = new CAwaitedConfirm(confirmCode, request);
				lock (_awaitLock)
				{
					_awaited = awaited;
				}
				try
				{
					SendData(request);
					if (!awaited._event.WaitOne(_nPropertyTimeoutMs))
					{
						Log.Error(sWhat + ": no confirm");
						throw new ApplicationException(sWhat + ": no confirm");
					}
					byte[] confirm = awaited._confirm;
					if (confirm.Length < 7 || (confirm[5] >> 4) == 0)
					{
						string sError = confirm.Length > 7 ? " 0x" + confirm[7].ToString("X2") : "";
						Log.Error(sWhat + ": error" + sError);
						throw new ApplicationException(sWhat + ": error" + sError);
					}
					return confirm;
				}
				finally
				{
					lock (_awaitLock)
					{
						_awaited = null;
					}
					awaited._event.Close();
				}
			}
		}

		/// <summary>the confirm awaited for a property request: same object type, instance, PID and start index</summary>
		private sealed class CAwaitedConfirm
		{
			public readonly byte _confirmCode;
			public readonly byte[] _request;
			public readonly ManualResetEvent _event = new ManualResetEvent(false);
			public byte[] _confirm;

			public CAwaitedConfirm(byte confirmCode, byte[] request)
			{
				_confirmCode = confirmCode;
				_request = request;
			}

			public bool Matches(byte[] cemi)
			{
				return cemi.Length >= 7 && cemi[0] == _confirmCode
					&& cemi[1] == _request[1] && cemi[2] == _request[2] && cemi[3] == _request[3] && cemi[4] == _request[4]
					&& (cemi[5] & 0x0F) == (_request[5] & 0x0F) && cemi[6] == _request[6];
			}
		}
	}
}
