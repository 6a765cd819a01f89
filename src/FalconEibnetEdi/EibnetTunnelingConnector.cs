using System;
using System.Collections;
using System.Threading;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

using EIBA.Interop.Falcon;

using Knx.EibnetIp;
using Knx.EibnetIp.CoreImpl;
using Knx.EibnetIp.Types;
using Knx.Auxiliary;

using Knx.cEMI;

using Knx.EibnetIp.DeviceManagementImpl;

namespace FalconEibnetEdi
{
	/// <summary>
	/// The main EDI class for the Eibnet Falcon EDI Driver
	/// </summary>
	public class EibnetTunnelingConnector :
		EIBA.Interop.Falcon.IEdi,
		EIBA.Interop.Falcon.IEdiCustom3,
		EIBA.Interop.Falcon.IEdiCustom2,
		EIBA.Interop.Falcon.IEdiCustom,
		EIBA.Interop.Falcon.IEdiInfo,
		System.Runtime.InteropServices.ComTypes.IConnectionPointContainer,
		System.Runtime.InteropServices.ComTypes.IConnectionPoint,
		EIBA.Interop.Falcon.IEdicEmiDiagnostic,
		EIBA.Interop.Falcon.IEdiConnector,
		EIBA.Interop.Falcon.IEdiConfig,
		EIBA.Interop.Falcon.IEdicEmi,
		EIBA.Interop.Falcon.IEdiExtendedLocalAddressManagement
	{
		/// <summary>
		/// Size of the data buffer in every FalconMessage2 built here.
		/// </summary>
		private const int MaxcEmiTelegramLength = 512;

		#region Falcon error definitions
		// see falcon edk documentation for standard errors
		public const uint FALCON_E_OPEN_IN_DIFFERENT_LAYER			= 0xC0042A41;
		public const uint FALCON_E_NOCONNECTION						= 0xC0042A10;

		// known available Eibnet Falcon EDI errors   
		public const uint FALCON_E_HOST_NOT_FOUND					= 0xC0042A4C;
		public const uint FALCON_E_BUSMONMODE_NOT_SUPPORTED_BY_EDI	= 0xC0042A4B;
		public const uint FALCON_E_INVALIDOPENPARAMS				= 0xC0042A28;
		public const uint FALCON_E_MAX_CONNECTIONS_REACHED			= 0xC0042A4F;
		public const uint FALCON_E_REQUESTEDLAYER_NOT_SUPPORTED_BY_EDI	= 0xC0042A50;
		public const uint FALCON_E_CONNECT							= 0xC0042A3E;
		public const uint FALCON_E_DEVICE_HAS_SAME_IA				= 0xC0042A52;
		public const uint FALCON_E_DEVICE_CURRENT_IA_NOT_FOUND		= 0xC0042A53;

		public const uint FALCON_E_ADDRESSUSED						= 0xC0042A06;

		#endregion

		#region device management property definitions

		// KNXnet/IP parameter object and its address properties
		private const ushort ObjectTypeKnxNetIpParameter		= 11;
		private const byte PidKnxIndividualAddress				= 52;
		private const byte PidAdditionalIndividualAddresses		= 53;

		// device object property
		private const byte PidMaxApduLength						= 56;

		#endregion

		#region class members

		private StaticLog _log = new StaticLog();
		private AutoResetEvent _evConfirm = new AutoResetEvent(false);

		private CTunnelingConnection _gatewayCon = null;
		private bool _bRawMode = false;
		private bool _bNatMode = false;
		/// <summary>
		/// Static, so the test mode parsed by any instance's open applies to connections created by
		/// all instances.
		/// </summary>
		private static int _testMode = 0;
		/// <summary>
		/// Full opens whose state check passed.
		/// </summary>
		private int _nOpenedCount = 0;
		/// <summary>
		/// All opens, driver-only ones included; the connection is torn down when this drops to
		/// zero.
		/// </summary>
		private int _nDriverOpenedCount = 0;
		private string _sOpenParameters;
		private int _lLocalIndividualAddress;
		private cEmiTelegram _cemiTelSent;

		/// <summary>
		/// Static so the stale channel can be closed by an instance other than the one whose
		/// disconnect failed.
		/// </summary>
		private static string	_lastDisconnectFailedOpenParams;
		private static CIpv4Hpai _lastDisconnectFailedLocalEndpoint;
		private static byte		_lastDisconnectFailedConnectionId;

		protected readonly object _localWriteLock = new object();

		private NewMessageDelegate	_newMessageHandler = null;
		private Thread threadClientSink = null;
		private Thread _threadReconnect = null;
		private AutoResetEvent evClientSink = new AutoResetEvent(false);
		private AutoResetEvent evClientSinkThreadEndEvent = new AutoResetEvent(false);
		/// <summary>
		/// Filled by the receive and write threads, emptied by the sink thread.
		/// </summary>
		private ArrayList lstTelegramsToEvent = ArrayList.Synchronized(new ArrayList());
		private ManualResetEvent threadEndEvent = new ManualResetEvent(false); 
		private CEibnetIpConnection _sourceReconnect;
		private AutoResetEvent _evReconnectThreadStartEvent = new AutoResetEvent(false);
		/// <summary>
		/// Starts as true, so change-only "up" posts are suppressed until a "down" has been
		/// reported.
		/// </summary>
		private bool _lastConnectionState = true;
		private SynchronizedTelegramLogWriter _telegramWriter;

		#endregion

		/// <summary>
		/// creates new instance of the connection class
		/// </summary>
		public EibnetTunnelingConnector()
		{
		}

		/// <summary>
		/// Finalizes an instance of the <see cref="EibnetTunnelingConnector"/> class. Desctructor
		/// </summary>
		~EibnetTunnelingConnector()
		{
			#region thread termination
			// Signals both threads to end and detaches from the connection, but does not
			// disconnect it.
			evClientSinkThreadEndEvent.Set();
			threadEndEvent.Set();
			_evReconnectThreadStartEvent.Reset();
			#endregion

			#region clean GatewayConnection
			if (_gatewayCon != null)
			{
				_gatewayCon.OnDisconnect -= new CEibnetIpConnection.DisconnectHandler(this.OnGwDisconnect);
				_gatewayCon.OnReceiveData -= new CEibnetIpConnection.ReceiveDataHandler(this.OnGwReceiveData);
				_gatewayCon.Log.OnInfoLog -= new KnxLogHelper.InfoLogHandler(this.Log_OnInfoLog);
				_gatewayCon.Log.OnErrorLog -= new KnxLogHelper.ErrorLogHandler(this.Log_OnErrorLog);
				_gatewayCon.OnHeartbeat -= new CEibnetIpConnection.HeartbeatHandler(this.OnGwHeartbeat);
				_gatewayCon = null;
			}
			#endregion		
		}


		#region connection event
		/// <summary>
		/// event sent every time telegram is sent from BCU to PC
		/// </summary>
		public event NewMessageDelegate NewMessage
		{
			// Synchronized instance accessors lock on this, the same lock Advise and Unadvise
			// take.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				_newMessageHandler += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				_newMessageHandler -= value;
			}
		}

		/// <summary>
		/// this thread waits for a data message to arrive in the receive queue and then fires a corresponding event
		/// </summary>
		private void ClientEventSinkThread()
		{
			StaticLog log = new StaticLog();
			try
			{
				WaitHandle[] evArr = new WaitHandle[2];
				evArr[0] = evClientSink;
				evArr[1] = evClientSinkThreadEndEvent;
				// WaitAny returns the index of the signalled handle, and 1 is the end event. If
				// both are set, the lower index wins, so one more drain runs before the loop ends.
				while (WaitHandle.WaitAny(evArr) != 1)
				{
					// The queue is drained completely on each wake, because several Sets on the
					// auto-reset event can collapse into one wake.
					while (lstTelegramsToEvent.Count > 0)
					{
						FalconMessage2 msgFalcon = (FalconMessage2)lstTelegramsToEvent[0];
						lstTelegramsToEvent.RemoveAt(0);

						// Copied to a local so a subscriber removed between the null check and the
						// call cannot cause a null invocation. With no subscriber the message is
						// dropped.
						NewMessageDelegate d = _newMessageHandler;
						if (d != null)
						{
							// debugging...
							EibService svc = (EibService)msgFalcon.rMessage.cData[0];
							log.LogInfo(" NewMessage: " + msgFalcon.eService.ToString() + "; Svc = " + svc.ToString());

							d(msgFalcon);
						}
					}
				}
			}
			catch (ThreadAbortException)
			{
				log.LogError("ClientEventSinkThread aborted");
				// ResetAbort cancels the abort from CloseConnection, so the thread ends through a
				// normal return.
				Thread.ResetAbort();
			}
			catch (Exception ex)
			{
				log.LogError(ex);
			}
		}
		#endregion

		/// <summary>
		/// Converts a cEMI telegram to a falcon message
		/// </summary>
		/// <param name="Telegram">the telegram to convert</param>
		/// <returns></returns>
		private FalconMessage2 CreateFalconMessage2FromcEmiTelegram(cEmiTelegram Telegram)
		{
			FalconMessage2 msgFalcon = new FalconMessage2();

			// create the struct to pass to the event
			// set the FalconMessage structure
			msgFalcon.cMessageLength = System.Convert.ToUInt16(Marshal.SizeOf(typeof(FalconMessage2)));
			// The size set above is the value Write checks to accept a FalconMessage2.
			msgFalcon.eService =  FalconService.EIBEMI2Data;
			msgFalcon.rMessage.wLength = System.Convert.ToUInt16(Telegram.Length); // ushort
			// Every message carries a fixed 512-byte buffer, and wLength says how many bytes are
			// valid. A telegram longer than the buffer throws IndexOutOfRangeException in the
			// copy.
			msgFalcon.rMessage.cData = new byte[MaxcEmiTelegramLength];
			for (int i = 0; i < Telegram.Length; i++) msgFalcon.rMessage.cData[i] = Telegram.Data[i];

			return msgFalcon;
		}

		/// <summary>
		/// Handler for receive messages events of gateway connection
		/// </summary>
		/// <param name="Source">event source: gateway connection</param>
		/// <param name="Telegram">the telegram received</param>
		private void OnGwReceiveData(Knx.EibnetIp.CoreImpl.CEibnetIpConnection Source, cEmiTelegram Telegram)
		{
			try
			{
				FalconMessage2 msgFalcon = CreateFalconMessage2FromcEmiTelegram(Telegram);

				// In raw mode frames pass unchanged and confirmations are not matched here; Write
				// does not wait for them in that mode.
				if(_bRawMode == false)
				{
					CheckIfConfirm(Telegram);
					CheckThatBusmonIndHasTwoControlBytes(ref msgFalcon);
				}

				// Every received frame, confirmations included, reaches the client and the
				// diagnostic queue.
				SendMessageToClient(msgFalcon, true);
			}
			catch (System.Exception ex)
			{
				_log.LogError(ex);
			}
		}

		/// <summary>
		/// as KNXnet/IP Tunneling (busmonitor mode) misses on control byte in the service information,
		/// we have to fix the raw payload indication frame before passing it to the EFs
		/// </summary>
		/// <param name="msg">FalconMessage2 to convert - conversion direct in msg possible as changes are allowed at all times</param>
		private void CheckThatBusmonIndHasTwoControlBytes(ref FalconMessage2 msg)
		{
			cEmiTelegram tel = new cEmiTelegram(msg.rMessage.cData);

			// check if raw payload (2ctrl byte field) lacks second control field after pol
			if (tel.Service == cEmiTelegram.cEmiService.L_Busmon_ind 
				&& tel.Ctrl1.FrameType == cEmiTelegram.CControlField1.eFrameType.Standard)
			{
				// Only frames with more than five bytes after the message code, the
				// additional-info length byte and the additional info are reshaped, and only while
				// the 512-byte buffer still has room for one more byte. Example: wLength 12 with
				// AddIL 0 gives 12 - 2 - 0 = 10, so the frame is reshaped.
				if(msg.rMessage.wLength - 2 - tel.AddIL > 5
					&& msg.rMessage.wLength + 1 < msg.rMessage.cData.Length)
				{
					msg.rMessage.wLength++;

					// index is the first byte after the message code, the additional-info length
					// byte and AddIL bytes of additional info; with AddIL 0 it is 2.
					int index = 2 + tel.AddIL;
					// Read before the shift below, which moves this byte to index + 6.
					byte bPol = msg.rMessage.cData[index + 5];

					// move data
					for(int i = msg.rMessage.wLength; i > index+1; i--)
					{
						// Bytes from index + 1 onward move one place to the right, which opens a
						// slot at index + 1.
						msg.rMessage.cData[i] = msg.rMessage.cData[i-1];
					}
						
					// The byte read from index + 5 is split. Its high nibble goes into the slot at
					// index + 1, and its low nibble replaces the shifted copy at index + 6.
					// Example: 0xB4 gives 0xB0 at index + 1 and 0x04 at index + 6.
					msg.rMessage.cData[index + 1] = (byte)(bPol & 0xf0);
					msg.rMessage.cData[index + 6] = (byte)(bPol & 0x0f);
				}
			}
		}

