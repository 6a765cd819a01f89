// Small working replacement for the KNXnet/IP client stack (Knx.EibnetIp), not the maker's library:
// the base of the tunneling and device-management connections, KNXnet/IP 1.0 over UDP (one socket for the
// control and the data endpoint). Only the members that the EDIs in src/ use, plus private helpers.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Knx.Auxiliary;
using Knx.cEMI;
using Knx.EibnetIp.Types;

namespace Knx.EibnetIp.CoreImpl
{
	/// <summary>
	/// A KNXnet/IP connection to a server: CONNECT, CONNECTIONSTATE (heartbeat), DISCONNECT, and the
	/// acknowledged data requests (TUNNELING_REQUEST or DEVICE_CONFIGURATION_REQUEST, chosen by the subclass).
	/// Events are raised one after the other on a dispatch thread of their own, never while a lock is held,
	/// so handlers may call Write, Connect or Disconnect.
	/// </summary>
	public abstract class CEibnetIpConnection
	{
		public enum ConnectionState
		{
			Connected,
			Closed,
			ConDisconnected = Closed,
			ConnectedLost,
			ConBroken = ConnectedLost,
			HeartbeatTimeout,
			ConDisconnecting = HeartbeatTimeout
		}

		public enum TestModeTypes
		{
			eNone,
			eTestCaseEtsCommunicationOkOnly,
			eTestCaseEtsSecurityRefused
		}

		public delegate void ReceiveDataHandler(CEibnetIpConnection source, cEmiTelegram telegram);
		public delegate void DisconnectHandler(CEibnetIpConnection source, ConnectionState state);
		public delegate void HeartbeatHandler(CEibnetIpConnection source, bool bConnectionOK);

		/// <summary>a cEMI frame came from the server (a tunneling / device configuration request)</summary>
		public event ReceiveDataHandler OnReceiveData;
		/// <summary>the server closed the connection (ConnectedLost) or the heartbeat failed (HeartbeatTimeout)</summary>
		public event DisconnectHandler OnDisconnect;
		/// <summary>result of each heartbeat (a CONNECTIONSTATE_REQUEST every 60 s)</summary>
		public event HeartbeatHandler OnHeartbeat;

		#region KNXnet/IP 1.0 service types

		protected const ushort ConnectRequest = 0x0205;
		protected const ushort ConnectResponse = 0x0206;
		protected const ushort ConnectionStateRequest = 0x0207;
		protected const ushort ConnectionStateResponse = 0x0208;
		protected const ushort DisconnectRequest = 0x0209;
		protected const ushort DisconnectResponse = 0x020A;
		protected const ushort DeviceConfigurationRequest = 0x0310;
		protected const ushort DeviceConfigurationAck = 0x0311;
		protected const ushort TunnelingRequest = 0x0420;
		protected const ushort TunnelingAck = 0x0421;

		private const int HeaderLength = 6;
		private const byte StatusNoError = 0x00;
		private const byte StatusConnectionId = 0x21;

		#endregion

		#region timeouts (fields, not constants, so that a test may shorten them)

		private int _nConnectTimeoutMs = 1500;          // two tries
		private int _nAckTimeoutMs = 1000;              // two tries
		private int _nDisconnectTimeoutMs = 1000;       // two tries
		private int _nCheckTimeoutMs = 1500;            // two tries
		private int _nHeartbeatIntervalMs = 60000;
		private int _nHeartbeatTimeoutMs = 10000;       // three tries

		#endregion

		/// <summary>the servers this process connected to, by local endpoint, for CloseBrokenConnection of a connection object made without a server</summary>
		private static readonly Dictionary<string, CRemote> s_remotes = new Dictionary<string, CRemote>();
		private static CRemote s_lastRemote;

		private readonly KnxLogHelper _log = new KnxLogHelper();
		private readonly CIpv4Hpai _serverControlHpai;
		private readonly IPAddress _localAddress;
		private readonly bool _bNatMode;

