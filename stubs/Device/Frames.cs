// Plain stand-in for a KNXnet/IP interface/router device (not a real one): KNXnet/IP 1.0 frame helpers.
using System;
using System.Net;
using System.Text;

namespace KnxDevice
{
	/// <summary>
	/// KNXnet/IP 1.0 frames as bytes: header 06 10, service type (2 bytes), total length (2 bytes); HPAI 08 01 ip port.
	/// </summary>
	internal static class Frames
	{
		public const int HeaderLength = 6;

		public const ushort ConnectRequest = 0x0205;
		public const ushort ConnectResponse = 0x0206;
		public const ushort ConnectionStateRequest = 0x0207;
		public const ushort ConnectionStateResponse = 0x0208;
		public const ushort DisconnectRequest = 0x0209;
		public const ushort DisconnectResponse = 0x020A;
		public const ushort DeviceConfigurationRequest = 0x0310;
		public const ushort DeviceConfigurationAck = 0x0311;
		public const ushort TunnelingRequest = 0x0420;
		public const ushort TunnelingAck = 0x0421;
		public const ushort RoutingIndication = 0x0530;

		/// <summary>builds a frame: header, then the parts one after the other</summary>
		public static byte[] Build(ushort serviceType, params byte[][] parts)
		{
			int length = HeaderLength;
			foreach (byte[] part in parts)
				length += part.Length;

			byte[] frame = new byte[length];
			frame[0] = 0x06;
			frame[1] = 0x10;
			frame[2] = (byte)(serviceType >> 8);
			frame[3] = (byte)serviceType;
			frame[4] = (byte)(length >> 8);
			frame[5] = (byte)length;

			int offset = HeaderLength;
			foreach (byte[] part in parts)
			{
				Buffer.BlockCopy(part, 0, frame, offset, part.Length);
				offset += part.Length;
			}
			return frame;
		}

		/// <summary>checks the header; gives the service type and the total length (not more than the datagram)</summary>
		public static bool TryParseHeader(byte[] data, int length, out ushort serviceType, out int totalLength)
		{
			serviceType = 0;
			totalLength = 0;
			if (length < HeaderLength || data[0] != 0x06 || data[1] != 0x10)
				return false;

			serviceType = (ushort)((data[2] << 8) | data[3]);
			totalLength = (data[4] << 8) | data[5];
			return totalLength >= HeaderLength && totalLength <= length;
		}

		/// <summary>HPAI 08 01 ip(4) port(2) of an endpoint</summary>
		public static byte[] Hpai(IPEndPoint endPoint)
		{
			byte[] hpai = new byte[8];
			hpai[0] = 0x08;
			hpai[1] = 0x01;
			Buffer.BlockCopy(endPoint.Address.GetAddressBytes(), 0, hpai, 2, 4);
			hpai[6] = (byte)(endPoint.Port >> 8);
			hpai[7] = (byte)endPoint.Port;
			return hpai;
		}

		/// <summary>reads an HPAI; NAT mode (0.0.0.0 or port 0) gives the datagram's source endpoint</summary>
		public static IPEndPoint ReadHpai(byte[] data, int offset, IPEndPoint source)
		{
			byte[] ip = new byte[4];
			Buffer.BlockCopy(data, offset + 2, ip, 0, 4);
			int port = (data[offset + 6] << 8) | data[offset + 7];
			IPAddress address = new IPAddress(ip);
			if (address.Equals(IPAddress.Any) || port == 0)
				return source;
			return new IPEndPoint(address, port);
		}

		/// <summary>the communication channel of a frame, -1 if it has none</summary>
		public static int ChannelOf(byte[] frame, int length)
		{
			ushort serviceType = (ushort)((frame[2] << 8) | frame[3]);
			switch (serviceType)
			{
				case ConnectResponse:
				case ConnectionStateRequest:
				case ConnectionStateResponse:
				case DisconnectRequest:
				case DisconnectResponse:
					return length > 6 ? frame[6] : -1;
				case DeviceConfigurationRequest:
				case DeviceConfigurationAck:
				case TunnelingRequest:
				case TunnelingAck:
					return length > 7 ? frame[7] : -1;
				default:
					return -1;
			}
		}

		public static string Name(ushort serviceType)
		{
			switch (serviceType)
			{
				case ConnectRequest: return "CONNECT_REQUEST";
				case ConnectResponse: return "CONNECT_RESPONSE";
				case ConnectionStateRequest: return "CONNECTIONSTATE_REQUEST";
				case ConnectionStateResponse: return "CONNECTIONSTATE_RESPONSE";
				case DisconnectRequest: return "DISCONNECT_REQUEST";
				case DisconnectResponse: return "DISCONNECT_RESPONSE";
				case DeviceConfigurationRequest: return "DEVICE_CONFIGURATION_REQUEST";
				case DeviceConfigurationAck: return "DEVICE_CONFIGURATION_ACK";
				case TunnelingRequest: return "TUNNELING_REQUEST";
				case TunnelingAck: return "TUNNELING_ACK";
				case RoutingIndication: return "ROUTING_INDICATION";
				default: return "0x" + serviceType.ToString("X4");
			}
		}

		/// <summary>hex of the first bytes of a frame</summary>
		public static string Hex(byte[] data, int length, int max = 40)
		{
			StringBuilder text = new StringBuilder();
			for (int i = 0; i < length && i < max; i++)
			{
				if (i > 0)
					text.Append(' ');
				text.Append(data[i].ToString("x2"));
			}
			if (length > max)
				text.Append(" ...");
			return text.ToString();
		}
	}
}