		/// <summary>
		/// KNXnet/IP Tunneling does not send a _con, so there are two possibilities to confirm sent telegrams:
		///		1. Raw mode which sends the telegram back with confirm flag set
		///		2. Check if telegram is send as _ind or _con (e.g. if L_Data_req gets L_Data_ind (by receiving 
		///		   such an indication the data request is confirmed)
		/// </summary>
		/// <param name="cemiTel">the telegram to check</param>
		private void CheckIfConfirm(cEmiTelegram cemiTel)
		{
			// Read once into a local because the write path replaces _cemiTelSent from another
			// thread while this receive handler runs.
			cEmiTelegram cemiSent = _cemiTelSent; // cache because of threading

			if(cemiSent == null)
				return;

			cEmiTelegram.cEmiService recService = cemiTel.Service;
			cEmiTelegram.cEmiService sentService = cemiSent.Service;

			// check for _con matching the sent request
			if (recService == cEmiTelegram.cEmiService.L_Data_con 
				|| recService == cEmiTelegram.cEmiService.L_Raw_Data_con)
			{
				// && binds tighter than ||, so a data request is matched only by an L_Data_con and
				// a raw request only by an L_Raw_Data_con.
				if(sentService == cEmiTelegram.cEmiService.L_Data_req
					&& recService == cEmiTelegram.cEmiService.L_Data_con
					|| sentService == cEmiTelegram.cEmiService.L_Raw_Data_req
					&& recService == cEmiTelegram.cEmiService.L_Raw_Data_con)
				{
					// Cleared before the event is set, so only one confirmation is matched per
					// sent request.
					_cemiTelSent = null;
					_evConfirm.Set();
				}
			}
		}

		/// <summary>
		/// Handler for disconnect events from gateway connection
		/// </summary>
		/// <param name="Source">event source: gateway connection</param>
		/// <param name="ConnState">conection state: should be ConnectionState.Closed</param>
		private void OnGwDisconnect(CEibnetIpConnection Source, CEibnetIpConnection.ConnectionState ConnState)
		{
			_log.LogInfo("OnGwDisconnect: source = " 
				+ Source.ToString()    
				+ ", state = "
				+ ConnState.ToString());

			// Reconnect handling runs only while some open is active. After the last close, every
			// event just stops the reconnect thread.
			if (_nDriverOpenedCount > 0)
			{
				// Shared with GwReconnect, which reads it on each wake.
				_sourceReconnect = Source;

				// The connection is up again, so the client hears "up" and the reconnect thread
				// ends.
				if(Source.State == CEibnetIpConnection.ConnectionState.Connected)
				{
					_log.LogInfo("OnGwDisconnect: Informing client of valid connection (calling SendLifeTimeInfo(true))");
					SendLifeTimeInfo(true, false);

					_evReconnectThreadStartEvent.Reset();
					threadEndEvent.Set();
				}
				else if(ConnState == CEibnetIpConnection.ConnectionState.ConnectedLost
					|| ConnState == CEibnetIpConnection.ConnectionState.HeartbeatTimeout)
				{
					_log.LogInfo("OnGwDisconnect: Start reconnect");
					if(_threadReconnect == null)
					{
						_log.LogInfo("OnGwDisconnect creating Reconnect thread");
						_threadReconnect = new Thread(new ThreadStart(this.GwReconnect));
						_evReconnectThreadStartEvent.Reset();
						// Reset before starting, so an end signal left over from before does not
						// stop the new thread at once.
						threadEndEvent.Reset();
						_threadReconnect.Start();
					}
					else
					{  // restart reconnect thread
						// A thread that has ended is replaced; one still running is only woken by
						// the Set below.
						if(_threadReconnect.ThreadState == ThreadState.Stopped
							||  _threadReconnect.ThreadState == ThreadState.Unstarted)
						{
							try
							{
								threadEndEvent.Reset();
								_threadReconnect = new Thread(new ThreadStart(this.GwReconnect));
								_threadReconnect.Start();
							}
							catch (Exception ex)
							{
								_log.LogError(ex);
							}
						}
					}

					_evReconnectThreadStartEvent.Set();

					// Posts only on a change, so a repeated loss report does not repeat the down
					// message.
					SendLifeTimeInfo(false, false);
				}
				else
				{
					// Any other state, such as closed, stops reconnecting.
					_evReconnectThreadStartEvent.Reset();
					threadEndEvent.Set();
				}
			}
			else
			{
				_log.LogInfo("OnGwDisconnect: Last call OnGwDisconnect (no more open connections exist)");
				_evReconnectThreadStartEvent.Reset();
				threadEndEvent.Set();
			}
		}

		/// <summary>
		/// This thread tries to reconnect some time after connection has gone down.
		/// </summary>
		private void GwReconnect()
		{
			// nSeqDown stays above zero once an outage has been reported, so "down" is posted once
			// per outage.
			int nSeqDown = 0;

			try
			{
				WaitHandle[] evArr = new WaitHandle[2];
				evArr[0] = threadEndEvent;
				evArr[1] = _evReconnectThreadStartEvent;

				while(true )
				{
					// threadEndEvent is index 0, so it wins when both events are set.
					int index = WaitHandle.WaitAny(evArr);
					if(index == 0)//threadEndEvent
						break;

					// only try to connect if _sourceReconnect is available
					if(_sourceReconnect != null)
					{
						// Taken into a local because OnGwDisconnect may replace _sourceReconnect
						// while this attempt runs.
						CEibnetIpConnection source = _sourceReconnect;
						_log.LogInfo("GwReconnect: source = " 
							+ source.ToString()    
							+ ", state = "
							+ source.State.ToString());

						if(source.State == CEibnetIpConnection.ConnectionState.ConnectedLost 
							||	source.State == CEibnetIpConnection.ConnectionState.HeartbeatTimeout)
						{
							try
							{
								// there is only one call to OnGwDisconnect if reconnected failed
								if(nSeqDown == 0)
								{
									SendLifeTimeInfo(false, false);
									nSeqDown++;
								}

								if(_nDriverOpenedCount > 0)
								{
									_log.LogInfo("Connection broke down because heartbeat failed or sequence counter out of sync, trying to reconnect...");

									// KNXnet/IP does not close a connexion if it is out of sequence (can only detect, but not recover from
									// such a situation, because out of sync doenst mean 'down'), therefore explicitly close it here
									if(source.CloseBrokenConnection(source.SavedCommunicationChannelId, 
										source.SavedLocalConfigEP))
									{
										// Reached only when the explicit close succeeded;
										// otherwise the next attempt comes after the wait below.
										source.Connect();
									}
								}
								else
								{
									_log.LogInfo("Connection broke down because heartbeat failed or sequence counter out of sync, "
										+ "do not try to reconnect, because no open connection exists");
								}
							}
							catch(EibnetIpConnectException ex)
							{
								_log.LogError("Reconnect failed! (errcode=" + ex.ErrorCode.ToString() + ")");
							}
							catch(Exception ex)
							{
								_log.LogError("Reconnect failed! (unexpected error type: " + ex.ToString() + ")");
							}

							if(source.State == CEibnetIpConnection.ConnectionState.Connected)
							{
								_log.LogInfo("Reconnect succeeded! Informing client of valid connection (calling SendLifeTimeInfo(true))");
								SendLifeTimeInfo(true, false);
								nSeqDown = 0;
							}
						}

						// if reconnect succeeded
						if(source.State == CEibnetIpConnection.ConnectionState.Connected)
						{ 
							_log.LogInfo("Informing client of valid connection (calling SendLifeTimeInfo(true))");
							// Posts only on a change, so right after the report above nothing is
							// posted twice.
							SendLifeTimeInfo(true, false);
							nSeqDown = 0;
						}
						else if(source.State != CEibnetIpConnection.ConnectionState.ConnectedLost
							&&	source.State != CEibnetIpConnection.ConnectionState.HeartbeatTimeout)
						{
							// like closed
							nSeqDown = 0;
						}
						else
						{
							// wait some time until next reconnect
							if(nSeqDown == 0)
							{
								_log.LogInfo("Informing client of broken connection (calling SendLifeTimeInfo(false))");
								SendLifeTimeInfo(false, false);
								nSeqDown++;
							}

							// Waits three seconds, or less if the thread is told to end, then
							// wakes itself for the next attempt. Because the end event wins the
							// next wait, an end request stops the loop.
							threadEndEvent.WaitOne(3000, true);
							_evReconnectThreadStartEvent.Set();
						}
					}
				}
			}
			catch (ThreadAbortException)
			{
				_log.LogError("GwReconnect aborted");
				Thread.ResetAbort();
			}
			catch (Exception ex)
			{
				_log.LogError(ex);
			}
		}

		/// <summary>
		/// Handler for heartbeat senetvents of gateway connection
		/// </summary>
		/// <param name="Source">event source: gateway connection</param>
		/// <param name="bConnectionOK">true, if heartbeat request received an answer, false if timeout</param>
		private void OnGwHeartbeat(CEibnetIpConnection Source, bool bConnectionOK)
		{
			// SendLifeTimeInfo does not give any info for reconnects, thus 
			// send it here so that lifetime will be changed at least when client stacks
			// communication
			if(this._lastConnectionState != bConnectionOK)
			{
				_log.LogInfo("OnGwHeartbeat: source = " 
					+ Source.ToString()    
					+ ", state = "
					+ bConnectionOK.ToString());

				// The change test is already made above, so the post is forced here.
				SendLifeTimeInfo(bConnectionOK, true);
			}
		}

		/// <summary>
		/// Send a message out to the falcon driver via the EvClientSink thread
		/// </summary>
		/// <param name="msgFalcon">the falcon message to send</param>
		/// <param name="bReceived">true, if message was generated in telegram receive event, false if generated from send request</param>
		private void SendMessageToClient(FalconMessage2 msgFalcon, bool bReceived)
		{
			try
			{
				// get current datetime
				DateTime currentTime = DateTime.Now;
				// ToFileTime gives 100-ns ticks since 1601 UTC as a 64-bit value, split here into
				// the two 32-bit halves of a FILETIME. Example: 0x01D2345678ABCDEF gives high
				// 0x01D23456 and low 0x78ABCDEF.
				System.Int64 longTime = currentTime.ToFileTime();
				msgFalcon.rTime.dwHighDateTime = (uint)(longTime >> 32);
				msgFalcon.rTime.dwLowDateTime = (uint)longTime;

				// write telegram to info log
				if(_log.InfoLogOn)
					WriteTelegramToInfoLog(msgFalcon);

				// insert into Client event queue and raise event
				lstTelegramsToEvent.Add(msgFalcon);

				// The sink thread delivers asynchronously, so this method returns before any
				// client sees the message.
				evClientSink.Set();

				// Only bus data reaches the diagnostic queue; lifetime messages do not.
				if (msgFalcon.eService == FalconService.EIBEMI2Data)
					AddToDiagQueue(msgFalcon, bReceived);					

			}
			catch(System.Exception ex)
			{
				_log.LogError(ex);
			}
		}

		/// <summary>
		/// Sends the current gateway connection state to client. Always posts the state.
		/// (e.g. used for an explicit request to update client status)
		/// </summary>
		/// <param name="bConnected">true, if connection ok</param>
		private void SendLifeTimeInfo(bool bConnected)
		{
			SendLifeTimeInfo(bConnected, true);
		}

		/// <summary>
		/// Sends the current gateway connection state to client, but only if sAlwaysSend == true
		/// or bConnected value changes compared to the saved _lastConnectionState.
		/// </summary>
		/// <param name="bConnected">true, if connection ok</param>
		/// <param name="bAlwaysSend">true, if we always want to send to client; 
		/// false if only to sent on change of connection state</param>
		private void SendLifeTimeInfo(bool bConnected, bool bAlwaysSend)
		{
			// _lastConnectionState is updated before the post is built, so a post that fails is
			// not repeated by the next call with the same state.
			if(bAlwaysSend || this._lastConnectionState != bConnected)
			{
				this._lastConnectionState = bConnected;

				try
				{
					FalconMessage2 msg = new FalconMessage2();
					msg.cMessageLength = System.Convert.ToUInt16(Marshal.SizeOf(typeof(FalconMessage2)));
					msg.eService = FalconService.EIBEdiInternProcessing;
					msg.rMessage.cData = new byte[MaxcEmiTelegramLength];
					// For this internal message wLength holds the message type and byte 2 the up
					// or down state; the other bytes are zero.
					msg.rMessage.wLength = System.Convert.ToByte(InternalMessageType.LifeTimeInfo);
					msg.rMessage.cData[0] = 0;
					msg.rMessage.cData[1] = 0;
					if(bConnected)
					{
						msg.rMessage.cData[2] = System.Convert.ToByte(EdiLifeTimeInfo.eUp);
					}
					else
					{
						msg.rMessage.cData[2] = System.Convert.ToByte(EdiLifeTimeInfo.eDown);
					}

					msg.rMessage.cData[3] = 0;
					msg.rMessage.cData[4] = 0;
					msg.rMessage.cData[5] = 0;

					SendMessageToClient(msg, false);
				}
				catch(System.Exception ex)
				{
					StaticLog log = new StaticLog();
					log.LogError(ex);
				}
			}
		}

		#region connection establishment and management