		private readonly object _connectLock = new object();
		private readonly object _sendLock = new object();
		private readonly object _stateLock = new object();
		private readonly object _waitLock = new object();
		private readonly List<CWaiter> _waiters = new List<CWaiter>();

		private readonly object _dispatchLock = new object();
		private readonly Queue<ThreadStart> _dispatchQueue = new Queue<ThreadStart>();
		private bool _bDispatcherRunning;

		private volatile CSession _session;
		private volatile ConnectionState _state = ConnectionState.Closed;
		private IPEndPoint _serverDataEP;
		private byte _channelId;
		private byte _sendSeq;
		private byte _receiveSeq;
		private byte _savedChannelId;
		private CIpv4Hpai _savedLocalConfigEP;
		private TestModeTypes _testMode = TestModeTypes.eNone;

		/// <param name="serverControlEndpoint">the server's control endpoint; null: known only from an earlier connection of this process</param>
		/// <param name="localAddress">the local address asked for (the EDIs give IPAddress.Loopback); the address that routes to the server is used</param>
		/// <param name="natMode">true: HPAIs 0.0.0.0:0, the server answers to the sender's address and port</param>
		protected CEibnetIpConnection(CIpv4Hpai serverControlEndpoint, IPAddress localAddress, bool natMode)
		{
			_serverControlHpai = serverControlEndpoint;
			_localAddress = localAddress;
			_bNatMode = natMode;
		}

		#region what a subclass supplies

		/// <summary>the connection request information of CONNECT_REQUEST (tunnel: 04 04 layer 00; device management: 02 03)</summary>
		protected abstract byte[] GetConnectionRequestInformation();

		/// <summary>TUNNELING_REQUEST or DEVICE_CONFIGURATION_REQUEST</summary>
		protected abstract ushort DataRequestService { get; }

		/// <summary>TUNNELING_ACK or DEVICE_CONFIGURATION_ACK</summary>
		protected abstract ushort DataAckService { get; }

		/// <summary>the connection response data block of a successful CONNECT_RESPONSE</summary>
		protected virtual void OnConnected(byte[] crd)
		{
		}

		/// <summary>a received cEMI frame; true: taken by the subclass, not handed to OnReceiveData</summary>
		protected virtual bool TakeReceivedFrame(byte[] cemi)
		{
			return false;
		}

		#endregion

		#region public members

		public ConnectionState State
		{
			get { return _state; }
		}

		public byte CommunicationChannelId
		{
			get { return _channelId; }
		}

		/// <summary>the channel of the last connection, kept after a disconnect</summary>
		public byte SavedCommunicationChannelId
		{
			get { return _savedChannelId; }
		}

		/// <summary>the local control endpoint of the last connection, kept after a disconnect</summary>
		public CIpv4Hpai SavedLocalConfigEP
		{
			get { return _savedLocalConfigEP; }
		}

		public TestModeTypes TestMode
		{
			set { _testMode = value; }
		}

		public KnxLogHelper Log
		{
			get { return _log; }
		}

		public override string ToString()
		{
			return GetType().Name + "(server " + (_serverControlHpai != null ? _serverControlHpai.ToString() : "?")
				+ ", channel " + _channelId + ", " + _state + ")";
		}

