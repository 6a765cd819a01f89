// Small working replacement for the KNXnet/IP client stack (Knx.EibnetIp): the routing connection.
// Stand-in, not the maker's library: KNXnet/IP routing (ROUTING_INDICATION 0x0530) over UDP multicast,
// only the members that the routing EDI in src/ uses.
//  - Enable() joins the multicast group on the local address's interface (none given: the default one) and
//    receives on UDP port 3671, on a socket bound to 0.0.0.0:3671 with SO_REUSEADDR so that other sockets and
//    processes (e.g. the device stand-in) can share the port.
//  - Write() sends from a separate socket with an ephemeral port, multicast interface = the local address and
//    multicast loopback on (other local receivers get the frame); the frames this connection sent come back
//    from that socket's endpoint and are recognised by it: OnRoutingInd gets only the frames of others.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Knx.cEMI;

namespace Knx.EibnetIp.RoutingImpl
{
	public class CRoutingConnection
	{
		public delegate void cEmiDataHandler(IPEndPoint source, cEmiTelegram telegram);

		/// <summary>a ROUTING_INDICATION from someone else; raised on the connection's receive thread</summary>
		public event cEmiDataHandler OnRoutingInd;

		public const int nKnxNetIpPort = 3671;
		private const byte cHeaderLength = 0x06;
		private const byte cProtocolVersion = 0x10;
		private const ushort wRoutingIndication = 0x0530;
		private const int nMulticastTtl = 16;
		private const int nPollMicroseconds = 200 * 1000;

		private readonly IPAddress _ipGroup;
		private readonly IPAddress _ipLocal;		// null: the default interface
		private readonly object _lockState = new object();
		private readonly object _lockSend = new object();

		private volatile Socket _sockReceive;
		private Socket _sockSend;
		private IPEndPoint _epSend;				// where the frames of this connection come from
		private List<IPAddress> _lstOwnAddresses;	// used when the send socket is bound to 0.0.0.0
		private Thread _threadReceive;
		private volatile bool _bEnabled;

		public CRoutingConnection(IPAddress group)
			: this(group, null)
		{
		}

		public CRoutingConnection(IPAddress group, IPAddress local)
		{
			if (group == null)
				throw new ArgumentNullException("group");
			_ipGroup = group;
			_ipLocal = local;
		}

		public bool Enabled
		{
			get { return _bEnabled; }
		}

		/// <summary>joins the group and starts receiving; throws an ApplicationException when that fails</summary>
		public void Enable()
		{
			lock (_lockState)
			{
				if (_bEnabled)
					return;

				Socket sockReceive = null;
				Socket sockSend = null;
				try
				{
					IPAddress ipInterface = (_ipLocal != null) ? _ipLocal : IPAddress.Any;

					sockReceive = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
					sockReceive.ExclusiveAddressUse = false;
					sockReceive.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
					sockReceive.Bind(new IPEndPoint(IPAddress.Any, nKnxNetIpPort));
					sockReceive.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership,
						new MulticastOption(_ipGroup, ipInterface));

					sockSend = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
					sockSend.Bind(new IPEndPoint(ipInterface, 0));
					if (_ipLocal != null)
					{
						sockSend.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface,
							_ipLocal.GetAddressBytes());
					}
					sockSend.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, true);
					sockSend.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, nMulticastTtl);