		/// <summary>
		/// Creates a connection to the gateway device and tries to connect
		/// </summary>
		/// <param name="hpai">host data of gateway</param>
		/// <param name="Layer">layer to connect</param>
		/// <param name="OpenRaw">true, if raw mode should be activated</param>
		/// <param name="NatMode">true, if NATing mode should be activated</param>
		private void EstablishTunnelingConnection(CIpv4Hpai hpai, TunnelingKnxLayer Layer, bool OpenRaw, bool NatMode)
		{
			// Both counters and _gatewayCon change only under this lock, which CloseConnection and
			// CheckCommunication also take. _nDriverOpenedCount counts every open (Open, OpenRaw,
			// OpenDriver). _nOpenedCount counts only full opens whose state check passed.
			lock(this)
			{
				try
				{		
					// Cleared so that a reconnect thread started for this connection is not
					// stopped at once by a signal left over from an earlier close.
					threadEndEvent.Reset();

					_log.LogInfo("(EstablishTunnelingConnection) Address=" 
						+ hpai.IpAddress 
						+ " Port=" 
						+ hpai.PortNumber
						+ " OpenRaw="
						+ OpenRaw
						+ " NAT mode= "
						+ NatMode
						);

					_log.LogInfo("(EstablishTunnelingConnection) Layer = " 
						+ Layer.ToString() 
						+ ", nDriverOpenendCount = "
						+ _nDriverOpenedCount.ToString()
						+ ", _nOpenedCount = "
						+ _nOpenedCount.ToString());

					// An undefined layer marks an OpenDriver call. Such a call needs no state
					// check and does not count in _nOpenedCount.
					bool driverOpenOnly = (Layer == TunnelingKnxLayer.Undefined);
					if(driverOpenOnly)
						_log.LogInfo("(EstablishTunnelingConnection) opening driver only, because tunneling layer is undefined.");
					
					// Raw and non-raw opens cannot be mixed on one instance. _bRawMode is set only
					// at the end of a successful open and cleared on the last close.
					if(OpenRaw)
					{
						if(_nDriverOpenedCount > 0 && !_bRawMode)
						{
							_log.LogError("(EstablishTunnelingConnection) Driver is open but not in RAW mode, therefore "
								+ "it cannot be openend in RAW mode!");
							EibnetTunnelingConnector.ThrowHResult(FALCON_E_OPEN_IN_DIFFERENT_LAYER);
						}
					}
					else
					{
						if(_bRawMode)
						{
							_log.LogError("(EstablishTunnelingConnection) Driver is open in RAW mode, therefore "
								+ "it cannot be opened in non-RAW mode!");
							EibnetTunnelingConnector.ThrowHResult(FALCON_E_OPEN_IN_DIFFERENT_LAYER);
						}
					}


					// connection is open, so check if we can increment _nDriverOpenedCount
					if(_nOpenedCount > 0)
					{
						// A full open already exists. A new full open must use the same layer and
						// NAT mode. Then this open, like a driver-only one, only adds to the
						// counters and returns without touching the connection.
						_log.LogInfo("(EstablishTunnelingConnection) Driver is already open (_nOpenedCount=" + _nOpenedCount.ToString() + ").");

						if(!driverOpenOnly)
						{
							if ((Layer != _gatewayCon.TunnelingLayer) || (this._bNatMode != NatMode))
							{
								_log.LogError("(EstablishTunnelingConnection) Current layer is " + _gatewayCon.TunnelingLayer.ToString() 
									+ "/NAT=" + _bNatMode.ToString() + ", which is incompatible to new layer: " 
									+ Layer.ToString() + "/NAT=" + NatMode.ToString() + "!");
								EibnetTunnelingConnector.ThrowHResult(FALCON_E_OPEN_IN_DIFFERENT_LAYER);
							}
						}

						_log.LogInfo("(EstablishTunnelingConnection) Incrementing nDriverOpenendCount (" + _nDriverOpenedCount.ToString() + "+1)");
						// Incremented before the state check because OnGwDisconnect only reacts
						// while the count is above zero. A failed check takes the increment back.
						_nDriverOpenedCount++;

						if (!driverOpenOnly)
						{
							// if we were called by a normal Open(), set the connector state after a successfull check
							bool connected = CheckEstablishedCommunicationState();
							if(!connected)
							{
								_log.LogError("(EstablishTunnelingConnection) The connection exists, but the connected state check failed!");
								_log.LogInfo("(EstablishTunnelingConnection) Sending lifetime info false");
								_log.LogInfo("(EstablishTunnelingConnection) Decrementing nDriverOpenendCount (" + _nDriverOpenedCount.ToString() + "-1)");
								_nDriverOpenedCount--;

								SendLifeTimeInfo(false, false);
								EibnetTunnelingConnector.ThrowHResult(EibnetTunnelingConnector.FALCON_E_NOCONNECTION);
							}
						}
						// break on OpenDriver, if OpenDriver is called once again
						return;

					}
					// Only a driver-only connection is open, so another OpenDriver just adds one
					// to the count.
					if(_nDriverOpenedCount > 0)
						if(driverOpenOnly)
						{
							_log.LogInfo("(EstablishTunnelingConnection) Already in 'driver open' mode, making another driver open; incrementing _nDriverOpenedCount (" + _nDriverOpenedCount.ToString() + "+1)");
							_nDriverOpenedCount++;
							return;
						}

					// we need to re-open and open the driver
					if((_nDriverOpenedCount > 0) && (_gatewayCon.TunnelingLayer != Layer))
					{
						// A driver-only connection opened with the default link layer is replaced
						// when a full open asks for a different layer. Handlers are removed before
						// Disconnect so this deliberate close does not reach OnGwDisconnect.
						_log.LogInfo("(EstablishTunnelingConnection) Closing old connection");
						_gatewayCon.OnDisconnect -= new CEibnetIpConnection.DisconnectHandler(this.OnGwDisconnect);
						_gatewayCon.OnReceiveData -= new CEibnetIpConnection.ReceiveDataHandler(this.OnGwReceiveData);
						_gatewayCon.Disconnect();
						_gatewayCon.Log.OnInfoLog -= new KnxLogHelper.InfoLogHandler(this.Log_OnInfoLog);
						_gatewayCon.Log.OnErrorLog -= new KnxLogHelper.ErrorLogHandler(this.Log_OnErrorLog);
						_gatewayCon.OnHeartbeat -= new CEibnetIpConnection.HeartbeatHandler(this.OnGwHeartbeat);
						_gatewayCon = null;
					}

					if(_gatewayCon == null)
					{
						_log.LogInfo("(EstablishTunnelingConnection) Creating new connection");
						// rest HPAI and other parameters not needed here
						DeviceInfo deviceInfo = new DeviceInfo("", hpai,  IPAddress.Loopback);
						_gatewayCon = new CTunnelingConnection(deviceInfo, NatMode);
						_gatewayCon.OnDisconnect += new CEibnetIpConnection.DisconnectHandler(this.OnGwDisconnect);
						_gatewayCon.OnReceiveData += new CEibnetIpConnection.ReceiveDataHandler(this.OnGwReceiveData);
						_gatewayCon.Log.sSourceDescription = "[TunnelingConnectionObj]";
						_gatewayCon.Log.OnInfoLog += new KnxLogHelper.InfoLogHandler(this.Log_OnInfoLog);
						_gatewayCon.Log.OnErrorLog += new KnxLogHelper.ErrorLogHandler(this.Log_OnErrorLog);
						_gatewayCon.OnHeartbeat += new CEibnetIpConnection.HeartbeatHandler(this.OnGwHeartbeat);
						// _testMode comes from the open parameters through CheckOpenParams. 1 and
						// 2 select the test modes below; any other value selects none.
						if(_testMode == 1)
							_gatewayCon.TestMode = CEibnetIpConnection.TestModeTypes.eTestCaseEtsCommunicationOkOnly;
						else if(_testMode == 2)
							_gatewayCon.TestMode = CEibnetIpConnection.TestModeTypes.eTestCaseEtsSecurityRefused;

						if(Layer != TunnelingKnxLayer.Undefined)
						{
							_log.LogInfo("(EstablishTunnelingConnection) Setting Layer to " + Layer.ToString());
							_gatewayCon.TunnelingLayer = Layer;
						}
						else
						{
							// set a default layer in driver only mode (none set could lead to problems)
							_log.LogInfo("(EstablishTunnelingConnection) Setting Layer to TunnelingLinkLayer");
							// Driver-only opens still need a layer for the connect request, so the
							// link layer is used.
							_gatewayCon.TunnelingLayer = TunnelingKnxLayer.TunnelingLinkLayer;
						}

						try
						{  
							_log.LogInfo("(EstablishTunnelingConnection) Connecting...");
							// The address assigned to the tunnel is read right after connecting.
							// LocalIndividualAddress serves it until SetLocalAddress or an address
							// write changes it.
							_gatewayCon.Connect();

							// get the IA of the connection("KNXnet/IP device")
							_lLocalIndividualAddress = System.Convert.ToInt32(_gatewayCon.IndividualAddress);

							_log.LogInfo("(EstablishTunnelingConnection) Sending lifetime info");
							// Posts only if the last reported state was down. _lastConnectionState
							// starts as true, so the first connect of a new instance posts nothing
							// here.
							SendLifeTimeInfo(true, false);
						}

						catch(ApplicationException ex)
						{
							_log.LogError("(EstablishTunnelingConnection) Caught application exception on disconnect: " + ex.ToString());

							// On a failed connect all handlers are removed and the connection is
							// dropped, so the next open builds a new one. Connect errors with a
							// known code map to their own HRESULT; all others give
							// FALCON_E_NOCONNECTION.
							_gatewayCon.OnDisconnect -= new CEibnetIpConnection.DisconnectHandler(this.OnGwDisconnect);
							_gatewayCon.OnReceiveData -= new CEibnetIpConnection.ReceiveDataHandler(this.OnGwReceiveData);
							_gatewayCon.Log.OnInfoLog -= new KnxLogHelper.InfoLogHandler(this.Log_OnInfoLog);
							_gatewayCon.Log.OnErrorLog -= new KnxLogHelper.ErrorLogHandler(this.Log_OnErrorLog);
							_gatewayCon.OnHeartbeat -= new CEibnetIpConnection.HeartbeatHandler(this.OnGwHeartbeat);
							_gatewayCon = null;

							_log.LogError(ex);
							uint hResult = FALCON_E_NOCONNECTION; // default
							if(ex is EibnetIpConnectException)
							{
								uint hr = EibnetTunnelingConnector.GetHResultForConnectionErrorCode(((EibnetIpConnectException)ex).ErrorCode);
								if(hr != 0)
									hResult = hr;
							}
							EibnetTunnelingConnector.ThrowHResult(hResult);
						}
					}

					// One sink thread per instance, created once and kept until the last close
					// ends it.
					if(threadClientSink == null)
					{
						_log.LogInfo("(EstablishTunnelingConnection) --> creating ClientEventSink thread");
						evClientSinkThreadEndEvent.Reset();
						threadClientSink = new Thread(new ThreadStart(this.ClientEventSinkThread));
						threadClientSink.Start();
					}

					// Driver opened increment here to notify broken connection thread
					_log.LogInfo("Incrementing _nDriverOpenedCount (" + _nDriverOpenedCount.ToString() + "+1)");
					_nDriverOpenedCount++;

					// if we were called by a normal Open(), set the connector state after a successfull check
					if(!driverOpenOnly)
					{
						bool connected = CheckEstablishedCommunicationState();
						if(!connected)
						{
							_log.LogError("(EstablishTunnelingConnection) 2:The connection exists, but the connected state check failed!");
							_log.LogInfo("(EstablishTunnelingConnection) 2:Sending lifetime info false");
							_log.LogInfo("(EstablishTunnelingConnection) 2:Decrementing nDriverOpenendCount (" + _nDriverOpenedCount.ToString() + "-1)");
							// Takes back the increment above, so a failed open leaves the count as
							// it was.
							_nDriverOpenedCount--;

							SendLifeTimeInfo(false, false);
							EibnetTunnelingConnector.ThrowHResult(EibnetTunnelingConnector.FALCON_E_NOCONNECTION);
						}
					}

					// set raw mode - passed through OpenRaw and close in driver
					_bRawMode = OpenRaw;
					// Modes are recorded only after every check passed, so a rejected open does
					// not change them.
					_bNatMode = NatMode;
				}
				catch(Exception ex)
				{
					_log.LogError(ex);

					// The layer-mismatch and no-connection HRESULTs keep the counters and the
					// connection, because other users may still hold them. Any other error, or an
					// exception of another type, resets everything so the next open starts from
					// scratch.
					bool bPurgeConnection = false;

					uint hResultError = EibnetTunnelingConnector.FALCON_E_NOCONNECTION;
					// This is an exact type match; subclasses of COMException take the purge path.
					if(ex.GetType() == typeof(System.Runtime.InteropServices.COMException))
					{
						_log.LogInfo("(EstablishTunnelingConnection) Caught COM exception, rethrowing...");
						hResultError = (uint)((System.Runtime.InteropServices.COMException)ex).ErrorCode;

						// -> do not erase the current connectioninformation, because is needed to get the ConnectionInfo
						if((hResultError == FALCON_E_OPEN_IN_DIFFERENT_LAYER) || (hResultError == FALCON_E_NOCONNECTION))
							bPurgeConnection = false;
						else
							bPurgeConnection = true;
					}
					else
					{
						bPurgeConnection = true;
					}
					if(bPurgeConnection)
					{
						// make sure that next OPEN() calls will start from a defined state
						_log.LogInfo("(EstablishTunnelingConnection) Connection is purged (_gateway=null, nDriverOpenendCount=0, nOpenedCount=0)!");
						this._gatewayCon = null;
						this._nDriverOpenedCount = 0;
						this._nOpenedCount = 0;
					}

					EibnetTunnelingConnector.ThrowHResult(hResultError);
				}
			}
		}

		/// <summary>
		/// Reports whether the gateway connection is usable. On success it also adds one to
		/// _nOpenedCount, and callers rely on that increment. A closed connection is connected
		/// again. Any other state, or any exception, gives false.
		/// </summary>
		private bool CheckEstablishedCommunicationState()
		{
			bool isConnected = false;

			if(_gatewayCon != null)
			{
				try
				{
					if(_gatewayCon.State == CEibnetIpConnection.ConnectionState.Connected)
					{
						// connection exists and is connected
						if(_gatewayCon.CheckCommunication())
						{
							_log.LogInfo("(CheckEstablishedCommunicationState) Incrementing _nOpenedCount (" + _nOpenedCount.ToString() + "+1)");
							_nOpenedCount++;

							_log.LogInfo("(CheckEstablishedCommunicationState) Sending lifetime info");
							SendLifeTimeInfo(true, false);

							isConnected = true;
						}
					}
					else if(_gatewayCon.State == CEibnetIpConnection.ConnectionState.Closed)
					{
						_log.LogInfo("(CheckEstablishedCommunicationState) Connecting...");
						_gatewayCon.Connect();
						if (_gatewayCon.State == CEibnetIpConnection.ConnectionState.Connected)
						{  // connection exists and is now connected
							_log.LogInfo("(CheckEstablishedCommunicationState) Incrementing _nOpenedCount (" + _nOpenedCount.ToString() + "+1)");
							_nOpenedCount++;

							_log.LogInfo("(CheckEstablishedCommunicationState) Sending lifetime info");
							SendLifeTimeInfo(true, false);

							isConnected = true;
						}
					}
					else
					{
						_log.LogError("(CheckEstablishedCommunicationState) The connection exists, state = " +  _gatewayCon.State.ToString());
					}
				}
				catch(Exception ex)
				{ // connected state was not OK!!!
					_log.LogError("(CheckEstablishedCommunicationState) The connection exists, but the connected state check failed, ex = " + ex.ToString());
				}
			}

			return isConnected;
		}