		/// <summary>
		/// Opens a socket and connects to the server (also again after a lost or closed connection).
		/// Throws EibnetIpConnectException when the server refuses, ApplicationException when nobody answers.
		/// </summary>
		public void Connect()
		{
			lock (_connectLock)
			{
				if (_state == ConnectionState.Connected && _session != null)
				{
					_log.Info("Connect: already connected on channel " + _channelId);
					return;
				}
				if (_serverControlHpai == null)
					throw new ApplicationException("Connect: no server endpoint known");

				CloseSession();

				IPEndPoint server = new IPEndPoint(_serverControlHpai.IpAddress, _serverControlHpai.PortNumber);
				CSession session = OpenSession(server, null);
				_session = session;

				byte[] cri = GetConnectionRequestInformation();
				byte[] request = BuildFrame(ConnectRequest, LocalHpai(session), LocalHpai(session), cri);
				_log.Info("Connect: CONNECT_REQUEST to " + server + " from " + session._localEP + (_bNatMode ? " (NAT)" : ""));

				IPEndPoint responder;
				byte[] response = Request(session, request, server,
					delegate(ushort service, byte[] frame) { return service == ConnectResponse && frame.Length >= 8; },
					_nConnectTimeoutMs, 2, out responder);
				if (response == null)
				{
					CloseSession();
					_log.Error("Connect: no CONNECT_RESPONSE from " + server);
					throw new ApplicationException("KNXnet/IP connect: no answer from " + server);
				}

				byte channel = response[6];
				byte status = response[7];
				if (status != StatusNoError)
				{
					CloseSession();
					_log.Error("Connect: refused by " + server + ", status 0x" + status.ToString("X2"));
					throw new EibnetIpConnectException(status);
				}

				// data endpoint HPAI, then the connection response data block
				IPEndPoint dataEP = responder;
				if (response.Length >= 16 && response[8] == 8)
				{
					IPAddress ip = new IPAddress(new byte[] { response[10], response[11], response[12], response[13] });
					int port = (response[14] << 8) | response[15];
					if (!ip.Equals(IPAddress.Any) && port != 0)
						dataEP = new IPEndPoint(ip, port);
				}
				byte[] crd = new byte[0];
				if (response.Length > 16)
				{
					int crdLength = Math.Min(response[16], response.Length - 16);
					crd = new byte[crdLength];
					Array.Copy(response, 16, crd, 0, crdLength);
				}

				lock (_sendLock)
				{
					_sendSeq = 0;
				}
				_receiveSeq = 0;
				_serverDataEP = dataEP;
				_channelId = channel;
				_savedChannelId = channel;
				_savedLocalConfigEP = new CIpv4Hpai(session._localEP.Address, (ushort)session._localEP.Port);
				OnConnected(crd);
				Remember(_savedLocalConfigEP, new CRemote(server, _bNatMode));

				lock (_stateLock)
				{
					_state = ConnectionState.Connected;
				}
				session.StartHeartbeat(this);
				_log.Info("Connect: connected, channel " + channel + ", data endpoint " + dataEP);
			}
		}

		/// <summary>sends DISCONNECT_REQUEST, closes the socket; true when the server answered</summary>
		public bool Disconnect()
		{
			lock (_connectLock)
			{
				CSession session = _session;
				if (session == null)
				{
					lock (_stateLock)
					{
						_state = ConnectionState.Closed;
					}
					return true;
				}

				session._stop.Set(); // heartbeat
				byte channel = _channelId;
				byte[] request = BuildFrame(DisconnectRequest, new byte[] { channel, 0x00 }, LocalHpai(session));
				IPEndPoint responder;
				byte[] response = Request(session, request, session._server,
					delegate(ushort service, byte[] frame) { return service == DisconnectResponse && frame.Length >= 8 && frame[6] == channel; },
					_nDisconnectTimeoutMs, 2, out responder);

				lock (_stateLock)
				{
					_state = ConnectionState.Closed;
				}
				CloseSession();

				if (response == null)
				{
					_log.Error("Disconnect: no DISCONNECT_RESPONSE for channel " + channel);
					return false;
				}
				Forget(_savedLocalConfigEP);
				_log.Info("Disconnect: channel " + channel + " closed, status 0x" + response[7].ToString("X2"));
				return true;
			}
		}

		/// <summary>sends CONNECTIONSTATE_REQUEST; true when answered with status 0</summary>
		public bool CheckCommunication()
		{
			CSession session = _session;
			if (session == null)
			{
				_log.Error("CheckCommunication: not connected");
				return false;
			}
			byte status;
			bool bAnswered = RequestConnectionState(session, _nCheckTimeoutMs, 2, out status);
			if (!bAnswered)
				_log.Error("CheckCommunication: no CONNECTIONSTATE_RESPONSE for channel " + _channelId);
			else if (status != StatusNoError)
				_log.Error("CheckCommunication: channel " + _channelId + ", status 0x" + status.ToString("X2"));
			return bAnswered && status == StatusNoError;
		}

