// Small working replacement for the KNXnet/IP client stack (Knx.EibnetIp): the shared types.
// Stand-in, not the maker's library: only the members that the EDIs in src/ use.
using System;
using System.Net;
using Knx.cEMI;

namespace Knx.EibnetIp.Types
{
	/// <summary>host protocol address information (IPv4 address and UDP port), compared by value</summary>
	public class CIpv4Hpai : IComparable
	{
		private IPAddress _ipAddress;
		private ushort _portNumber;

		public CIpv4Hpai(IPAddress ipAddress, ushort portNumber)
		{
			_ipAddress = ipAddress;
			_portNumber = portNumber;
		}

		public IPAddress IpAddress
		{
			get { return _ipAddress; }
		}

		public ushort PortNumber
		{
			get { return _portNumber; }
		}

		public int CompareTo(object obj)
		{
			CIpv4Hpai other = (CIpv4Hpai)obj;
			int nResult = string.CompareOrdinal(_ipAddress.ToString(), other._ipAddress.ToString());
			return nResult != 0 ? nResult : _portNumber.CompareTo(other._portNumber);
		}

		public override string ToString()
		{
			return _ipAddress + ":" + _portNumber;
		}
	}

	/// <summary>KNX tunnel layer codes of a tunneling CONNECT_REQUEST</summary>
	public enum TunnelingKnxLayer : byte
	{
		Undefined = 0x00,
		UNDEFINED = Undefined,
		TL_LINK = 0x02,
		LinkLayer = TL_LINK,
		TunnelingLinkLayer = TL_LINK,
		TL_BUSMONITOR = 0x80,
		BusmonitorLayer = TL_BUSMONITOR
	}

	public enum eTunnelTypeLayer : byte
	{
		eBusMonitoring = 0x80
	}

	/// <summary>status codes of a CONNECT_RESPONSE</summary>
	public enum eConnectError : byte
	{
		e_connection_type_not_supported = 0x22,
		e_connection_option_not_supported = 0x23,
		e_connection_limit_exceeded = 0x24
	}

	public class DeviceInfo
	{
		private CIpv4Hpai _controlEndpoint;
		private IPAddress _localAddress;

		public DeviceInfo(string name, CIpv4Hpai controlEndpoint, IPAddress localAddress)
		{
			_controlEndpoint = controlEndpoint;
			_localAddress = localAddress;
		}

		public CIpv4Hpai ControlEndpoint
		{
			get { return _controlEndpoint; }
		}

		public IPAddress LocalAddress
		{
			get { return _localAddress; }
		}
	}

	/// <summary>a cEMI frame handed to a connection's Write</summary>
	public class cEmiData
	{
		public cEmiTelegram cEmiTel;
	}
}

namespace Knx.EibnetIp
{
	/// <summary>thrown by Connect() when the server answers a CONNECT_REQUEST with an error status</summary>
	public class EibnetIpConnectException : ApplicationException
	{
		private byte _errorCode;

		public EibnetIpConnectException(byte errorCode)
			: base("KNXnet/IP connect refused, status 0x" + errorCode.ToString("X2"))
		{
			_errorCode = errorCode;
		}

		public byte ErrorCode
		{
			get { return _errorCode; }
		}
	}
}

namespace Knx.Auxiliary
{
	/// <summary>hands the log lines of a connection to whoever listens</summary>
	public class KnxLogHelper
	{
		public delegate void InfoLogHandler(string sInfoLog);
		public delegate void ErrorLogHandler(string sErrorLog);

		public event InfoLogHandler OnInfoLog;
		public event ErrorLogHandler OnErrorLog;

		public string sSourceDescription = "";

		public void Info(string text)
		{
			InfoLogHandler handler = OnInfoLog;
			if (handler != null)
				handler(sSourceDescription + " " + text);
		}

		public void Error(string text)
		{
			ErrorLogHandler handler = OnErrorLog;
			if (handler != null)
				handler(sSourceDescription + " " + text);
		}
	}
}