		/// <summary>
		/// Closes the gateway connection if it exists
		/// </summary>
		/// <param name="OnlyDriverOpen">if true, only driver open occurred, so dont close everything</param>
		private bool CloseConnection(bool OnlyDriverOpen)
		{
			// Returns false only when the gateway refused the disconnect; all exceptions are
			// logged and swallowed.
			bool bDisconnectOk = true;

			try
			{
				_log.LogInfo("EibnetTunnelingConnector::CloseConnection with OnlyDriverOpen=" 
					+ OnlyDriverOpen.ToString()  
					+ " DriverOpenCount=" 
					+ _nDriverOpenedCount.ToString() + " OpenedCount=" + _nOpenedCount.ToString());

				lock(this)
				{
					// do not close if driver has not been opened at all
					if((_nDriverOpenedCount == 0) || (!OnlyDriverOpen && (_nOpenedCount == 0)))
					{
						// Caught below, so a close without a matching open only logs and returns
						// true. Close needs a full open; CloseDriver needs any open.
						EibnetTunnelingConnector.ThrowHResult(EibnetTunnelingConnector.FALCON_E_OPEN_IN_DIFFERENT_LAYER);
					}

					if(!OnlyDriverOpen)
					{
						_log.LogInfo("EibnetTunnelingConnector::CloseConnection Decrementing _nOpenedCount" + " (" + _nOpenedCount.ToString() + "-1)");             
						_nOpenedCount--;
					}

					_log.LogInfo("EibnetTunnelingConnector::CloseConnection Decrementing _nDriverOpenedCount" + " (" + _nDriverOpenedCount.ToString() + "-1)");             

					// The real teardown happens only when the last user closes; earlier closes
					// only decrement.
					if(--_nDriverOpenedCount == 0)
					{ // only do real close here
						// Stops the reconnect thread first. Handlers are removed before
						// Disconnect, so this deliberate close is not taken for a lost connection.
						threadEndEvent.Set();
						_gatewayCon.OnDisconnect -= new CEibnetIpConnection.DisconnectHandler(this.OnGwDisconnect);
						_gatewayCon.OnReceiveData -= new CEibnetIpConnection.ReceiveDataHandler(this.OnGwReceiveData);
						_gatewayCon.Log.OnInfoLog -= new KnxLogHelper.InfoLogHandler(this.Log_OnInfoLog);
						_gatewayCon.Log.OnErrorLog -= new KnxLogHelper.ErrorLogHandler(this.Log_OnErrorLog);
						_gatewayCon.OnHeartbeat -= new CEibnetIpConnection.HeartbeatHandler(this.OnGwHeartbeat);

						try
						{
							if((_gatewayCon != null) 
								&& _gatewayCon.State != CEibnetIpConnection.ConnectionState.Closed)
							{
								bDisconnectOk = _gatewayCon.Disconnect();

								if(bDisconnectOk == false)
								{
									// Kept in static fields shared by all instances. A later Open
									// with the identical parameter string can then close the
									// channel the gateway still holds.
									_lastDisconnectFailedOpenParams = _sOpenParameters;
									_lastDisconnectFailedLocalEndpoint = _gatewayCon.SavedLocalConfigEP;
									_lastDisconnectFailedConnectionId = _gatewayCon.SavedCommunicationChannelId;
								}
								else
								{
									_lastDisconnectFailedOpenParams = null;
									_lastDisconnectFailedConnectionId = 0;
								}

								_log.LogInfo("EibnetTunnelingConnector::CloseConnection ConGateway disconnected (" + _gatewayCon.State.ToString() + ")");
							}
						}
						finally
						{
							_gatewayCon = null;

							_log.LogInfo("EibnetTunnelingConnector::CloseConnection terminating ClientEventSink thread");
							evClientSinkThreadEndEvent.Set();
							// Each thread gets up to five seconds to end before it is aborted.
							// Both threads catch the abort and end through a normal return.
							if(threadClientSink != null)
							{

								//	two join max 10sec
								if(!threadClientSink.Join(5000))
								{
									_log.LogError("EibnetTunnelingConnector::CloseConnection client event sink did not terminate, peform abort");
									threadClientSink.Abort();
								}

								_log.LogInfo("EibnetTunnelingConnector::CloseConnection ClientEventSink thread terminated (" 
									+  threadClientSink.ThreadState.ToString() + ")");
								threadClientSink = null;
							}

							evClientSink.Reset();
							// Pending telegrams are dropped so a later open does not deliver them.
							lstTelegramsToEvent.Clear();
							// Lets the next open choose either mode.
							_bRawMode = false;

							#region reconnect thread termination
							threadEndEvent.Set(); // also inform other threads

							if(_threadReconnect != null)
							{
								// only short wait because join will be handled by connection event
								if(!_threadReconnect.Join(5000))
								{
									_log.LogError("EibnetTunnelingConnector::CloseConnection client reconnect did not terminate, peform abort");
									_threadReconnect.Abort();
								}

								_threadReconnect = null;
							}
							#endregion
						}
					}
				}
			}
			catch(Exception ex)
			{
				_log.LogError(ex);
			}

			return bDisconnectOk;
		}

		#endregion

		#region IEdi

		/// <summary>
		/// Opens a driver connection to the gateway (with the selected tunneling layer)
		/// </summary>
		/// <param name="eLayer">The layer to initialize</param>
		/// <param name="Parameters">The parameters to use for initialization: "IP=" must represent a valid Ipv4 address</param>
		/// <returns></returns>
		public DeviceOpenError Open(Layer eLayer, object Parameters)
		{
			try
			{
				// Stored before validation, so OpenParameters and later device management
				// connections use this string even when the open fails.
				_sOpenParameters = (string)Parameters;

				_log.LogInfo("EibnetTunnelingConnector::Open() for layer=" 
					+ eLayer.ToString() 
					+ " and parameters="
					+ _sOpenParameters);

				bool nat = false;
				CIpv4Hpai hpai = CommonEibnetConnector.CheckOpenParams((string)Parameters, ref nat, ref _testMode);
				// A channel that failed to disconnect last time is closed first, but only when the
				// parameter string is identical. The marker is cleared once the close call
				// returns, whatever its result; if the call throws, Open fails.
				if(_lastDisconnectFailedOpenParams != null && _lastDisconnectFailedOpenParams == this._sOpenParameters)
				{
					// if the communication channel could not be closed in the last call to
					// Disconnect, we try to close it now here
					CTunnelingConnection ccon = new CTunnelingConnection();
					ccon.CloseBrokenConnection(_lastDisconnectFailedConnectionId, _lastDisconnectFailedLocalEndpoint);
					_lastDisconnectFailedOpenParams = null;
				}

				this.EstablishTunnelingConnection(hpai, CommonEibnetConnector.ConvertLayer(eLayer), false, nat);
				return DeviceOpenError.EDISuccess;
			}
			catch(Exception ex)
			{
				_log.LogError(ex);
				throw;
			}
		}

		/// <summary>
		/// Opens a driver connection to the gateway (with RAW TunnelingLayer)
		/// </summary>
		/// <param name="eLayer">The layer to initialize</param>
		/// <param name="Parameters">The parameters to use for initialization: "host" must represent a valid IP address</param>
		/// <returns></returns>
		public DeviceOpenError OpenRaw(Layer eLayer, object Parameters)
		{
			try
			{
				_sOpenParameters = (string)Parameters;

				_log.LogInfo("EibnetTunnelingConnector::OpenRaw() for layer=" 
					+ eLayer.ToString() 
					+ " and parameters="
					+ _sOpenParameters);

				bool nat = false;
				CIpv4Hpai hpai = CommonEibnetConnector.CheckOpenParams((string)Parameters, ref nat, ref _testMode);
				// Unlike Open, OpenRaw does not close a channel left from a failed disconnect.
				this.EstablishTunnelingConnection(hpai, CommonEibnetConnector.ConvertLayer(eLayer), true, nat);
				return DeviceOpenError.EDISuccess;
			}
			catch(Exception ex)
			{
				_log.LogError(ex);
				throw;
			}
		}

		/// <summary>
		/// Closes a driver connection 
		/// </summary>
		public void Close()
		{
			_log.LogInfo("EibnetTunnelingConnector::Close()");
			// A full close decrements both counters.
			this.CloseConnection(false);
		}

		/// <summary>
		/// open driver for network management only (only link layer connection)
		/// </summary>
		/// <param name="Parameters"><see cref="IEdi"/></param>
		/// <param name="eError"><see cref="IEdi"/></param>
		public void OpenDriver(object Parameters, ref EIBA.Interop.Falcon.DeviceOpenError eError)
		{
			try
			{
				_sOpenParameters = (string)Parameters;

				_log.LogInfo("EibnetTunnelingConnector::OpenDriver() with parameters="
					+ _sOpenParameters);

				bool nat = false;
				CIpv4Hpai hpai = CommonEibnetConnector.CheckOpenParams(_sOpenParameters, ref nat, ref _testMode);
				// The undefined layer makes this a driver-only open.
				this.EstablishTunnelingConnection(hpai, TunnelingKnxLayer.Undefined, false, nat);

				eError = DeviceOpenError.EDISuccess;
			}
			catch(Exception ex)
			{
				_log.LogError(ex);
				eError = DeviceOpenError.EDIErrorUnspecified;
				throw;
			}
		}

		/// <summary>
		/// close driver for network management only (only link layer connection)
		/// </summary>
		public void CloseDriver()
		{
			_log.LogInfo("EibnetTunnelingConnector::CloseDriver()");
			this.CloseConnection(true);
		}


		/// <summary>
		/// <see cref="IEdi"/>
		/// </summary>
		public EIBA.Interop.Falcon.Layer Layer
		{
			get
			{
				// Only bus monitoring maps to R_Layer. Every other layer, and no connection at
				// all, reports L_Layer.
				if(_gatewayCon != null)
				{
					// tunneling layer in falcon convention: falcon 0 =R
					if((eTunnelTypeLayer)_gatewayCon.TunnelingLayer 
						== eTunnelTypeLayer.eBusMonitoring)
					{
						return EIBA.Interop.Falcon.Layer.R_Layer;
					}
					else
					{
						return EIBA.Interop.Falcon.Layer.L_Layer;
					}

				}
				else
				{
					return EIBA.Interop.Falcon.Layer.L_Layer; // default value
				}
			}
		}

		/// <summary>
		/// Simple write methog NOT SUPPORTED
		/// </summary>
		public DeviceWriteError VariantWrite(object var)
		{
			throw new NotSupportedException("VariantWrite not supported by Eibnet EDI!");
		}

		/// <summary>
		/// Do not use
		/// </summary>
		public object ConfigInterface
		{
			get
			{
				return null;
			}
		}

		/// <summary>
		/// <see cref="IEdi"/>
		/// </summary>
		public int LocalIndividualAddress
		{
			get
			{
				return _lLocalIndividualAddress;
			}
		}

		#endregion

		#region IEdicEmi
		/// <summary>
		/// <see cref="EIBA.Interop.Falcon.IEdicEmi"/>
		/// </summary>		
		public DeviceWriteError Write(FalconMessage msgFalcon)
		{
			throw new NotImplementedException("Write with EMI2 format not supported");
		}

		#endregion

		#region EIBA Info logging

		/// <summary>
		/// Gets the actual telegram as reference and copies it into informational log,
		/// only if there is an info log file set (on sink open time)
		/// </summary>
		/// <param name="msgFalcon">the falcon message to log away</param>
		private void WriteTelegramToInfoLog(FalconMessage2 msgFalcon)
		{
			try
			{
				// Created on the first logged telegram.
				if(this._telegramWriter == null)
				{	
					_telegramWriter = new SynchronizedTelegramLogWriter(this);
				}

				_telegramWriter.Append(this.TelegramToLogString(msgFalcon));
			}
			catch(System.Exception exc)
			{
				_log.LogError(exc);
			}
		}

		/// <summary>
		/// Converts a falcon telegram into readable log info
		/// </summary>
		/// <param name="msgFalcon">the telegram to convert</param>
		/// <returns>converted string containing timestamp and all bytes</returns>
		private string TelegramToLogString(FalconMessage2 msgFalcon)
		{			
			DateTime currentTime = DateTime.Now;

			// Yields a local timestamp as year-month-day hours:minutes:seconds.milliseconds, a
			// tab, then "0xNN " for each valid byte. Example: bytes 0x29 0x00 end the line with
			// "0x29 0x00 ".
			string sFormat = "{0}-{1}-{2} {3}:{4}:{5}.{6}\t";
			string sLogLine = string.Format(sFormat, currentTime.Year.ToString("d4"), currentTime.Month.ToString("d2"), currentTime.Day.ToString("d2"), currentTime.Hour.ToString("d2"), currentTime.Minute.ToString("d2"), currentTime.Second.ToString("d2"), currentTime.Millisecond.ToString("d3"));

			byte[] data = msgFalcon.rMessage.cData;
			int len = msgFalcon.rMessage.wLength;
			for(int i = 0; i < len; i++)
			{
				sLogLine += "0x" + data[i].ToString("X2") + " ";
			}

			return sLogLine;
		}

		#endregion