		/// <summary>
		/// Sends a DISCONNECT_REQUEST for the given channel: from this connection's socket when it is open (and
		/// localEndpoint is null or its own), else from a fresh socket (bound to localEndpoint when that is free).
		/// True when a DISCONNECT_RESPONSE came, whatever its status.
		/// </summary>
		public bool CloseBrokenConnection(byte channel, CIpv4Hpai localEndpoint)
		{
			lock (_connectLock)
			{
				IPEndPoint server;
				bool bNat = _bNatMode;
				if (_serverControlHpai != null)
				{
					server = new IPEndPoint(_serverControlHpai.IpAddress, _serverControlHpai.PortNumber);
				}
				else
				{
					CRemote remote = LookUp(localEndpoint);
					if (remote == null)
					{
						_log.Error("CloseBrokenConnection: no server known for channel " + channel);
						return false;
					}
					server = remote._server;
					bNat = remote._bNatMode;
				}

				CSession own = _session;
				bool bOwnSocket = own != null && (localEndpoint == null
					|| (localEndpoint.PortNumber == own._localEP.Port && localEndpoint.IpAddress.Equals(own._localEP.Address)));
				CSession session = bOwnSocket ? own : OpenSession(server, localEndpoint);
				byte[] response;
				try
				{
					byte[] hpai = bNat ? NatHpai() : Hpai(session._localEP);
					byte[] request = BuildFrame(DisconnectRequest, new byte[] { channel, 0x00 }, hpai);
					_log.Info("CloseBrokenConnection: DISCONNECT_REQUEST for channel " + channel + " to " + server + " from " + session._localEP);
					IPEndPoint responder;
					response = Request(session, request, server,
						delegate(ushort service, byte[] frame) { return service == DisconnectResponse && frame.Length >= 8 && frame[6] == channel; },
						_nDisconnectTimeoutMs, 2, out responder);
				}
				finally
				{
					if (!bOwnSocket)
						session.Close();
				}

				if (response == null)
				{
					_log.Error("CloseBrokenConnection: no DISCONNECT_RESPONSE for channel " + channel);
					return false;
				}
				_log.Info("CloseBrokenConnection: channel " + channel + " answered, status 0x" + response[7].ToString("X2"));
				if (localEndpoint != null)
					Forget(localEndpoint);
				if (bOwnSocket && channel == _channelId)
				{
					lock (_stateLock)
					{
						if (_state == ConnectionState.Connected)
						{
							_state = ConnectionState.Closed;
							own._stop.Set();
						}
					}
				}
				return true;
			}
		}

		/// <summary>sends the frame in a data request with the send sequence counter and waits for the server's ack</summary>
		public virtual void Write(cEmiData data)
		{
			if (data == null || data.cEmiTel == null)
				throw new ArgumentNullException("data");
			cEmiTelegram telegram = data.cEmiTel;
			byte[] cemi = new byte[telegram.Length];
			Array.Copy(telegram.Data, cemi, cemi.Length);
			SendData(cemi);
		}

		#endregion

		#region sending data

		/// <summary>sends a cEMI frame in a TUNNELING_REQUEST / DEVICE_CONFIGURATION_REQUEST and waits for its ack (two tries)</summary>
		protected void SendData(byte[] cemi)
		{
			lock (_sendLock)
			{
				CSession session = _session;
				if (session == null || _state != ConnectionState.Connected)
				{
					_log.Error("Write: not connected (" + _state + ")");
					throw new ApplicationException("KNXnet/IP write: not connected (" + _state + ")");
				}
				byte channel = _channelId;
				byte seq = _sendSeq;
				ushort ackService = DataAckService;
				byte[] request = BuildFrame(DataRequestService, new byte[] { 0x04, channel, seq, 0x00 }, cemi);
				IPEndPoint responder;
				byte[] ack = Request(session, request, _serverDataEP,
					delegate(ushort service, byte[] frame) { return service == ackService && frame.Length >= 10 && frame[7] == channel && frame[8] == seq; },
					_nAckTimeoutMs, 2, out responder);
				if (ack == null)
				{
					_log.Error("Write: no ack for sequence " + seq + " on channel " + channel);
					throw new ApplicationException("KNXnet/IP write: no ack for sequence " + seq + " on channel " + channel);
				}
				if (ack[9] != StatusNoError)
				{
					_log.Error("Write: ack for sequence " + seq + " with status 0x" + ack[9].ToString("X2"));
					throw new ApplicationException("KNXnet/IP write: ack with status 0x" + ack[9].ToString("X2"));
				}
				_sendSeq = (byte)(seq + 1);
			}
		}

