// Plain stand-in for a KNXnet/IP interface/router device (not a real one): tunneling, device management and
// routing over UDP, KNXnet/IP 1.0, with a few channels and a small property table. Nothing more.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace KnxDevice
{
	/// <summary>
	/// The stand-in device. Listens on an address and port; answers CONNECT, CONNECTIONSTATE and DISCONNECT,
	/// tunnels L_Data frames between its tunnels and the routing group, and answers M_PropRead / M_PropWrite
	/// on device management connections.
	/// </summary>
	public sealed class Device : IDisposable
	{
		public const int RoutingPort = 3671;
		public static readonly IPAddress RoutingGroup = IPAddress.Parse("224.0.23.12");

		public const ushort DeviceObjectType = 0;
		public const ushort ParameterObjectType = 11;
		public const byte PidIndividualAddress = 52;
		public const byte PidAdditionalIndividualAddresses = 53;
		public const byte PidMaxApduLength = 56;
		public const byte PidSerialNumber = 83;

		private const byte StatusNoError = 0x00;
		private const byte StatusConnectionId = 0x21;
		private const byte StatusConnectionType = 0x22;
		private const byte StatusConnectionOption = 0x23;
		private const byte StatusNoMoreConnections = 0x24;

		private const byte LayerLink = 0x02;
		private const byte LayerBusmonitor = 0x80;

		private const byte LDataReq = 0x11;
		private const byte LDataInd = 0x29;
		private const byte LBusmonInd = 0x2B;
		private const byte LDataCon = 0x2E;
		private const byte MPropWriteCon = 0xF5;
		private const byte MPropWriteReq = 0xF6;
		private const byte MPropReadCon = 0xFB;
		private const byte MPropReadReq = 0xFC;

		private const int MaxDeviceManagementConnections = 8;
		private const int ReceiveTimeoutMilliseconds = 500;

		private IPEndPoint _endPoint;
		private readonly int _maxTunnels;
		private readonly PropertyTable _properties = new PropertyTable();
		private readonly Dictionary<byte, Channel> _channels = new Dictionary<byte, Channel>();
		private readonly object _lock = new object();
		private readonly List<byte[]> _sentIndications = new List<byte[]>();
		private byte _lastChannelId;
		private Socket _socket;
		private Socket _routingSocket;
		private Thread _receiveThread;
		private Thread _routingThread;
		private volatile bool _running;
		private volatile bool _routing;
		private TextWriter _log = Console.Out;

		public Device(IPAddress address, int port, int maxTunnels = 4)
		{
			_endPoint = new IPEndPoint(address, port);
			_maxTunnels = maxTunnels;

			_properties.Add(ParameterObjectType, PidIndividualAddress, 2, new byte[] { 0x11, 0x00 });
			byte[] additional = new byte[maxTunnels * 2];
			for (int i = 0; i < maxTunnels; i++)
			{
				ushort a = (ushort)(0x11C9 + i);
				additional[i * 2] = (byte)(a >> 8);
				additional[i * 2 + 1] = (byte)a;
			}
			_properties.Add(ParameterObjectType, PidAdditionalIndividualAddresses, 2, additional);
			// the serial number in 2-byte elements: the local download EDI reads its first element
			_properties.Add(ParameterObjectType, PidSerialNumber, 2, new byte[] { 0x00, 0xC5, 0x01, 0x02, 0x03, 0x04 });
			_properties.Add(DeviceObjectType, PidMaxApduLength, 2, new byte[] { 0x00, 0xF8 });
		}

		/// <summary>where each frame received and sent is written, one line each; null: nowhere</summary>
		public TextWriter Log
		{
			set { _log = value == null ? null : TextWriter.Synchronized(value); }
		}

		/// <summary>the number of open tunnel and device management connections</summary>
		public int ConnectionCount
		{
			get { lock (_lock) { return _channels.Count; } }
		}

		public void Start()
		{
			if (_running)
				return;

			_socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			_socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			_socket.Bind(_endPoint);
			_socket.ReceiveTimeout = ReceiveTimeoutMilliseconds;
			_endPoint = (IPEndPoint)_socket.LocalEndPoint;

			if (!_endPoint.Address.Equals(IPAddress.Any))
				StartRouting();
			else
				Print("listening on any address: no routing");

			_running = true;
			_receiveThread = new Thread(ReceiveLoop);
			_receiveThread.IsBackground = true;
			_receiveThread.Name = "KnxDevice unicast";
			_receiveThread.Start(_socket);
			if (_routingSocket != null)
			{
				_routingThread = new Thread(ReceiveLoop);
				_routingThread.IsBackground = true;
				_routingThread.Name = "KnxDevice routing";
				_routingThread.Start(_routingSocket);
			}
			Print("listening on " + _endPoint + (_routing ? ", routing group " + RoutingGroup + ":" + RoutingPort : ""));
		}

		public void Stop()
		{
			if (!_running)
				return;
			_running = false;
			_routing = false;

			if (_socket != null)
				_socket.Close();
			if (_routingSocket != null)
				_routingSocket.Close();
			if (_receiveThread != null)
				_receiveThread.Join(2000);
			if (_routingThread != null)
				_routingThread.Join(2000);
			_socket = null;
			_routingSocket = null;

			foreach (Channel channel in TakeAllChannels())
				channel.Close();
			Print("stopped");
		}

		public void Dispose()
		{
			Stop();
		}

		/// <summary>sends a DISCONNECT_REQUEST to every open connection and forgets them all</summary>
		public void DropConnections()
		{
			List<Channel> channels = TakeAllChannels();
			foreach (Channel channel in channels)
			{
				Send(Frames.Build(Frames.DisconnectRequest, new byte[] { channel._id, 0x00 }, Frames.Hpai(_endPoint)), channel._controlEndPoint);
				channel.Close();
			}
			Print("dropped " + channels.Count + " connection(s)");
		}

		/// <summary>all elements of a property (instance 1), null if there is none</summary>
		public byte[] GetProperty(ushort objectType, byte pid)
		{
			return _properties.Get(objectType, pid);
		}

		/// <summary>replaces all elements of a property (instance 1); the length must be a multiple of its element size</summary>
		public void SetProperty(ushort objectType, byte pid, byte[] value)
		{
			_properties.Set(objectType, pid, value);
		}

		internal void Print(string line)
		{
			TextWriter log = _log;
			if (log != null)
				log.WriteLine(line);
		}

		internal void Send(byte[] frame, IPEndPoint to)
		{
			Socket socket = _socket;
			PrintFrame("->", frame, frame.Length, to);
			try
			{
				if (socket == null)
					throw new ObjectDisposedException("socket");
				socket.SendTo(frame, to);
			}
			catch (Exception ex)
			{
				Print("   sending to " + to + " failed: " + ex.Message);
			}
		}

		private void PrintFrame(string direction, byte[] frame, int length, IPEndPoint endPoint)
		{
			if (_log == null)
				return;
			ushort serviceType = (ushort)((frame[2] << 8) | frame[3]);
			int channel = Frames.ChannelOf(frame, length);
			Print(string.Format("{0} {1} ch {2} {3} {4}: {5}", direction, Frames.Name(serviceType),
				channel < 0 ? "-" : channel.ToString(), direction == "->" ? "to" : "from", endPoint, Frames.Hex(frame, length)));
		}

		private List<Channel> TakeAllChannels()
		{
			lock (_lock)
			{
				List<Channel> channels = new List<Channel>(_channels.Values);
				_channels.Clear();
				return channels;
			}
		}

		private Channel FindChannel(byte id)
		{
			lock (_lock)
			{
				Channel channel;
				return _channels.TryGetValue(id, out channel) ? channel : null;
			}
		}

		private List<Channel> AllChannels()
		{
			lock (_lock)
			{
				return new List<Channel>(_channels.Values);
			}
		}

		private ushort TunnelAddress(Channel channel)
		{
			return _properties.GetWord(ParameterObjectType, PidAdditionalIndividualAddresses, channel._slot + 1);
		}

		#region receiving

		private void ReceiveLoop(object state)
		{
			Socket socket = (Socket)state;
			bool routing = socket == _routingSocket;
			byte[] buffer = new byte[2048];
			while (_running)
			{
				EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
				int length;
				try
				{
					length = socket.ReceiveFrom(buffer, ref remote);
				}
				catch (SocketException ex)
				{
					if (!_running)
						break;
					if (ex.SocketErrorCode != SocketError.TimedOut && ex.SocketErrorCode != SocketError.WouldBlock)
					{
						Print("receiving failed: " + ex.Message);
						Thread.Sleep(50);
					}
					continue;
				}
				catch (ObjectDisposedException)
				{
					break;
				}

				try
				{
					Receive(buffer, length, (IPEndPoint)remote, routing);
				}
				catch (Exception ex)
				{
					Print("handling a frame failed: " + ex);
				}
			}
		}

		private void Receive(byte[] buffer, int length, IPEndPoint remote, bool routing)
		{
			ushort serviceType;
			int totalLength;
			if (!Frames.TryParseHeader(buffer, length, out serviceType, out totalLength))
			{
				if (!routing)
					Print("<- not a KNXnet/IP 1.0 frame from " + remote + ": " + Frames.Hex(buffer, length));
				return;
			}
			byte[] frame = new byte[totalLength];
			Buffer.BlockCopy(buffer, 0, frame, 0, totalLength);

			if (routing)
			{
				if (serviceType == Frames.RoutingIndication)
					ReceiveRoutingIndication(frame, remote);
				return;
			}

			PrintFrame("<-", frame, frame.Length, remote);
			switch (serviceType)
			{
				case Frames.ConnectRequest:
					ReceiveConnect(frame, remote);
					break;
				case Frames.ConnectionStateRequest:
					ReceiveConnectionState(frame, remote);
					break;
				case Frames.DisconnectRequest:
					ReceiveDisconnect(frame, remote);
					break;
				case Frames.DisconnectResponse:
					break;
				case Frames.TunnelingRequest:
				case Frames.DeviceConfigurationRequest:
					ReceiveRequest(serviceType, frame);
					break;
				case Frames.TunnelingAck:
				case Frames.DeviceConfigurationAck:
					if (frame.Length >= 10)
					{
						Channel channel = FindChannel(frame[7]);
						if (channel != null)
							channel.Acknowledged(frame[8]);
					}
					break;
				// Any other unicast service lands here, including SEARCH_REQUEST and
				// DESCRIPTION_REQUEST, so this stub never answers discovery or description, unlike
				// a KNXnet/IP server, which replies with SEARCH_RESPONSE and DESCRIPTION_RESPONSE.
				default:
					Print("   ignored");
					break;
			}
		}

		private void ReceiveConnect(byte[] frame, IPEndPoint remote)
		{
			if (frame.Length < Frames.HeaderLength + 8 + 8 + 2)
				return;
			IPEndPoint control = Frames.ReadHpai(frame, 6, remote);
			IPEndPoint data = Frames.ReadHpai(frame, 14, remote);
			int criLength = frame[22];
			byte connectionType = frame[23];

			byte status = StatusNoError;
			ChannelKind kind = ChannelKind.DeviceManagement;
			if (connectionType == 0x04 && criLength >= 4 && frame.Length >= 26)
			{
				if (frame[24] == LayerLink)
					kind = ChannelKind.LinkLayerTunnel;
				else if (frame[24] == LayerBusmonitor)
					kind = ChannelKind.BusmonitorTunnel;
				else
					status = StatusConnectionOption;
			}
			else if (connectionType != 0x03)
			{
				status = StatusConnectionType;
			}

			lock (_lock)
			{
				// opened and answered under the lock, so nothing reaches the new channel before its CONNECT_RESPONSE
				Channel channel = status == StatusNoError ? Open(kind, control, data) : null;
				if (channel == null)
				{
					if (status == StatusNoError)
						status = StatusNoMoreConnections;
					Send(Frames.Build(Frames.ConnectResponse, new byte[] { 0x00, status }), control);
					return;
				}

				byte[] crd;
				if (channel.IsTunnel)
				{
					ushort address = TunnelAddress(channel);
					crd = new byte[] { 0x04, 0x04, (byte)(address >> 8), (byte)address };
				}
				else
				{
					crd = new byte[] { 0x02, 0x03 };
				}
				Send(Frames.Build(Frames.ConnectResponse, new byte[] { channel._id, StatusNoError }, Frames.Hpai(_endPoint), crd), control);
			}
		}

		/// <summary>opens a channel (called under _lock); null when there is no room</summary>
		private Channel Open(ChannelKind kind, IPEndPoint control, IPEndPoint data)
		{
			int slot = -1;
			if (kind == ChannelKind.DeviceManagement)
			{
				int count = 0;
				foreach (Channel open in _channels.Values)
				{
					if (!open.IsTunnel)
						count++;
				}
				if (count >= MaxDeviceManagementConnections)
					return null;
			}
			else
			{
				bool[] used = new bool[_maxTunnels];
				foreach (Channel open in _channels.Values)
				{
					if (open.IsTunnel)
						used[open._slot] = true;
				}
				slot = Array.IndexOf(used, false);
				if (slot < 0)
					return null;
			}

			for (int i = 1; i <= 255; i++)
			{
				byte id = (byte)((_lastChannelId + i - 1) % 255 + 1);
				if (!_channels.ContainsKey(id))
				{
					_lastChannelId = id;
					Channel channel = new Channel(this, id, kind, slot, control, data);
					_channels.Add(id, channel);
					return channel;
				}
			}
			return null;
		}

		/// <summary>
		/// Only reports whether the channel id is open. A KNXnet/IP server closes a connection
		/// after 120 s without a CONNECTIONSTATE_REQUEST; this stub never times a channel out, so a
		/// connection stays open until DISCONNECT, DropConnections, a device management restart or
		/// Stop.
		/// </summary>
		private void ReceiveConnectionState(byte[] frame, IPEndPoint remote)
		{
			if (frame.Length < 8)
				return;
			byte id = frame[6];
			IPEndPoint control = frame.Length >= 16 ? Frames.ReadHpai(frame, 8, remote) : remote;
			byte status = FindChannel(id) != null ? StatusNoError : StatusConnectionId;
			Send(Frames.Build(Frames.ConnectionStateResponse, new byte[] { id, status }), control);
		}

		private void ReceiveDisconnect(byte[] frame, IPEndPoint remote)
		{
			if (frame.Length < 8)
				return;
			byte id = frame[6];
			IPEndPoint control = frame.Length >= 16 ? Frames.ReadHpai(frame, 8, remote) : remote;
			Channel channel = Close(id);
			Send(Frames.Build(Frames.DisconnectResponse, new byte[] { id, channel != null ? StatusNoError : StatusConnectionId }), control);
		}

		private Channel Close(byte id)
		{
			Channel channel;
			lock (_lock)
			{
				if (!_channels.TryGetValue(id, out channel))
					return null;
				_channels.Remove(id);
			}
			channel.Close();
			return channel;
		}

		/// <summary>TUNNELING_REQUEST or DEVICE_CONFIGURATION_REQUEST: sequence check, acknowledge, then the cEMI frame</summary>
		private void ReceiveRequest(ushort serviceType, byte[] frame)
		{
			if (frame.Length < 10 || frame[6] != 0x04)
				return;
			bool tunneling = serviceType == Frames.TunnelingRequest;
			byte id = frame[7];
			byte seq = frame[8];
			Channel channel = FindChannel(id);
			if (channel == null || channel.IsTunnel != tunneling)
			{
				Print("   no such " + (tunneling ? "tunnel" : "device management connection") + ": ignored");
				return;
			}

			ushort ackType = tunneling ? Frames.TunnelingAck : Frames.DeviceConfigurationAck;
			byte[] ack = Frames.Build(ackType, new byte[] { 0x04, id, seq, 0x00 });
			if (seq == (byte)(channel._receiveSeq - 1))
			{
				Send(ack, channel._dataEndPoint);
				Print("   repeated sequence " + seq + ": acknowledged again, not processed");
				return;
			}
			if (seq != channel._receiveSeq)
			{
				Print("   sequence " + seq + " (expected " + channel._receiveSeq + "): ignored");
				return;
			}
			channel._receiveSeq = (byte)(seq + 1);
			Send(ack, channel._dataEndPoint);

			byte[] cemi = new byte[frame.Length - 10];
			Buffer.BlockCopy(frame, 10, cemi, 0, cemi.Length);
			if (tunneling)
				ReceiveTunnelFrame(channel, cemi);
			else
				ReceiveDeviceManagementFrame(channel, cemi);
		}

		#endregion

		#region tunneling and routing

		private void ReceiveTunnelFrame(Channel channel, byte[] cemi)
		{
			if (cemi.Length < 2 || cemi[0] != LDataReq || channel._kind != ChannelKind.LinkLayerTunnel)
			{
				Print("   cEMI " + (cemi.Length > 0 ? "0x" + cemi[0].ToString("X2") : "(empty)") + ": ignored");
				return;
			}
			int sis = 2 + cemi[1];
			if (cemi.Length < sis + 7)
			{
				Print("   L_Data.req too short: ignored");
				return;
			}

			if (cemi[sis + 2] == 0 && cemi[sis + 3] == 0)
			{
				ushort address = TunnelAddress(channel);
				cemi[sis + 2] = (byte)(address >> 8);
				cemi[sis + 3] = (byte)address;
			}
			cemi[sis] &= 0xFE; // confirm bit cleared: a positive L_Data.con

			// The L_Data.con is queued at once and is always positive, since no bus is involved. A
			// real interface confirms only after the frame has gone out on the bus, and it can
			// confirm negatively.
			byte[] con = (byte[])cemi.Clone();
			con[0] = LDataCon;
			channel.Enqueue(con);

			byte[] ind = (byte[])cemi.Clone();
			ind[0] = LDataInd;
			Distribute(ind, channel);
			Route(ind);
		}

		/// <summary>an L_Data.ind to every link layer tunnel (but the one it came from), as L_Busmon.ind to every busmonitor tunnel</summary>
		private void Distribute(byte[] ind, Channel except)
		{
			byte[] busmon = null;
			foreach (Channel channel in AllChannels())
			{
				if (channel == except)
					continue;
				if (channel._kind == ChannelKind.LinkLayerTunnel)
				{
					channel.Enqueue(ind);
				}
				else if (channel._kind == ChannelKind.BusmonitorTunnel)
				{
					if (busmon == null)
						busmon = ToBusmonitorFrame(ind);
					channel.Enqueue(busmon);
				}
			}
		}

		/// <summary>
		/// L_Busmon.ind: 2B 00, then the frame as TP1 sends it and a check byte (XOR of the raw bytes, inverted).
		/// A standard frame has one control byte: Ctrl1 SA DA (Ctrl2 address type / hop count | length) TPCI APCI data.
		/// </summary>
		private static byte[] ToBusmonitorFrame(byte[] cemi)
		{
			int sis = 2 + cemi[1];
			byte ctrl1 = (byte)(cemi[sis] & 0xFE);
			byte ctrl2 = cemi[sis + 1];
			byte length = cemi[sis + 6];
			bool standard = (ctrl1 & 0x80) != 0 && length <= 0x0F;

			List<byte> raw = new List<byte>();
			if (standard)
			{
				raw.Add(ctrl1);
				raw.Add(cemi[sis + 2]);
				raw.Add(cemi[sis + 3]);
				raw.Add(cemi[sis + 4]);
				raw.Add(cemi[sis + 5]);
				raw.Add((byte)((ctrl2 & 0xF0) | length));
			}
			else
			{
				raw.Add((byte)(ctrl1 & 0x7F));
				for (int i = sis + 1; i <= sis + 6; i++)
					raw.Add(cemi[i]);
			}
			for (int i = sis + 7; i < cemi.Length; i++)
				raw.Add(cemi[i]);

			byte check = 0;
			foreach (byte b in raw)
				check ^= b;
			raw.Add((byte)~check);

			raw.Insert(0, 0x00);
			raw.Insert(0, LBusmonInd);
			return raw.ToArray();
		}

		private void StartRouting()
		{
			try
			{
				_socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, _endPoint.Address.GetAddressBytes());
				_socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, true);

				_routingSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				_routingSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
				_routingSocket.Bind(new IPEndPoint(IPAddress.Any, RoutingPort));
				_routingSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(RoutingGroup, _endPoint.Address));
				_routingSocket.ReceiveTimeout = ReceiveTimeoutMilliseconds;
				_routing = true;
			}
			catch (Exception ex)
			{
				Print("routing off: " + ex.Message);
				if (_routingSocket != null)
					_routingSocket.Close();
				_routingSocket = null;
			}
		}

		/// <summary>sends an L_Data.ind as ROUTING_INDICATION to the routing group</summary>
		private void Route(byte[] ind)
		{
			if (!_routing)
				return;
			byte[] frame = Frames.Build(Frames.RoutingIndication, ind);
			lock (_sentIndications)
			{
				_sentIndications.Add(frame);
				if (_sentIndications.Count > 16)
					_sentIndications.RemoveAt(0);
			}
			Send(frame, new IPEndPoint(RoutingGroup, RoutingPort));
		}

		/// <summary>true (and forgotten) if the device itself sent this ROUTING_INDICATION</summary>
		private bool TakeSentIndication(byte[] frame)
		{
			lock (_sentIndications)
			{
				for (int i = 0; i < _sentIndications.Count; i++)
				{
					byte[] sent = _sentIndications[i];
					if (sent.Length != frame.Length)
						continue;
					bool same = true;
					for (int j = 0; j < sent.Length && same; j++)
						same = sent[j] == frame[j];
					if (same)
					{
						_sentIndications.RemoveAt(i);
						return true;
					}
				}
				return false;
			}
		}

		private void ReceiveRoutingIndication(byte[] frame, IPEndPoint remote)
		{
			// the device's own indications come back by multicast loopback; a router of another program on this
			// host may send from the same endpoint, so the bytes are compared too
			if (remote.Equals(_endPoint) && TakeSentIndication(frame))
				return;

			PrintFrame("<-", frame, frame.Length, remote);
			byte[] cemi = new byte[frame.Length - Frames.HeaderLength];
			Buffer.BlockCopy(frame, Frames.HeaderLength, cemi, 0, cemi.Length);
			if (cemi.Length < 2 || cemi[0] != LDataInd || cemi.Length < 2 + cemi[1] + 7)
			{
				Print("   not an L_Data.ind: ignored");
				return;
			}
			Distribute(cemi, null);
		}

		#endregion

		#region device management

		private void ReceiveDeviceManagementFrame(Channel channel, byte[] cemi)
		{
			if (cemi.Length == 0)
				return;

			if (cemi[0] == MPropReadReq || cemi[0] == MPropWriteReq)
			{
				if (cemi.Length < 7)
				{
					Print("   property service too short: ignored");
					return;
				}
				ushort objectType = (ushort)((cemi[1] << 8) | cemi[2]);
				byte instance = cemi[3];
				byte pid = cemi[4];
				int count = cemi[5] >> 4;
				int start = ((cemi[5] & 0x0F) << 8) | cemi[6];

				byte[] data;
				byte error;
				if (cemi[0] == MPropReadReq)
				{
					error = _properties.Read(objectType, instance, pid, count, start, out data);
				}
				else
				{
					byte[] value = new byte[cemi.Length - 7];
					Buffer.BlockCopy(cemi, 7, value, 0, value.Length);
					error = _properties.Write(objectType, instance, pid, count, start, value);
					data = new byte[0];
				}

				byte[] con;
				if (error == PropertyTable.ErrorNone)
				{
					con = new byte[7 + data.Length];
					Buffer.BlockCopy(data, 0, con, 7, data.Length);
				}
				else
				{
					con = new byte[8];
					con[7] = error;
				}
				Buffer.BlockCopy(cemi, 0, con, 0, 7);
				con[0] = cemi[0] == MPropReadReq ? MPropReadCon : MPropWriteCon;
				if (error != PropertyTable.ErrorNone)
					con[5] &= 0x0F;
				channel.Enqueue(con);
				return;
			}

			// anything else is only acknowledged; a restart (TPCI/APCI 03 80) ends the connection
			int sis = cemi.Length >= 2 ? 2 + cemi[1] : cemi.Length;
			if (cemi.Length >= sis + 9 && cemi[sis + 7] == 0x03 && cemi[sis + 8] == 0x80)
			{
				Print("   restart: channel " + channel._id + " closed");
				Close(channel._id);
				return;
			}
			Print("   cEMI 0x" + cemi[0].ToString("X2") + ": acknowledged only");
		}

		#endregion
	}
}