		#region EdiExt
		/// <summary>
		/// CAUTION: Obsolete - Use properties of IEdiState instead.
		/// 
		///	Current Connection Status
		/// no need to implement this method, but if it is implemented it should return the actual information about
		/// the connection status (is polled every few seconds by falcon)
		/// </summary>
		public EIBA.Interop.Falcon.ConnectionState State
		{
			get
			{
				// Full opens map the gateway state directly. Any state other than connected or
				// closed is reported as OpenUnconnected.
				if(_nOpenedCount > 0)
				{ // driver is open

					if(_gatewayCon != null 
						&& _gatewayCon.State == CEibnetIpConnection.ConnectionState.Connected)
					{
						// connection exists
						return EIBA.Interop.Falcon.ConnectionState.OpenConnected;
					}
					else if(_gatewayCon != null 
						&& _gatewayCon.State == CEibnetIpConnection.ConnectionState.Closed)
					{
						// closed connection
						return EIBA.Interop.Falcon.ConnectionState.Unopened;
					}
					else
					{
						// reconnect (kind of hack because there is no 'busy' defined in the API, but works)
						return EIBA.Interop.Falcon.ConnectionState.OpenUnconnected;
					}
				}
				else if(_nDriverOpenedCount > 0)
				{// driveronly is open

					// With only driver-only opens, a connection that is neither lost nor in
					// heartbeat timeout reads DriverUnconnected. A lost connection, a heartbeat
					// timeout, or no connection reads OpenUnconnected.
					if(_gatewayCon != null)
					{
						// connection exists and is not reconnecting
						if((_gatewayCon.State != CEibnetIpConnection.ConnectionState.HeartbeatTimeout
							&& _gatewayCon.State != CEibnetIpConnection.ConnectionState.ConnectedLost)
							|| _gatewayCon.State == CEibnetIpConnection.ConnectionState.Closed)
						{
							return EIBA.Interop.Falcon.ConnectionState.DriverUnconnected;
						}
					}

					// reconnect (kind of hack because there is no 'busy' defined in the API, but works)
					return EIBA.Interop.Falcon.ConnectionState.OpenUnconnected;
				}

				// no driver open
				return EIBA.Interop.Falcon.ConnectionState.Unopened;
			}
		}
          
		/// <summary>
		/// Request for the current connection state - is used when ConnectionDown or ConnectionUp event is processed
		/// should trigger asynchronous answer containing connection state (with ConnectrionUp or ConnectionDown)
		/// </summary>
		public void RequestAsyncLifeTimeInfo()
		{
			// Always posts, unlike the change-only posts made from the connection events.
			if(_gatewayCon == null)
			{
				SendLifeTimeInfo(false);
			}
			else
			{
				SendLifeTimeInfo(_gatewayCon.State == CEibnetIpConnection.ConnectionState.Connected);
			}
		}

		/// <summary>
		/// KNXnet/IP specific method to check if the gatway endpoint is reachable and functional.
		/// 
		/// The current gateway connection is used, if the driver has been 'opened' 
		/// or 'opened driver only' before, otherwise a temporary connection is created
		/// </summary>
		/// <param name="Parameters">the open parameters used for a temporary connection, 
		/// if no connection exists</param>
		/// <returns>CommunicationFlags bit-values, indicating if errors were detected				
		/// (*) Communication OK, returns CommunicationFlags.Normal</returns>
		public EIBA.Interop.Falcon.CommunicationFlags CheckCommunication(object Parameters)
		{
			_log.LogInfo("EibnetTunnelingConnector::CheckCommunication");

			CTunnelingConnection conGateway = null;
			// The lock is held through the connect and disconnect below, so opens and closes wait
			// until the check ends.
			lock(this) // gateway can only be modified by synchronized methods
			{
				conGateway = this._gatewayCon;

				if(conGateway != null)
				{
					_log.LogInfo("EibnetTunnelingConnector::CheckCommunication: found connection with state = " 
						+ conGateway.State.ToString());

					CEibnetIpConnection.ConnectionState state = conGateway.State;

					// existing gateway 
					if(state != CEibnetIpConnection.ConnectionState.Closed
						&& state != CEibnetIpConnection.ConnectionState.ConnectedLost
						&& state != CEibnetIpConnection.ConnectionState.HeartbeatTimeout)
					{
						// Connected returns Normal without any traffic. Other live states report
						// FuncTypeDrv.
						if(state == CEibnetIpConnection.ConnectionState.Connected)
							return EIBA.Interop.Falcon.CommunicationFlags.Normal;

						// gateway busy
						return EIBA.Interop.Falcon.CommunicationFlags.FuncTypeDrv;
					}

					// A closed connection is tested by connecting and disconnecting the same
					// object. A lost one is tested with the connection's own communication check.
					try
					{
						if(state == CEibnetIpConnection.ConnectionState.Closed)
						{
							// simulate an Open() call here to check connection
							conGateway.Connect();
							conGateway.Disconnect();

							_log.LogInfo("EibnetTunnelingConnector::CheckCommunication: Communication OK");
							return EIBA.Interop.Falcon.CommunicationFlags.Normal;
						}

						else
						{
							if(conGateway.CheckCommunication())
							{
								_log.LogInfo("EibnetTunnelingConnector::CheckCommunication: Communication OK");
								return EIBA.Interop.Falcon.CommunicationFlags.Normal;
							}
							else
							{
								_log.LogInfo("EibnetTunnelingConnector::CheckCommunication: Communication FAILED");
								return EIBA.Interop.Falcon.CommunicationFlags.FuncTypeDrv;
							}
						}
					}
					catch(System.Exception ex)
					{
						_log.LogError(ex);
						_log.LogError("EibnetTunnelingConnector::CheckCommunication: Driver open failed");
						return EIBA.Interop.Falcon.CommunicationFlags.DriverOpen;
					}
				}
				else
				{
					// With no connection, a temporary link layer connection is made and dropped;
					// _gatewayCon is left as it is.
					_log.LogInfo("EibnetTunnelingConnector::CheckCommunication: no connection found, create temp connection");

					// KNXnet/IP specific - create fake connection to perform communication check, without changing the 
					// current gateway connection

					bool nat = false;
					CIpv4Hpai hpai = CommonEibnetConnector.CheckOpenParams((string)Parameters, ref nat, ref _testMode);

					DeviceInfo deviceInfo = new DeviceInfo("", hpai, IPAddress.Loopback);
					conGateway = new CTunnelingConnection(deviceInfo, nat);
					conGateway.TunnelingLayer = TunnelingKnxLayer.TunnelingLinkLayer; // standard
                
					try
					{  
						conGateway.Connect();
						conGateway.Disconnect();

						_log.LogInfo("EibnetTunnelingConnector::CheckCommunication: Communication OK");

						return EIBA.Interop.Falcon.CommunicationFlags.Normal;
					}
					catch(EibnetIpConnectException ex)
					{
						// Connect errors with a known code are raised as their HRESULT. Others
						// return FuncTypeDrv, and any other exception returns DriverOpen.
						uint hRes = EibnetTunnelingConnector.GetHResultForConnectionErrorCode(ex.ErrorCode);
						if(hRes != 0)
							EibnetTunnelingConnector.ThrowHResult(hRes);

						_log.LogError(ex);
						_log.LogError("EibnetTunnelingConnector::CheckCommunication: Driver open failed");
						return EIBA.Interop.Falcon.CommunicationFlags.FuncTypeDrv;

					}
					catch(System.Exception ex)
					{
						_log.LogError(ex);
						return EIBA.Interop.Falcon.CommunicationFlags.DriverOpen;
					}
				}
			}
		}

		/// <summary>
		/// KNXnet/IP specific method to close a connection when the association table runs full
		/// </summary>
		/// <param name="Parameters">the open parameters of the gateway</param>
		/// <param name="communicationId">the communication channel id to close</param>
		public void CloseBrokenConnection(object Parameters, int communicationId)
		{
			// Only the low byte of communicationId is used as the channel id. Example: 0x0123
			// gives 0x23. Connect errors with a known code are raised as HRESULTs, others are
			// logged and swallowed, and any other exception is rethrown.
			try
			{
				bool nat = false;
				CIpv4Hpai hpai = CommonEibnetConnector.CheckOpenParams((string)Parameters, ref nat, ref _testMode);

				DeviceInfo deviceInfo = new DeviceInfo("", hpai, IPAddress.Loopback);
				CTunnelingConnection conGateway = new CTunnelingConnection(deviceInfo, nat);

				conGateway.TunnelingLayer = TunnelingKnxLayer.TunnelingLinkLayer;

				// communication ID contains channel ID
				byte channelIdForDisconnect = (byte)communicationId;

				// matching the remote endpoint is NOT neccessary for closing
				conGateway.CloseBrokenConnection(channelIdForDisconnect, null);
			}
			catch(EibnetIpConnectException ex)
			{
				uint hRes = EibnetTunnelingConnector.GetHResultForConnectionErrorCode(ex.ErrorCode);
				if(hRes != 0)
					EibnetTunnelingConnector.ThrowHResult(hRes);

				_log.LogError(ex);
				_log.LogError("EibnetTunnelingConnector::CheckCommunication: Driver open failed");
				return;
			}
			catch(Exception ex)
			{
				_log.LogError(ex);
				throw;
			}
		}

		/// <summary>
		/// returns the communication channel id of the current gateway connection
		/// </summary>
		public int get_communicationId(object Parameters)
		{
			// only get the wanted communicationId according to KNX spec
			// * ext_channelid is based on TunnelingConnection.CommunicationChannelId
			int communicationId = 0;
			// The reference is read under the lock and the channel id outside it; the result is 0
			// when no connection exists.
			try
			{
				CTunnelingConnection conGateway = null;
				lock(this) // gateway may only be read out syncrhonized
				{
					conGateway = this._gatewayCon;
				}

				if(conGateway != null)
				{
					communicationId = conGateway.CommunicationChannelId;
				}
			}
			catch(EibnetIpConnectException ex)
			{
				uint hRes = EibnetTunnelingConnector.GetHResultForConnectionErrorCode(ex.ErrorCode);
				if(hRes != 0)
					EibnetTunnelingConnector.ThrowHResult(hRes);

				_log.LogError(ex);
				_log.LogError("EibnetTunnelingConnector::CheckCommunication: Driver open failed");
			}
			catch(System.Exception ex)
			{
				_log.LogError(ex);
				throw;
			}

			// return value not null anyhow
			return communicationId;
		}
		#endregion

		#region get error code
		// private HResult converter methods

		/// <summary>
		/// Maps HPAI connection error code on its related HResult value
		/// </summary>
		/// <param name="connectStatus">the error code</param>
		/// <returns>matching HResult if code is not ok</returns>
		private static uint GetHResultForConnectionErrorCode(byte connectStatus)
		{
			// other relevant error codes already seen in extra test cases
			switch(connectStatus)
			{
				case (byte)eConnectError.e_connection_limit_exceeded:
				{
					return FALCON_E_MAX_CONNECTIONS_REACHED;
				}
				case (byte)eConnectError.e_connection_option_not_supported:
				case (byte)eConnectError.e_connection_type_not_supported:
				{
					return FALCON_E_REQUESTEDLAYER_NOT_SUPPORTED_BY_EDI;
				}
			}

			// 0 means no specific mapping; callers then keep their default HRESULT.
			return 0; // connection status ok
		}
		#endregion

		/// <summary>
		/// Gets the connector object
		/// </summary>
		/// <param name="Parameters">optional parameters for connector</param>
		/// <returns>new connector object, if available, otherwise null</returns>
		public EIBA.Interop.Falcon.IEdiConnector GetConnector(object Parameters)
		{
			return null; // not available
		}

		public void ReleaseConnector()
		{
		}

		public string Description
		{
			get
			{
				return "KNXnet/IP";
			}
		}
	
		public EdiUsageType UsageType
		{
			get
			{
				return EdiUsageType.KnxTrunked;
			}
		}
	
		public string ConfigObjectClsid
		{
			// null or "" are the same here
			get
			{
				return "";
			}
		}

		public string ConfigPageClsid
		{
			// null or "" are the same here
			get
			{
				return "";
			}
		}

		public EdiType Type
		{
			get
			{
				return EdiType.eMainDriver;
			}
		}
	
		#region cp part (Connection point)

		/// <summary>
		/// Part of the .NET COM wrapper approach for COM connection points (CP)
		/// This is only implemented to fake the IConnectionPointContainer part of the connection event approach
		/// </summary>
		/// <param name="ppEnum">UNUSED</param>
		public void EnumConnectionPoints(out System.Runtime.InteropServices.ComTypes.IEnumConnectionPoints ppEnum)
		{
			ppEnum = null;
			throw new NotSupportedException("EibnetEdi does not support CPC->EnumCPs");
		}

		/// <summary>
		/// Part of the .NET COM wrapper approach for COM connection points (CP)
		/// This method returns the external interface of the NewMessage event
		/// (project internal event handler delegate built by COM wrapper)
		/// It is requested when trying to connect an external object with its callback
		/// interface to the Edi.
		/// Call backs are performed by the Advise-method
		/// </summary>
		/// <param name="riid">The event interface required (provided by vb project)</param>
		/// <param name="ppCP">The related CP</param>
		public void FindConnectionPoint(ref Guid riid, out System.Runtime.InteropServices.ComTypes.IConnectionPoint ppCP)
		{
			ppCP = null; //An [out] parameter must be cleared in the method
			// Only the message event interface is served, with this object acting as the
			// IConnectionPoint.
			if (riid == typeof(ICustomcEmiMessageEvent).GUID)
			{
				//c# specific: method GetObjectForIUnknown returns the class exposing
				//the given interface
				IntPtr pCP = Marshal.GetComInterfaceForObject(this, typeof(System.Runtime.InteropServices.ComTypes.IConnectionPoint));
				ppCP = (System.Runtime.InteropServices.ComTypes.IConnectionPoint) Marshal.GetObjectForIUnknown(pCP);
				// GetComInterfaceForObject added a reference to the pointer; this Release balances
				// it once the managed wrapper exists.
				Marshal.Release(pCP);
			}
			else
			{//other events not referenced thus exception
				throw new ArgumentException("unsupport IID for CP");
			}
		}