		#endregion

		#region receiving

		private void ReceiveLoop(CSession session)
		{
			byte[] buffer = new byte[1024];
			while (!session._bClosed)
			{
				EndPoint from = new IPEndPoint(IPAddress.Any, 0);
				int n;
				try
				{
					n = session._socket.ReceiveFrom(buffer, ref from);
				}
				catch (ObjectDisposedException)
				{
					return;
				}
				catch (SocketException ex)
				{
					if (session._bClosed)
						return;
					if (ex.SocketErrorCode != SocketError.ConnectionReset)
						Thread.Sleep(10);
					continue;
				}
				catch (ThreadAbortException)
				{
					throw;
				}
				catch (Exception ex)
				{
					if (!session._bClosed)
						_log.Error("receive: " + ex.Message);
					return;
				}

				if (n < HeaderLength || buffer[0] != 0x06 || buffer[1] != 0x10)
					continue;
				int total = (buffer[4] << 8) | buffer[5];
				if (total < HeaderLength || total > n)
					continue;
				byte[] frame = new byte[total];
				Array.Copy(buffer, frame, total);
				ushort service = (ushort)((frame[2] << 8) | frame[3]);

				try
				{
					HandleFrame(session, service, frame, (IPEndPoint)from);
				}
				catch (Exception ex)
				{
					_log.Error("receive: handling service 0x" + service.ToString("X4") + " failed: " + ex.Message);
				}
			}
		}

		private void HandleFrame(CSession session, ushort service, byte[] frame, IPEndPoint from)
		{
			if (OfferToWaiters(session, service, frame, from))
				return;

			if (service == DataRequestService)
				HandleDataRequest(session, frame, from);
			else if (service == DisconnectRequest)
				HandleDisconnectRequest(session, frame, from);
		}

		private void HandleDataRequest(CSession session, byte[] frame, IPEndPoint from)
		{
			// connection header 04 channel seq 00, then the cEMI frame
			if (frame.Length < 10 || frame[6] != 0x04)
				return;
			byte channel = frame[7];
			byte seq = frame[8];
			if (session != _session || _state != ConnectionState.Connected || channel != _channelId)
				return;

			if (seq == _receiveSeq)
			{
				SendAck(session, channel, seq, from);
				_receiveSeq = (byte)(seq + 1);
				byte[] cemi = new byte[frame.Length - 10];
				Array.Copy(frame, 10, cemi, 0, cemi.Length);
				if (!TakeReceivedFrame(cemi))
				{
					cEmiTelegram telegram = new cEmiTelegram(cemi);
					Dispatch(delegate
					{
						ReceiveDataHandler handler = OnReceiveData;
						if (handler != null)
							handler(this, telegram);
					});
				}
			}
			else if (seq == (byte)(_receiveSeq - 1))
			{
				SendAck(session, channel, seq, from); // a repeat: acked, not handed on
			}
			else
			{
				_log.Error("receive: sequence " + seq + " on channel " + channel + ", expected " + _receiveSeq + ", ignored");
			}
		}

		private void SendAck(CSession session, byte channel, byte seq, IPEndPoint to)
		{
			SendTo(session, BuildFrame(DataAckService, new byte[] { 0x04, channel, seq, StatusNoError }), to);
		}