					_epSend = (IPEndPoint)sockSend.LocalEndPoint;
					_lstOwnAddresses = (_ipLocal != null) ? null : GetOwnIpv4Addresses();
				}
				catch (Exception e)
				{
					CloseQuietly(sockReceive);
					CloseQuietly(sockSend);
					throw new ApplicationException("KNXnet/IP routing: cannot join group " + _ipGroup + " on "
						+ ((_ipLocal != null) ? _ipLocal.ToString() : "the default interface") + ": " + e.Message, e);
				}

				_sockReceive = sockReceive;
				_sockSend = sockSend;
				_bEnabled = true;
				_threadReceive = new Thread(new ParameterizedThreadStart(ReceiveThread));
				_threadReceive.Name = "KNXnet/IP routing receive " + _ipGroup;
				_threadReceive.IsBackground = true;
				_threadReceive.Start(sockReceive);
			}
		}

		/// <summary>leaves the group and stops receiving</summary>
		public void Disable()
		{
			Thread threadReceive;
			Socket sockReceive;
			lock (_lockState)
			{
				if (!_bEnabled)
					return;
				_bEnabled = false;

				lock (_lockSend)
				{
					CloseQuietly(_sockSend);
					_sockSend = null;
				}

				sockReceive = _sockReceive;
				_sockReceive = null;
				try
				{
					sockReceive.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DropMembership,
						new MulticastOption(_ipGroup, (_ipLocal != null) ? _ipLocal : IPAddress.Any));
				}
				catch (Exception)
				{
					// closing the socket leaves the group anyway
				}
				threadReceive = _threadReceive;
				_threadReceive = null;
			}

			// the receive thread polls and sees that its socket is no longer the current one;
			// it must not wait for itself (Disable called from an OnRoutingInd handler)
			if (threadReceive != null && threadReceive != Thread.CurrentThread)
			{
				threadReceive.Join(2000);
			}
			CloseQuietly(sockReceive);
		}

		/// <summary>sends the frame as ROUTING_INDICATION to the group, port 3671</summary>
		public void Write(cEmiTelegram telegram)
		{
			if (telegram == null)
				throw new ArgumentNullException("telegram");

			int nCemiLength = telegram.Length;
			byte[] abCemi = telegram.Data;
			int nTotal = cHeaderLength + nCemiLength;
			byte[] abFrame = new byte[nTotal];
			abFrame[0] = cHeaderLength;
			abFrame[1] = cProtocolVersion;
			abFrame[2] = (byte)(wRoutingIndication >> 8);
			abFrame[3] = (byte)(wRoutingIndication & 0xFF);
			abFrame[4] = (byte)(nTotal >> 8);
			abFrame[5] = (byte)(nTotal & 0xFF);
			Array.Copy(abCemi, 0, abFrame, cHeaderLength, nCemiLength);

			lock (_lockSend)
			{
				if (!_bEnabled || _sockSend == null)
					throw new ApplicationException("KNXnet/IP routing: connection is not enabled");
				try
				{
					_sockSend.SendTo(abFrame, new IPEndPoint(_ipGroup, nKnxNetIpPort));
				}
				catch (SocketException e)
				{
					throw new ApplicationException("KNXnet/IP routing: send failed: " + e.Message, e);
				}
			}
		}

		#region receiving

		private void ReceiveThread(object oSocket)
		{
			Socket sock = (Socket)oSocket;
			byte[] abBuffer = new byte[1024];
			while (IsCurrentReceiveSocket(sock))
			{
				EndPoint epFrom = new IPEndPoint(IPAddress.Any, 0);
				int nReceived;
				try
				{
					if (!sock.Poll(nPollMicroseconds, SelectMode.SelectRead))
						continue;
					nReceived = sock.ReceiveFrom(abBuffer, ref epFrom);
				}
				catch (ObjectDisposedException)
				{
					break;
				}
				catch (SocketException)
				{
					if (!IsCurrentReceiveSocket(sock))
						break;
					continue;
				}

				if (!IsCurrentReceiveSocket(sock))
					break;

				IPEndPoint epSource = (IPEndPoint)epFrom;
				if (IsOwnFrame(epSource))
					continue;

				cEmiTelegram telegram = ParseRoutingIndication(abBuffer, nReceived);
				if (telegram == null)
					continue;

				cEmiDataHandler handler = OnRoutingInd;
				if (handler != null)
				{
					try
					{
						handler(epSource, telegram);
					}
					catch (Exception)
					{
						// a handler's failure must not stop the receiving
					}
				}
			}
		}

		private bool IsCurrentReceiveSocket(Socket sock)
		{
			return _bEnabled && ReferenceEquals(sock, _sockReceive);
		}

		private bool IsOwnFrame(IPEndPoint epSource)
		{
			IPEndPoint epSend = _epSend;
			if (epSend == null || epSource.Port != epSend.Port)
				return false;
			if (!epSend.Address.Equals(IPAddress.Any))
				return epSource.Address.Equals(epSend.Address);
			List<IPAddress> lstOwn = _lstOwnAddresses;
			return lstOwn != null && lstOwn.Contains(epSource.Address);
		}

		/// <summary>the cEMI frame of a ROUTING_INDICATION; null for anything else</summary>
		private static cEmiTelegram ParseRoutingIndication(byte[] abFrame, int nLength)
		{
			if (nLength < cHeaderLength + 2)
				return null;
			if (abFrame[0] != cHeaderLength || abFrame[1] != cProtocolVersion)
				return null;
			ushort wService = (ushort)((abFrame[2] << 8) | abFrame[3]);
			if (wService != wRoutingIndication)
				return null;
			int nTotal = (abFrame[4] << 8) | abFrame[5];
			if (nTotal > nLength || nTotal < cHeaderLength + 2)
				return null;
			byte[] abCemi = new byte[nTotal - cHeaderLength];
			Array.Copy(abFrame, cHeaderLength, abCemi, 0, abCemi.Length);
			try
			{
				return new cEmiTelegram(abCemi);
			}
			catch (Exception)
			{
				return null;
			}
		}

		#endregion

		#region helpers

		private static List<IPAddress> GetOwnIpv4Addresses()
		{
			List<IPAddress> lstResult = new List<IPAddress>();
			try
			{
				foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
				{
					foreach (UnicastIPAddressInformation addrInfo in nic.GetIPProperties().UnicastAddresses)
					{
						if (addrInfo.Address.AddressFamily == AddressFamily.InterNetwork)
							lstResult.Add(addrInfo.Address);
					}
				}
			}
			catch (Exception)
			{
				// without the list, frames from 127.0.0.1 are still recognised below
			}
			if (!lstResult.Contains(IPAddress.Loopback))
				lstResult.Add(IPAddress.Loopback);
			// a socket bound to 0.0.0.0 sending on lo (route 224.0.0.0/4 dev lo, no source address of link
			// scope) is seen with source 0.0.0.0: such a frame can only come from this machine
			lstResult.Add(IPAddress.Any);
			return lstResult;
		}

		private static void CloseQuietly(Socket sock)
		{
			if (sock == null)
				return;
			try
			{
				sock.Close();
			}
			catch (Exception)
			{
			}
		}

		#endregion
	}
}