		/// <summary>
		/// This class is a helper class for the connection point handling. It implements the missing interface of
		/// ICustomcEmiMessageEvent so that it can be passed to the delegate objects of the event which in turn will
		/// suport the callbacks of the external (language specific) event interfaces.		
		/// </summary>
		/// <remarks>
		/// It is only used inside the Advise method, there is one instance for every client advising ourselves with the delegate OnReceiveHandler.
		/// </remarks>
		private class CustomMessageEventHelper: ICustomcEmiMessageEvent
		{
			//interface of the external object
			private ICustomcEmiMessageEvent iExternal = null;

			//a pointer to the strong reference of the external object
			private IntPtr ptrComObj = IntPtr.Zero;

			private StaticLog _log = new StaticLog();

			/// <summary>
			/// Construtor that makes a strong reference to the callback interface
			/// </summary>
			/// <param name="iExt">The the interface to the external sink that will receive the callbacks</param>
			public CustomMessageEventHelper(ICustomcEmiMessageEvent iExt)
			{
				// The GetComInterfaceForObject call below holds a COM reference to the sink until
				// Clear releases it. The pointer value also serves as the cookie.
				this.iExternal = iExt;
				//get a strong reference to the external object
				ptrComObj = Marshal.GetComInterfaceForObject(iExt, typeof(ICustomcEmiMessageEvent));
			}

			/// <summary>
			/// Delegate function used for callback on system event
			/// </summary>		
			public void NewMessage(FalconMessage2 newVal)
			{
				try
				{
					// iExternal is read under the lock; after Clear it is null and the call is
					// skipped. Exceptions from the sink are logged here, so later subscribers in
					// the delegate chain still run.
					ICustomcEmiMessageEvent iExt = null;
					lock(this)
					{
						iExt = iExternal;
					}

					if (iExt != null)
					{
						iExt.NewMessage(newVal) ;
					}
				}
				catch(System.Exception ex)
				{
					_log.LogError(ex);
				}
			}

			public void Clear()
			{
				lock(this)
				{
					//release intances and references and mark external interface for release

					Marshal.Release(this.ptrComObj);
					this.ptrComObj = IntPtr.Zero;

					// release external object!
					Marshal.ReleaseComObject(this.iExternal);
					this.iExternal = null;
				}
			}

			/// <summary>
			/// used to identify the current sink objects in Unadvise
			/// </summary>
			/// <returns>the unique id fpr this external system sink</returns>
			public int GetCookie()
			{
				// On 64-bit the pointer is cut to its low 32 bits. After Clear the cookie is 0.
				return unchecked((int)ptrComObj.ToInt64());	
			}
		};

		/// <summary>
		/// Creates an advise (sink) link between the external interface and the new event.
		/// A structure is created containing the interface information and managing the communication
		/// between the objects of opposite side.
		/// </summary>
		/// <param name="pUnkSink">The external callback interface "ICustomcEmiMessageEvent"</param>
		/// <param name="pdwCookie">The id created for the added sink</param>
		public void Advise(Object pUnkSink, out int pdwCookie)
		{
			// On any failure the cookie stays 0 and the error is only logged.
			pdwCookie = 0;
			try
			{
				CustomMessageEventHelper conH;
				// lock(this) is the same lock the Synchronized add and remove accessors of
				// NewMessage take, so all changes to _newMessageHandler are serialised.
				lock(this)
				{
					conH = new CustomMessageEventHelper((ICustomcEmiMessageEvent)pUnkSink);
					_newMessageHandler += new NewMessageDelegate(conH.NewMessage);
					pdwCookie = conH.GetCookie();

					int adviceCount = _newMessageHandler.GetInvocationList().GetLength(0);
					_log.LogInfo("EibnetTunnelingConnector::Advise() --> Cookie="+conH.GetCookie() + " AdvisedCount=" + adviceCount);
				}
			}
			catch(System.Exception ex)
			{
				_log.LogError(ex);
			}
		}

		/// <summary>
		/// UnadviseAll removes the sink for the specified event function of this hosting EdiObject
		/// </summary>
		public void UnadviseAll()
		{
			try
			{
				lock(this)
				{
					_log.LogInfo("EibnetTunnelingConnector::UnadviseAll()");
					// Every subscriber is cast to CustomMessageEventHelper, so this relies on all
					// handlers having been added through Advise.
					if(this._newMessageHandler != null)
					{
						Delegate[] pSink = _newMessageHandler.GetInvocationList();
						foreach(Delegate sink in pSink)
						{
							_log.LogInfo("EibnetTunnelingConnector::UnadviseAll() --> unadvise client (Cookie=" 
								+ ((CustomMessageEventHelper)sink.Target).GetCookie().ToString() + ")");

							((CustomMessageEventHelper)sink.Target).Clear();
							// The loop runs over a snapshot of the invocation list, so removing
							// handlers inside it does not disturb the iteration.
							_newMessageHandler -= (NewMessageDelegate)sink;
						}
					}
				}
			}
			catch(System.Exception ex)
			{
				_log.LogError(ex);
			}
		}

		/// <summary>
		/// Unadvise removes the sink for the specified event function of this hosting ParentObject
		/// </summary>
		/// <param name="dwCookie">The special id describing the sink that should be removed</param>
		public void Unadvise(int dwCookie)
		{
			try
			{
				lock(this)
				{
					if(this._newMessageHandler != null)
					{
						Delegate[] pSink = _newMessageHandler.GetInvocationList();
						foreach(Delegate sink in pSink)
						{
							CustomMessageEventHelper conH = (CustomMessageEventHelper)sink.Target;
							if (dwCookie == conH.GetCookie())
							{
								int adviceCount = _newMessageHandler.GetInvocationList().GetLength(0);

								// Removed before Clear. A sink thread that copied the delegate
								// earlier finds a null sink in the helper and skips the call.
								_newMessageHandler -= (NewMessageDelegate)sink;
								adviceCount--;

								_log.LogInfo("EibnetTunnelingConnector::Unadvise() Cookie=" 
									+ conH.GetCookie() + " AdvisedCount=" + adviceCount);

								conH.Clear(); // also will realese ptr object and reference at the external object
								break;
							}
						}
					}
				}
			}
			catch(System.Exception ex)
			{
				_log.LogError(ex);
			}
		}

		/// <summary>
		/// Returns the interface of the advised interface of this object (ParentObject)
		/// </summary>
		/// <param name="pIID">The position of the CP</param>
		/// <returns>interface that can advised by the external client</returns>
		public void GetConnectionInterface(out Guid pIID)
		{
			pIID = typeof(ICustomcEmiMessageEvent).GUID;
		}

		/// <summary>
		/// Part of the .NET COM wrapper approach for COM connection points (CP)
		/// This is only implemented to fake the IConnectionPointContainer part of the connection event approach
		/// </summary>
		/// <param name="ppEnum">UNUSED</param>
		public void EnumConnections(out System.Runtime.InteropServices.ComTypes.IEnumConnections ppEnum)
		{
			ppEnum = null;
			throw new NotSupportedException("EibnetEdi does not support CP->EnumConnections");
		}

		/// <summary>
		/// Part of the .NET COM wrapper approach for COM connection points (CP)
		/// This method is required to fire events in client- (advice-)
		/// direction. Therefore it will be requested by the client.
		/// </summary>
		/// <param name="ppCPC">The connection point container used to fire events.</param>
		public void GetConnectionPointContainer(out System.Runtime.InteropServices.ComTypes.IConnectionPointContainer ppCPC)
		{
			//c# specific: method GetObjectForIUnknown returns the class exposing
			//the given interface (= this ParentObject exposing IConnectionPointContainer)
			ppCPC = (System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)Marshal.GetObjectForIUnknown(Marshal.GetComInterfaceForObject(this, typeof(System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)));
		}	

		#endregion

		#region non interface (non C#) methods

		/// <summary>
		/// Use in C# as .NET replacement for Marshal.ThrowExceptionForHr
		/// Use with HResults retrieved from COMExceptions or HRESULT (uint) constants here
		/// </summary>
		/// <param name="hr">an HResult as error number (returns normally if hr is OK)</param>
		public static void ThrowHResult(uint hr)
		{
			// Marshal.ThrowExceptionForHR does nothing for codes with the high bit clear. Every
			// FALCON_E constant has it set, so these calls always throw. The cast turns 0xC0042A10
			// into a negative int.
			Marshal.ThrowExceptionForHR((int)hr);	 
		}


		#endregion

		#region IEdicEmiDiagnostic
		/// <summary>
		/// Default size of the diagnostic telegram queue.
		/// </summary>
		private const int nDefaultDiagQueueSize = 50; // hard coded value used at multiple points

		public delegate void NewMessageDelegate(FalconMessage2 msg);

		private ArrayList lstDiagTelegrams = ArrayList.Synchronized(new ArrayList(nDefaultDiagQueueSize));


		/// <summary> 
		/// Add a Falcon Message to the diagnostic queue.
		/// </summary>
		/// <param name="msg">a cEMI Telegram</param>
		/// <param name="bReceived">True if the telegram was received, false if send.</param>
		private void AddToDiagQueue(FalconMessage2 msg, bool bReceived)
		{
			// convert the telegram to diagnostic telegram
			EdiDiagnosticcEmiTelegram tgTeleg = new EdiDiagnosticcEmiTelegram();
			tgTeleg.ft = msg.rTime;
			// -1 is the VARIANT_BOOL value for true, 0 for false.
			tgTeleg.vbReceived = (short)(bReceived ? -1 : 0);
			tgTeleg.msg.wLength = msg.rMessage.wLength;
			// The buffer is cloned so later changes to the message do not alter the queued copy.
			tgTeleg.msg.cData = (byte[])msg.rMessage.cData.Clone();
                      
			// Capacity is the queue limit. Once Count reaches it, the oldest entry is dropped
			// before the new one is added, so Capacity stays at the configured size. The lock
			// covers the check and the add together, which the synchronized wrapper alone does
			// not.
			lock(lstDiagTelegrams) 
			{
				// if the queue is full, delete the oldest telegram
				if(lstDiagTelegrams.Count == lstDiagTelegrams.Capacity)
				{
					lstDiagTelegrams.RemoveAt(0);
				}
	
				// add the new telegram
				lstDiagTelegrams.Add(tgTeleg);
			}
		}		
		#endregion

		#region IEdicEmiDiagnostic Members

		/// <summary>
		/// Queue size that needs to be large enough to contain the telegrams sent between
		/// two calls to GetMessages.
		/// </summary>
		public int BufferSize
		{
			get 
			{
				return lstDiagTelegrams.Capacity;
			}
			set 
			{				
				// ArrayList.Capacity throws if size is smaller than current element count
				lstDiagTelegrams.Capacity = value;
			}
		}

		/// <summary>
		/// The parameters of the last open call
		/// </summary>
		public object OpenParameters
		{
			get
			{
				return _sOpenParameters;
			}
		}

		/// <summary>
		/// Retreive telegrams from the diagnostic telegram queue. Telegrams in the
		/// queue are removed after retreival. <br></br>
		/// NOTE: Should only to be called if state the connection is opened.
		/// </summary>
		/// <param name="lMaxMessages">max number of messages to read</param>
		/// <param name="plMessages">Out: actual number of messages retrieved. Number must be smaller or equal to lMaxMessages. If number of actual messages is less than lMaxMessages, the array psa should be cleared or adjusted by the caller according to the returned plMessages value</param>
		/// <param name="ppMsgs">out: pointer to a (c style) array of size plMessages with each entry containing a EdiDiagnosticcEmiTelegram struct. It is the callers responsibility to free the memory using CoTaskMemFree.</param>
		public void GetMessages(int lMaxMessages, out int plMessages, IntPtr ppMsgs)
		{
			// the returned array is never null, even if no messages are available,
			// as the caller would fail on a null reference

			plMessages = 0;
			try
			{
				lock(lstDiagTelegrams) 
				{
					// Returns the newest entries, oldest of them first, and leaves older ones
					// queued. Example: a queue A B C D E with lMaxMessages 2 returns D, E and
					// keeps A B C.
					int messages = lMaxMessages;
					// return only as many messages as there are in the queue
					if(messages > lstDiagTelegrams.Count)
						messages = lstDiagTelegrams.Count;

					// allocate array to hold messages					
					int iMemSize = Marshal.SizeOf(typeof(EdiDiagnosticcEmiTelegram));
					// Allocated even for zero messages. The block pointer is written to the
					// address ppMsgs, and the caller frees the block.
					IntPtr psatMsgs = Marshal.AllocCoTaskMem(iMemSize*messages);
					
					// write pointer at ppMsgs location
					Marshal.WriteIntPtr(ppMsgs, psatMsgs);

					// set plMessages
					plMessages = messages;

					// ensure telegrams are returned in the right order
					int lastIndex = lstDiagTelegrams.Count - 1;
					for (int i = messages - 1; i >= 0; i--)
					{					
						// fDeleteOld is false because the target memory is freshly allocated and
						// holds no earlier structure.
						Marshal.StructureToPtr((EdiDiagnosticcEmiTelegram)lstDiagTelegrams[lastIndex], new IntPtr(psatMsgs.ToInt64() + (i*iMemSize)), false);
						lastIndex--;
					}
					lstDiagTelegrams.RemoveRange(lstDiagTelegrams.Count - messages, messages);
				}
			}
			catch(System.Exception ex)
			{
				_log.LogError(ex);
			}
		}

		/// <summary>
		/// Clears the diagnostic telegram queue.
		/// </summary>
		public void ClearMessages()
		{
			lstDiagTelegrams.Clear();
		}
		#endregion

		public int UsageCount 
		{
			get 
			{
				// Counts driver-only opens as well.
				return _nDriverOpenedCount; 
			}
		}

		#region unused IEdic interface members

		public int ValidMessageReceiveTimeout {
			get {
				return 0;
			}
			set {
                
			}
		}