		private void HandleDisconnectRequest(CSession session, byte[] frame, IPEndPoint from)
		{
			if (frame.Length < 8)
				return;
			byte channel = frame[6];
			if (session != _session || channel != _channelId)
				return;

			// answer to the control endpoint in the request, or to the sender when that is 0.0.0.0:0
			IPEndPoint to = from;
			if (frame.Length >= 16 && frame[8] == 8)
			{
				IPAddress ip = new IPAddress(new byte[] { frame[10], frame[11], frame[12], frame[13] });
				int port = (frame[14] << 8) | frame[15];
				if (!ip.Equals(IPAddress.Any) && port != 0)
					to = new IPEndPoint(ip, port);
			}
			SendTo(session, BuildFrame(DisconnectResponse, new byte[] { channel, StatusNoError }), to);

			bool bRaise = false;
			lock (_stateLock)
			{
				if (session == _session && _state == ConnectionState.Connected)
				{
					_state = ConnectionState.ConnectedLost;
					session._stop.Set();
					bRaise = true;
				}
			}
			if (bRaise)
			{
				_log.Error("the server closed channel " + channel + " (DISCONNECT_REQUEST)");
				RaiseDisconnect(ConnectionState.ConnectedLost);
			}
		}

		#endregion

		#region heartbeat

		private void HeartbeatLoop(CSession session)
		{
			while (!session._stop.WaitOne(_nHeartbeatIntervalMs))
			{
				if (session != _session || _state != ConnectionState.Connected)
					return;

				bool bOk = false;
				for (int nTry = 0; nTry < 3 && !bOk; nTry++)
				{
					byte status;
					if (RequestConnectionState(session, _nHeartbeatTimeoutMs, 1, out status))
					{
						if (status == StatusNoError)
						{
							bOk = true;
						}
						else
						{
							_log.Error("heartbeat: channel " + _channelId + ", status 0x" + status.ToString("X2"));
							if (status == StatusConnectionId)
								break; // the server does not know the channel any more
							if (session._stop.WaitOne(1000))
								return;
						}
					}
					if (session._stop.WaitOne(0))
						return;
				}

				if (bOk)
				{
					Dispatch(delegate
					{
						HeartbeatHandler handler = OnHeartbeat;
						if (handler != null)
							handler(this, true);
					});
					continue;
				}

				bool bRaise = false;
				lock (_stateLock)
				{
					if (session == _session && _state == ConnectionState.Connected)
					{
						_state = ConnectionState.HeartbeatTimeout;
						bRaise = true;
					}
				}
				if (bRaise)
				{
					_log.Error("heartbeat: no answer for channel " + _channelId);
					Dispatch(delegate
					{
						HeartbeatHandler handler = OnHeartbeat;
						if (handler != null)
							handler(this, false);
					});
					RaiseDisconnect(ConnectionState.HeartbeatTimeout);
				}
				return;
			}
		}

		private bool RequestConnectionState(CSession session, int timeoutMs, int tries, out byte status)
		{
			byte channel = _channelId;
			byte[] request = BuildFrame(ConnectionStateRequest, new byte[] { channel, 0x00 }, LocalHpai(session));
			IPEndPoint responder;
			byte[] response = Request(session, request, session._server,
				delegate(ushort service, byte[] frame) { return service == ConnectionStateResponse && frame.Length >= 8 && frame[6] == channel; },
				timeoutMs, tries, out responder);
			status = response != null ? response[7] : (byte)0xFF;
			return response != null;
		}

		#endregion

		#region events

		private void RaiseDisconnect(ConnectionState state)
		{
			Dispatch(delegate
			{
				DisconnectHandler handler = OnDisconnect;
				if (handler != null)
					handler(this, state);
			});
		}

		/// <summary>queues an event; one dispatch thread per connection raises them in order (it ends after 2 s idle)</summary>
		private void Dispatch(ThreadStart action)
		{
			lock (_dispatchLock)
			{
				_dispatchQueue.Enqueue(action);
				if (_bDispatcherRunning)
				{
					Monitor.Pulse(_dispatchLock);
					return;
				}
				_bDispatcherRunning = true;
			}
			Thread thread = new Thread(DispatchLoop);
			thread.IsBackground = true;
			thread.Name = "KNXnet/IP events";
			thread.Start();
		}