		public int ReadIrpTimeout {
			get {
				return 0;
			}
			set {
				
			}
		}

		public bool RestoreLocalBCU {
			get {
				return false;
			}
			set {

			}
		}
		public EIBA.Interop.Falcon.OperatingSystem OperatingSystem {
			get {
				return EIBA.Interop.Falcon.OperatingSystem.OS_WIN2000;
			}
		}

		public bool AlwaysNegativeConfirm {
			get {
				return false;
			}
			set {

			}
		}

		public int WriteIrpTimeout {
			get {
				return 0;
			}
			set {

			}
		}

        public bool SendDummyMessages
        {
            get
            {
				return false;
            }
            set
            {

            }
        }

		public string GatewayInfo {
			get {
				return null;
			}
		}

		public int TelegramTimeout {
			get {
				return 0;
			}
			set {

			}
		}

		public ProtectParam ProtectPcSetGetValue {
			get {
				return ProtectParam.BCUAccess_nolimit;
			}
			set {

			}
		}
 

		public void TestMethod() {
		}

		public LifeTimeCheck LifeTimeCheck {
			get {
				return LifeTimeCheck.NotActive;
			}
			set {

			}
		}

		public CloseParam ResetBcuDuringClose {
			get {
				return CloseParam.DontReset;
			}
			set {

			}
		}

		public ControlParam FlowControl {
			get {
				return ControlParam.Active;
			}
			set {

			}
		}

		public int BcuAnswerTimeout {
			get {
				return 0;
			}
			set {

			}
		}


		#endregion

		/// <summary>
		/// needed with delegate function, as the keyword 'base' refers to member
		/// function and member variables of the direct base class of a class and not 
		/// to the main classs object, like in java!!!
		/// -> base in a delegate is the delegate base, hence this extra function to log
		/// </summary>
		/// <param name="sInfoLog">the message to log as info</param>
		private void Log_OnInfoLog(string sInfoLog)
		{
			_log.LogInfo(sInfoLog);
		}
		/// <summary>
		/// needed with delegate function, as the keyword 'base' refers to member
		/// function and member variables of the direct base class of a class and not 
		/// to the main classs object, like in java!!!
		/// -> base in a delegate is the delegate base, hence this extra function to log
		/// </summary>
		/// <param name="sErrorLog">the message to log as error</param>
		private void Log_OnErrorLog(string sErrorLog)
		{
			_log.LogError(sErrorLog);
		}

		/// <summary>
		/// MaxAPDULengthSupported
		/// </summary>
		public short MaxAPDULengthSupported
		{
			get
			{
				// Opens its own device management connection on every call, using the parameters
				// of the last open.
				bool nat = false;
				CIpv4Hpai hpai = CommonEibnetConnector.CheckOpenParams(this._sOpenParameters, ref nat, ref _testMode);

				CDeviceManagementConnection conDevMgmt = new CDeviceManagementConnection(hpai, nat);
				// Returned unchanged when the read fails or the answer has an unexpected length.
				short maxAPDULen = 14; // default value in BCU
				try
				{
					conDevMgmt.Connect();

					try
					{
						byte[] response = conDevMgmt.ReadProperty(0, PidMaxApduLength, 1, 1);

						if(response.Length == 8 || response.Length == 9)
						{
							// An 8-byte answer carries the value in byte 7. A 9-byte answer
							// carries it big-endian in bytes 7 and 8. Example: 0x00 0xF8 gives
							// 248.
							maxAPDULen = response[7];

							// increment for long adpu size propertydefiniton in KNX spec 3.05
							if(response.Length == 9)
							{
								maxAPDULen*=256;
								maxAPDULen+=response[8];
							}
						}
						else
						{
							_log.LogError("unexpected response reading max APDU len, returning fix 40");
						}
					}
					finally
					{
						conDevMgmt.Disconnect();
					}
				}
				catch(System.Exception ex)
				{
					_log.LogError(ex);
				}
				return maxAPDULen;
			}
		}


		#region IEdicEmi Members

		DeviceWriteError EIBA.Interop.Falcon.IEdicEmi.Write(FalconMessage2 msgFalcon)
		{
			// The marshaled size of FalconMessage2 is what marks a message as this layout;
			// CreateFalconMessage2FromcEmiTelegram sets the same value.
			if(msgFalcon.cMessageLength != System.Convert.ToUInt16(Marshal.SizeOf(typeof(FalconMessage2))))
				throw new ArgumentException("FalconMessage not of type FalconMessage2 in cEmiEdi->Write()");

			// Serialises writes, so at most one request at a time waits for its confirmation
			// through _cemiTelSent and _evConfirm.
			lock(this._localWriteLock)
			{
				cEmiTelegram cemiSendTel = new cEmiTelegram();
				try
				{
					cemiSendTel.InitializeFromcEmiFrame(msgFalcon.rMessage.wLength, msgFalcon.rMessage.cData);

					// Property read and write requests never go to the tunnel. They are echoed to
					// the client and then either answered locally or dropped with a log line.
					if(cemiSendTel.Service == cEmiTelegram.cEmiService.M_PropWrite_req
						|| cemiSendTel.Service == cEmiTelegram.cEmiService.M_PropRead_req)
					{

						// In raw mode the client gets no echo of its own request.
						if(this._bRawMode == false)
							SendMessageToClient(msgFalcon, false);

						// ETS also looks for this properties
						if(cemiSendTel[cemiSendTel.ServiceInformationStart ]== 0x02 
							&& cemiSendTel[cemiSendTel.ServiceInformationStart + 1] == 0x00 
							&& cemiSendTel[cemiSendTel.ServiceInformationStart + 2] == 0x4E)
						{
							// add 2 bytes for M_PropRead_con
							cemiSendTel.Resize(cemiSendTel.Length + 2);
							// This request is answered locally. It grows by two bytes, becomes an
							// M_PropRead_con carrying the two fixed bytes below, and is delivered
							// to the client as a received telegram.
							cemiSendTel.Service = cEmiTelegram.cEmiService.M_PropRead_con;
							cemiSendTel[cemiSendTel.ServiceInformationStart + 3] = 0x09;
							cemiSendTel[cemiSendTel.ServiceInformationStart + 4] = 0x1a;

							FalconMessage2 falconMessageLocal = CreateFalconMessage2FromcEmiTelegram(cemiSendTel);
							SendMessageToClient(falconMessageLocal, true); // true because is a received message
						}


						// ETS will also look for the current device address
						if(cemiSendTel[cemiSendTel.ServiceInformationStart] == 0x02 
							&& cemiSendTel[cemiSendTel.ServiceInformationStart + 1] == 0x01 
							&& cemiSendTel[cemiSendTel.ServiceInformationStart + 2] == 0x17)
						{
							// This request concerns the tunnel's individual address. It is handled
							// over a separate device management connection that uses the host and
							// NAT setting of the last open.
							bool nat = false;
							CIpv4Hpai hpai = CommonEibnetConnector.CheckOpenParams(this._sOpenParameters, ref nat, ref _testMode);
							CDeviceManagementConnection conDevMgmt = new CDeviceManagementConnection(hpai, nat);

							bool bConnected = false;
							try
							{
								switch(cemiSendTel.Service)
								{
									case cEmiTelegram.cEmiService.M_PropWrite_req :
									{
										// The new address is read big-endian from the fourth and
										// fifth bytes of the service information. Example: 0x11
										// 0x05 gives 0x1105.
										ushort newIA = (ushort)(cemiSendTel[cemiSendTel.ServiceInformationStart + 3] << 8 
											| cemiSendTel[cemiSendTel.ServiceInformationStart + 4]);

										conDevMgmt.Connect();
										bConnected = true;

										ushort curIA = GetUnsignedShortFromByteArray(conDevMgmt.ReadPropertyValues(
											ObjectTypeKnxNetIpParameter, 
											PidKnxIndividualAddress, 
											1, 1));

										// 'heuristic' read count - this procedure is implementation specific as the device management protocol
										// does NOT specify a count parameter! (or it results in unnecessary stack hits...)
										ushort addIACount = 0; // default
										// Element 0 of the additional address property holds its
										// element count, so one element is read from start index 0
										// first.
										byte[] data = conDevMgmt.ReadPropertyValues(
											ObjectTypeKnxNetIpParameter, 
											PidAdditionalIndividualAddresses, 
											1, 0);

										if(data != null && data.Length > 0)
											addIACount = GetUnsignedShortFromByteArray(data);


										ushort[] addIAs = new ushort[0];
										if(addIACount > 0)
										{
											// The addresses themselves start at element 1.
											addIAs = GetUnsignedShortArrayFromByteArray(conDevMgmt.ReadPropertyValues(
												ObjectTypeKnxNetIpParameter, 
												PidAdditionalIndividualAddresses, 
												(int)addIACount, 
												1));
										}

										/* KNX spec 3.0.5:
										 *	If a BDI receives a PID_IA-property write request with the source address to be 
										 *		stored in its PID_CURRENT_IA-property, or to be stored in the array PID_ADDITIONAL_IAs, then the BDI 
										 *		shall assume all responsibility for the handling of the request itself.
										 */

										bool bIADefinedOnDevice = false;

										// consider normal main address
										if(curIA == newIA)
											bIADefinedOnDevice = true;
										else
										{
											// and also additional ones if not found yet
											foreach(ushort cmp in addIAs)
											{
												if(cmp == newIA)
												{
													bIADefinedOnDevice = true;
													break;
												}
											}
										}

										// An address the device already holds, as main or
										// additional address, is refused. The HRESULT reaches the
										// caller of Write as a COMException.
										if(bIADefinedOnDevice)
										{
											this._log.LogError("new IA " + newIA + " could not be set as it is already in use!");
											EibnetTunnelingConnector.ThrowHResult(FALCON_E_DEVICE_HAS_SAME_IA);
										}

										// The slot holding this connection's current address is
										// the one overwritten: the main address first, otherwise
										// the matching additional address.
										if(curIA == this._lLocalIndividualAddress)
										{
											conDevMgmt.WriteProperty(PidKnxIndividualAddress, 
												1, 
												1, 
												newIA);

											this._lLocalIndividualAddress = newIA;
										}
										else
										{
											bool bLocalIAFound = false;
											// scan for the additional IA
											for(int i=0; i < addIACount; i++)
											{
												if(addIAs[i] == this._lLocalIndividualAddress)
												{
													// Element indices of the property start at 1, hence
													// 1 + i for array position i.
													conDevMgmt.WriteProperty(PidAdditionalIndividualAddresses, 
														1, 
														1 + i, 
														newIA);

													this._lLocalIndividualAddress = newIA;
													bLocalIAFound = true;
													break;
												}
											}

											if(!bLocalIAFound)
											{
												this._log.LogError("new IA " 
													+ newIA 
													+ " could not be set as the currentIA " + this._lLocalIndividualAddress + "could not be found");

												EibnetTunnelingConnector.ThrowHResult(FALCON_E_DEVICE_CURRENT_IA_NOT_FOUND);
											}
										}

										break;
									}
									case cEmiTelegram.cEmiService.M_PropRead_req:
									{
										// read property response message
										cemiSendTel.Resize(cemiSendTel.Length + 2);
										// Answered locally from the cached address, high byte
										// first. Example: 0x1105 gives 0x11 then 0x05. No device
										// management connection is opened for a read.
										cemiSendTel.Service = cEmiTelegram.cEmiService.M_PropRead_con;
										cemiSendTel[cemiSendTel.ServiceInformationStart + 3] 
											= (byte)(this._lLocalIndividualAddress >> 8);
										cemiSendTel[cemiSendTel.ServiceInformationStart + 4] 
											= (byte)(this._lLocalIndividualAddress);

										FalconMessage2 falconMessageLocal = CreateFalconMessage2FromcEmiTelegram(cemiSendTel);
										SendMessageToClient(falconMessageLocal, true); // true because is a received message

										break;
									}
								}
							}
							catch(System.Exception ex)
							{
								_log.LogError(ex);
								throw;
							}
							finally
							{
								// comm socket allready allocs...
								if(bConnected && conDevMgmt != null)
									conDevMgmt.Disconnect();

								conDevMgmt = null; // no more needed
							}
						}
						else
						{
							_log.LogInfo("telegram ignored");
						}
					}
					else
					{
						if(cemiSendTel.Service == cEmiTelegram.cEmiService.L_Data_req || cemiSendTel.Service == cEmiTelegram.cEmiService.L_Raw_Data_req)
						{ 
							// The repeat flag is cleared on every outgoing data request before it
							// is sent.
							cEmiTelegram.CControlField1 ctrl1 = cemiSendTel.Ctrl1;
							ctrl1.RepeatFlag = false;
							cemiSendTel.Ctrl1 = ctrl1;

							// Rebuilt from the modified telegram so the echo to the client shows
							// the control field that is actually sent.
							msgFalcon = CreateFalconMessage2FromcEmiTelegram(cemiSendTel);
						}

						Knx.EibnetIp.Types.cEmiData cemidata = new Knx.EibnetIp.Types.cEmiData();
						cemidata.cEmiTel = cemiSendTel;

						// The event is reset and the request recorded before the gateway write,
						// because the confirmation can arrive on the receive thread before Write
						// returns.
						this._evConfirm.Reset();
						this._cemiTelSent = (cEmiTelegram)cemiSendTel.Clone();

						// The echo is posted before the gateway write, so it is queued ahead of
						// any confirmation for the same request.
						if(this._bRawMode == false)
							SendMessageToClient(msgFalcon, false);

						this._gatewayCon.Write(cemidata);

						// In raw mode there is no wait, and the confirmation reaches the client as
						// a received frame. Otherwise, if no match arrives within one second, a
						// negative confirmation is synthesised and EDIErrorNegConfirm is returned.
						if(this._bRawMode != true)
						{
							// else return confirm flag is contained in received cEMI telegram
							if(this._evConfirm.WaitOne(1000, true) == false)
							{
								_log.LogError("no confirm received!");
								SendNegativeConfirmToClient(cemiSendTel);
								return DeviceWriteError.EDIErrorNegConfirm;
							}
						}
					}

					return DeviceWriteError.EDISuccess;
				}
				catch(System.Runtime.InteropServices.COMException exComm)
				{ // Communication Error...
					// COM errors, including the HRESULTs thrown above for address conflicts, reach
					// the caller unchanged and without a negative confirmation.
					_log.LogError(exComm);
					throw;
				}
				catch(System.Exception exGeneral)
				{ // Communication Error...
					// Any other error falls through to a synthesised negative confirmation and
					// EDIErrorCommObjFailed.
					_log.LogError(exGeneral);
				
				}

				SendNegativeConfirmToClient(cemiSendTel);
			}
			return DeviceWriteError.EDIErrorCommObjFailed;
		}

		/// <summary>
		/// Changes this tunnel's individual address on the gateway through device management. This
		/// method owns networkManagement and releases its wrapper on every path that reaches the
		/// release calls, so the caller must not use it afterwards. It is only used when the new
		/// address has a different high byte than the main address.
		/// </summary>
		public void SetLocalAddress(
			int Address, 
			object networkManagement)
		{
			bool nat = false;
			CIpv4Hpai hpai = CommonEibnetConnector.CheckOpenParams(this._sOpenParameters, ref nat, ref _testMode);

			CDeviceManagementConnection conDevMgmt = new CDeviceManagementConnection(hpai, nat);
			ushort newIA = (ushort)Address;
			ushort curIA = (ushort)this._lLocalIndividualAddress;

			// Nothing to change; no device management connection is opened.
			if(curIA == newIA)
			{ // no need MS extension
				if(networkManagement != null)
					Marshal.ReleaseComObject(networkManagement);

				return;
			}

			conDevMgmt.Connect();
			try
			{
				// memoize response of PID_IA
				ushort[] addIAs = EibnetTunnelingConnector.ReadAdditionalIAs(conDevMgmt);

				// Counts how often the current address appears among the additional addresses and
				// keeps the first position. That position is the slot written below.
				uint curIAOccurrences = 0;
				int curAddIANr = -1;
				for(int i = 0; i < addIAs.Length; i++)
				{
					if(addIAs[i] == curIA)
					{
						curIAOccurrences++;
						if(curAddIANr < 0)
							curAddIANr = i;
					}
				}

				// test of IA wich should be written is already in use
				// 'return values'
				bool bIADefinedOnDevice = false;

				for(int i = 0; i < addIAs.Length; i++)
				{
					if(addIAs[i] == newIA)
					{
						bIADefinedOnDevice = true;
						break;
					}
				}

				if(bIADefinedOnDevice)
				{
					this._log.LogError("new IA " + newIA + " could not be set as it is already in use as additional address!");
					EibnetTunnelingConnector.ThrowHResult(FALCON_E_DEVICE_HAS_SAME_IA);
				}

				ushort mainIA = EibnetTunnelingConnector.GetUnsignedShortFromByteArray(conDevMgmt.ReadPropertyValues(
					ObjectTypeKnxNetIpParameter, 
					PidKnxIndividualAddress, 
					1, 
					1));


				// When the current address is the main address, newIA cannot equal it, because
				// equal addresses returned early.
				bool bCurIAIsMainIA = mainIA == curIA; // false if additional IA
				if(!bCurIAIsMainIA)
				{ // if not yet detected that the new IA is in use, check if installed main IA is equal
					if(mainIA == newIA)
					{
						this._log.LogError("new IA "
							+ newIA + " could not be set as it is already in use as main device address!");

						EibnetTunnelingConnector.ThrowHResult(FALCON_E_DEVICE_HAS_SAME_IA);
					}
				}

				// start to ping new address: use network mgmt interface of falcon (late binding)
				{
					// Compares high bytes. A new address whose high byte differs from the main
					// address's is first pinged on the bus. Example: 0x1105 against 0x1203
					// compares 0x11 with 0x12 and pings.
					if(EibnetTunnelingConnector.GetSubnetAddressFromIA(newIA) 
						!= EibnetTunnelingConnector.GetSubnetAddressFromIA(mainIA))
					{
						// HitKit.NetworkMgmtCom needed to perform ping request and receive its confs
						// HitKit only runs with COM+ networkmanagement object! WORKS ONLY WITH RUNNING FALCON!!!
						EIBA.Interop.Falcon.INetworkManagementCustom nwm = (EIBA.Interop.Falcon.INetworkManagementCustom)networkManagement;
						EIBA.Interop.Falcon.INetworkManagementInternal nwmi = 
							(EIBA.Interop.Falcon.INetworkManagementInternal)networkManagement;

						// test if network address is in use
						try
						{    
							// workaround for the vararray problem:
							EIBA.Interop.Falcon.NetworkParameterData param 
								= new NetworkParameterData();
							// One data byte of zero is passed in a 255-byte buffer.
							param.nDataLen = 1;
							param.rgData = new byte[255];
							param.rgData[0] = 0; // all medias

							IntPtr pParam = IntPtr.Zero;
							int l = 0;
							nwm.ReadNetworkParameter(
								0, 3000, 
								eEmiMessageCode.e_tl_read_req, 
								(int)eglobal.par_MEDIUM_ALL, 
								param, 
								out l, 
								out pParam);

							// convert pointer to object
							EIBA.Interop.Falcon.NetworkParameterData[] returnParam 
								= new EIBA.Interop.Falcon.NetworkParameterData[l];
							// The call returns l structures laid out back to back from pParam.
							// Each is copied out before the block is freed with FreeCoTaskMem.
							int offset = 0;
							for(int i = 0; i < l; i++)
							{
								IntPtr pData = new IntPtr(pParam.ToInt64() + offset);
								returnParam[i] 
									= (EIBA.Interop.Falcon.NetworkParameterData)Marshal.PtrToStructure(pData, 
									typeof(EIBA.Interop.Falcon.NetworkParameterData));

								offset+=Marshal.SizeOf(typeof(EIBA.Interop.Falcon.NetworkParameterData));
							}

							if(pParam.ToInt64() != 0)
								Marshal.FreeCoTaskMem(pParam);

							// A device answering the ping means the address is taken on the bus,
							// which is raised as FALCON_E_ADDRESSUSED.
							bool bPing = nwmi.PingIndividualAddress((uint)Address);
							if(bPing)
							{
								this._log.LogError("new IA " + newIA + " is already in use by a device on the bus");
								EibnetTunnelingConnector.ThrowHResult(FALCON_E_ADDRESSUSED);
							}
						}
						finally
						{
							nwmi = null;
							nwm = null;
						}
					}
				}

				// The first additional slot holding the current address is overwritten; element
				// indices start at 1.
				if(curIAOccurrences >= 1)
				{ //look if the current IA is stored as addIAs and replace it with the new one
					conDevMgmt.WriteProperty(PidAdditionalIndividualAddresses, 
						1, 
						1 + curAddIANr, 
						newIA);

					this._lLocalIndividualAddress = newIA;
				}
				else
				{
					// CurrentIA were not found in PID_IA
					// perform checks for both: addIAs or main device address
					bool bAddrIsInUse = false;
					// Reached only when the current address is not among the additional addresses.
					if(mainIA == newIA)
						bAddrIsInUse = true;
					else
					{
						// and also additional ones if not found yet
						foreach(ushort cmp in addIAs)
						{
							if(cmp == newIA)
							{
								bAddrIsInUse = true;
								break;
							}
						}
					}

					if(bAddrIsInUse)
					{
						this._log.LogError("new IA " + newIA + " could not be set as it is already in use!");
						EibnetTunnelingConnector.ThrowHResult(FALCON_E_DEVICE_HAS_SAME_IA);
					}

					if(mainIA == this._lLocalIndividualAddress)
					{ // set main address
						conDevMgmt.WriteProperty(PidKnxIndividualAddress, 
							1, 
							1, 
							newIA);

						this._lLocalIndividualAddress = newIA;
					}
					else
					{
						bool bLocalIAFound = false;
						// scan for the additional IA
						for(int i=0; i < addIAs.Length; i++)
						{
							if(addIAs[i] == this._lLocalIndividualAddress)
							{
								conDevMgmt.WriteProperty(PidAdditionalIndividualAddresses, 
									1, 
									1 + i, 
									newIA);

								this._lLocalIndividualAddress = newIA;
								bLocalIAFound = true;
								break;
							}
						}

						if(!bLocalIAFound)
						{
							this._log.LogError("new IA " 
								+ newIA + " could not be set as the currentIA " + this._lLocalIndividualAddress + "could not be found");

							EibnetTunnelingConnector.ThrowHResult(FALCON_E_DEVICE_CURRENT_IA_NOT_FOUND);
						}
					}
				}
			}
			finally
			{
				// Disconnects and releases networkManagement even when a check above throws.
				conDevMgmt.Disconnect();
				if(networkManagement != null)
					Marshal.ReleaseComObject(networkManagement);
			}
		}

		/// <summary>
		/// convert IA word to area and line values
		/// </summary>
		/// <param name="address">full 16 bit IA</param>
		/// <returns>
		/// an address-mask gets following subnet value (address &amp; 0xff00)
		/// </returns>
		private static byte GetSubnetAddressFromIA(ushort address)
		{
			// Returns the high byte of the address. Example: 0x1105 gives 0x11.
			return (byte)(address >> 8) ;
		}

		/// <summary>
		/// retrieves the addIAs with their own API call
		/// </summary>
		/// <param name="conDevMgmt">an active device management connection</param>
		/// <returns>list of available additional IAs</returns>
		private static ushort[] ReadAdditionalIAs(CDeviceManagementConnection conDevMgmt)
		{
			// 'heuristic' read count - this procedure is implementation specific as the device management protocol
			// does NOT specify a count parameter! (or it results in unnecessary stack hits...)
			ushort addIACount = 0; // default
			// Element 0 holds the count as two big-endian bytes. A count of 0 or an empty answer
			// yields an empty array, and any other answer length throws InvalidDataException.
			byte[] data = conDevMgmt.ReadPropertyValues(
				ObjectTypeKnxNetIpParameter, 
				PidAdditionalIndividualAddresses, 
				1, 
				0);

			if(data != null && data.Length > 0)
				addIACount = EibnetTunnelingConnector.GetUnsignedShortFromByteArray(data);

			ushort[] addIAs = new ushort[0];
			if(addIACount > 0)
			{				
				// Reads count elements starting at element 1.
				addIAs = EibnetTunnelingConnector.GetUnsignedShortArrayFromByteArray(conDevMgmt.ReadPropertyValues(
					ObjectTypeKnxNetIpParameter, 
					PidAdditionalIndividualAddresses, 
					(int)addIACount, 
					1));
			}
			return addIAs;
		}
		#endregion

		#region IEdicEmi Private Helpers

		#region byte array conversions
		/// <summary>
		/// Uniform conversion method for adding ero-extended unsigned short
		/// </summary>
		/// <param name="byteArray">always length 2 for this method to function correct</param>
		/// <returns>correct unsigned short</returns>
		internal static ushort GetUnsignedShortFromByteArray(byte[] byteArray)
		{
			if(byteArray.Length != 2)
				throw new System.IO.InvalidDataException("IA byte array has unexpected length:" + byteArray.Length);

			// Big-endian: { 0x11, 0x05 } gives 0x1105. Any length other than 2 throws.
			return (ushort)(byteArray[1] + (byteArray[0] << 8));
		}

		/// <summary>
		/// Uniform conversion method for splitting an unsigned short into two bytes
		/// </summary>
		/// <param name="data">the value to convert</param>
		/// <returns>byte array of length 2, high byte first</returns>
		internal static byte[] GetByteArrayFromUnsignedShort(ushort data)
		{
			byte[] ret = new byte[2];

			// High byte first, matching GetUnsignedShortFromByteArray. Example: 0x1105 gives {
			// 0x11, 0x05 }.
			ret[0]=(byte)((data >> 8) & 0xff);
			ret[1]=(byte)((data     ) & 0xff);

			return ret;
		}


		/// <summary>
		/// Uniform conversion method for adding ero-extended unsigned short
		/// </summary>
		/// <param name="byteArray">a byte array containing integer values</param>
		/// <returns>the converted array</returns>
		internal static ushort[] GetUnsignedShortArrayFromByteArray(byte[] byteArray)
		{
			// Reads big-endian pairs; an odd trailing byte is ignored. Example: { 0x11, 0x05, 0x12
			// } gives { 0x1105 }.
			ushort[] usArray = new ushort[byteArray.Length / 2];

			for(int i = 0; i < usArray.Length;i++)
			{
				usArray[i] = (ushort)(byteArray[i*2+1] + (byteArray[i*2] << 8));
			}

			return usArray;
		}

		
		/// <summary>
		/// Sends a negative confirm frame to the client, based on the receveid or sent request
		/// </summary>
		/// <param name="telegram">the sent (request) telegram that needs a negative confirmation</param>
		private void SendNegativeConfirmToClient(cEmiTelegram telegram)
		{
			cEmiTelegram negCon = (cEmiTelegram)telegram.Clone();

			// Always sent as L_Data_con, also for a raw data request.
			negCon.Service = cEmiTelegram.cEmiService.L_Data_con;
			// A set confirm flag marks the confirmation as negative.
			cEmiTelegram.CControlField1 ctrl = negCon.Ctrl1;
			ctrl.ConfirmFlag = true; // KNX spec: This field is valid in a L_Data.con message only. 
			negCon.Ctrl1 = ctrl;

			// CAUTION: the KNXnet/IP gateway never sends a negative confirm - 
			// we cannot do anything about this behaviour

			// prepare the message for sending to the main driver
			FalconMessage2 negFalconCon = CreateFalconMessage2FromcEmiTelegram(negCon);
			// send it immediately to the client
			SendMessageToClient(negFalconCon, true);
		}


		#endregion

		#endregion
	}
}