		private void DispatchLoop()
		{
			while (true)
			{
				ThreadStart action;
				lock (_dispatchLock)
				{
					while (_dispatchQueue.Count == 0)
					{
						if (!Monitor.Wait(_dispatchLock, 2000) && _dispatchQueue.Count == 0)
						{
							_bDispatcherRunning = false;
							return;
						}
					}
					action = _dispatchQueue.Dequeue();
				}
				try
				{
					action();
				}
				catch (Exception ex)
				{
					_log.Error("event handler failed: " + ex);
				}
			}
		}

		#endregion

		#region sockets, requests and frames

		/// <summary>opens a UDP socket (bound to the wanted endpoint when given and free, else an ephemeral port) and starts receiving</summary>
		private CSession OpenSession(IPEndPoint server, CIpv4Hpai wantedLocal)
		{
			IPAddress local = LocalAddressFor(server.Address);
			Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			bool bBound = false;
			if (wantedLocal != null && wantedLocal.PortNumber != 0 && !wantedLocal.IpAddress.Equals(IPAddress.Any))
			{
				try
				{
					socket.Bind(new IPEndPoint(wantedLocal.IpAddress, wantedLocal.PortNumber));
					bBound = true;
				}
				catch (SocketException)
				{
					_log.Info("local endpoint " + wantedLocal + " is taken, using another port");
				}
			}
			if (!bBound)
				socket.Bind(new IPEndPoint(local, 0));

			CSession session = new CSession();
			session._socket = socket;
			session._localEP = (IPEndPoint)socket.LocalEndPoint;
			session._server = server;
			Thread receive = new Thread(delegate() { ReceiveLoop(session); });
			receive.IsBackground = true;
			receive.Name = "KNXnet/IP receive " + session._localEP;
			session._receiveThread = receive;
			receive.Start();
			return session;
		}

		private void CloseSession()
		{
			CSession session = _session;
			_session = null;
			if (session != null)
				session.Close();
		}

		/// <summary>the local address that reaches the server: loopback for a loopback server</summary>
		private IPAddress LocalAddressFor(IPAddress server)
		{
			if (IPAddress.IsLoopback(server))
				return IPAddress.Loopback;
			if (_localAddress != null && !_localAddress.Equals(IPAddress.Any) && !IPAddress.IsLoopback(_localAddress))
				return _localAddress;
			try
			{
				using (Socket probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
				{
					probe.Connect(new IPEndPoint(server, 3671)); // sends nothing, only picks the route
					return ((IPEndPoint)probe.LocalEndPoint).Address;
				}
			}
			catch (SocketException)
			{
				return IPAddress.Any;
			}
		}

		/// <summary>sends the frame up to "tries" times and waits each time for a frame that matches</summary>
		private byte[] Request(CSession session, byte[] request, IPEndPoint to, Func<ushort, byte[], bool> match,
			int timeoutMs, int tries, out IPEndPoint responder)
		{
			responder = null;
			CWaiter waiter = new CWaiter(session, match);
			lock (_waitLock)
			{
				_waiters.Add(waiter);
			}
			try
			{
				for (int nTry = 0; nTry < tries; nTry++)
				{
					if (!SendTo(session, request, to))
						return null;
					if (waiter._event.WaitOne(timeoutMs))
					{
						responder = waiter._from;
						return waiter._frame;
					}
					if (session._bClosed)
						return null;
				}
				return null;
			}
			finally
			{
				lock (_waitLock)
				{
					_waiters.Remove(waiter);
				}
				waiter._event.Close();
			}
		}

		private bool OfferToWaiters(CSession session, ushort service, byte[] frame, IPEndPoint from)
		{
			bool bTaken = false;
			lock (_waitLock)
			{
				foreach (CWaiter waiter in _waiters)
				{
					if (waiter._session == session && waiter._frame == null && waiter._match(service, frame))
					{
						waiter._frame = frame;
						waiter._from = from;
						waiter._event.Set();
						bTaken = true;
					}
				}
			}
			return bTaken;
		}

		private bool SendTo(CSession session, byte[] frame, IPEndPoint to)
		{
			try
			{
				session._socket.SendTo(frame, to);
				return true;
			}
			catch (Exception ex)
			{
				if (!session._bClosed)
					_log.Error("send to " + to + " failed: " + ex.Message);
				return false;
			}
		}

		private byte[] LocalHpai(CSession session)
		{
			return _bNatMode ? NatHpai() : Hpai(session._localEP);
		}

		private static byte[] Hpai(IPEndPoint ep)
		{
			byte[] ip = ep.Address.GetAddressBytes();
			return new byte[] { 0x08, 0x01, ip[0], ip[1], ip[2], ip[3], (byte)(ep.Port >> 8), (byte)ep.Port };
		}

		private static byte[] NatHpai()
		{
			return new byte[] { 0x08, 0x01, 0, 0, 0, 0, 0, 0 };
		}

		/// <summary>header 06 10, service type, total length, then the parts</summary>
		protected static byte[] BuildFrame(ushort service, params byte[][] parts)
		{
			int total = HeaderLength;
			foreach (byte[] part in parts)
				total += part.Length;
			byte[] frame = new byte[total];
			frame[0] = 0x06;
			frame[1] = 0x10;
			frame[2] = (byte)(service >> 8);
			frame[3] = (byte)service;
			frame[4] = (byte)(total >> 8);
			frame[5] = (byte)total;
			int offset = HeaderLength;
			foreach (byte[] part in parts)
			{
				Array.Copy(part, 0, frame, offset, part.Length);
				offset += part.Length;
			}
			return frame;
		}

		#endregion

		#region servers known by local endpoint

		private static void Remember(CIpv4Hpai localEP, CRemote remote)
		{
			lock (s_remotes)
			{
				s_remotes[localEP.ToString()] = remote;
				s_lastRemote = remote;
			}
		}

		private static void Forget(CIpv4Hpai localEP)
		{
			if (localEP == null)
				return;
			lock (s_remotes)
			{
				s_remotes.Remove(localEP.ToString());
			}
		}

		private static CRemote LookUp(CIpv4Hpai localEP)
		{
			lock (s_remotes)
			{
				CRemote remote;
				if (localEP != null && s_remotes.TryGetValue(localEP.ToString(), out remote))
					return remote;
				return s_lastRemote;
			}
		}

		#endregion

		#region nested helper classes

		/// <summary>one opened socket with its receive and heartbeat threads</summary>
		private sealed class CSession
		{
			public Socket _socket;
			public IPEndPoint _localEP;
			public IPEndPoint _server;
			public Thread _receiveThread;
			public readonly ManualResetEvent _stop = new ManualResetEvent(false);
			public volatile bool _bClosed;

			public void StartHeartbeat(CEibnetIpConnection connection)
			{
				Thread thread = new Thread(delegate() { connection.HeartbeatLoop(this); });
				thread.IsBackground = true;
				thread.Name = "KNXnet/IP heartbeat " + _localEP;
				thread.Start();
			}

			public void Close()
			{
				_bClosed = true;
				_stop.Set();
				try
				{
					_socket.Close();
				}
				catch (Exception)
				{
				}
				if (_receiveThread != null && _receiveThread != Thread.CurrentThread)
					_receiveThread.Join(1000);
			}
		}

		/// <summary>someone waiting for a response frame</summary>
		private sealed class CWaiter
		{
			public readonly CSession _session;
			public readonly Func<ushort, byte[], bool> _match;
			public readonly ManualResetEvent _event = new ManualResetEvent(false);
			public byte[] _frame;
			public IPEndPoint _from;

			public CWaiter(CSession session, Func<ushort, byte[], bool> match)
			{
				_session = session;
				_match = match;
			}
		}

		/// <summary>a server connected to, with the mode used</summary>
		private sealed class CRemote
		{
			public readonly IPEndPoint _server;
			public readonly bool _bNatMode;

			public CRemote(IPEndPoint server, bool bNatMode)
			{
				_server = server;
				_bNatMode = bNatMode;
			}
		}

		#endregion
	}
}
