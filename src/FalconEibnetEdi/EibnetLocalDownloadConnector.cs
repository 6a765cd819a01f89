using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using EIBA.Interop.Falcon;
using System.Collections;
using System.Xml.Serialization;
using Eiba.Interop.EibaLog;
using Knx.EibnetIp;
using Knx.EibnetIp.CoreImpl;
using Knx.EibnetIp.DeviceManagementImpl;
using Knx.EibnetIp.Types;
using Knx.Auxiliary;
using Knx.cEMI;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Net;

namespace FalconEibnetEdi
{
	/// <summary>
	/// EIBnet/IP local transport layer connector.
	/// </summary>
	[ComSourceInterfaces(typeof(EIBA.Interop.Falcon.ICustomcEmiMessageEvent))]
	 [ClassInterface(ClassInterfaceType.None)]
	[Guid("b8db22a3-e0af-4559-a6f9-af39006cc908")]
	[ProgId("FalconEibnetEdi.EibnetEdi")]
	public class EibnetLocalDownloadConnector : EIBA.Interop.Falcon.IEdi, EIBA.Interop.Falcon.IEdiCustom3, EIBA.Interop.Falcon.IEdiCustom2, EIBA.Interop.Falcon.IEdiCustom, EIBA.Interop.Falcon.IEdiInfo, System.Runtime.InteropServices.ComTypes.IConnectionPointContainer, System.Runtime.InteropServices.ComTypes.IConnectionPoint, EIBA.Interop.Falcon.IEdicEmiDiagnostic, EIBA.Interop.Falcon.IEdiConnector, EIBA.Interop.Falcon.IEdiConfig, EIBA.Interop.Falcon.IEdicEmi
	{
		private const int MaxcEmiTelegramLength = 512;

		/// <summary>
		/// Cannot open the EDI in two different modes (e.g. driver mode first and then protocol mode).
		/// </summary>
		public const UInt32 FALCON_E_OPEN_IN_DIFFERENT_LAYER = 0xC0042A41;
		/// <summary>
		/// No connection to device
		/// </summary>
		public const UInt32 FALCON_E_NOCONNECTION = 0xC0042A10;
		/// <summary>
		/// Host not found - no KNXnet/IP gateway
		/// </summary>
		public const UInt32 FALCON_E_HOST_NOT_FOUND = 0xC0042A4C;
		/// <summary>
		/// KNXnet/IP does not support BusMonMode! Use EDI for TP1 or PL110 for BusMonMode!
		/// </summary>
		public const UInt32 FALCON_E_BUSMONMODE_NOT_SUPPORTED_BY_EDI = 0xC0042A4B;
		/// <summary>
		/// Open parameters are invalid or not specified
		/// </summary>
		public const UInt32 FALCON_E_INVALIDOPENPARAMS = 0xC0042A28;
		/// <summary>
		/// Gateway can't handle any new connection, maximum is reached.
		/// </summary>
		public const UInt32 FALCON_E_MAX_CONNECTIONS_REACHED = 0xC0042A4F;
		/// <summary>
		/// Requested layer not supported by EDI
		/// </summary>
		public const UInt32 FALCON_E_REQUESTEDLAYER_NOT_SUPPORTED_BY_EDI = 0xC0042A50;
		/// <summary>
		/// Error while connecting.
		/// </summary>
		public const UInt32 FALCON_E_CONNECT = 0xC0042A3E;
		/// <summary>
		/// EibnetLocalTl could not change IA as the device has already the new IA.
		/// </summary>
		public const UInt32 FALCON_E_DEVICE_HAS_SAME_IA = 0xC0042A52;
		/// <summary>
		/// EibnetLocalTl could not change IA as the device has not the expected current IA.
		/// </summary>
		public const UInt32 FALCON_E_DEVICE_CURRENT_IA_NOT_FOUND = 0xC0042A53;
		/// <summary>
		/// EibnetLocalTl could not set IA as the IA is already in use in the gateway.
		/// </summary>
		public const UInt32 FALCON_E_ADDRESSUSED = 0xC0042A06;

		private const int nDefaultDiagQueueSize = 50;

		private const ushort DeviceObjectType = 0;
		private const ushort IpParameterObjectType = 11;
		private const byte PidIndividualAddress = 52;
		private const byte PidAdditionalIndividualAddresses = 53;
		private const byte PidMaxApduLength = 56;
		private const byte PidSerialNumber = 83;

		/// <summary>
		/// NAT mode of the connection that is currently open. Later opens must match it.
		/// </summary>
		private bool _bNatMode;
		/// <summary>
		/// thread write lock for set IA
		/// </summary>
		protected readonly object _localWriteLock = new object ();

		/// <summary>
		/// Connection parameter; valid objects only in OPEN mode
		///  If _conDevMgmt != NULL then it must be ensured that _nDriverOpenendCount > 0
		/// </summary>

		private CDeviceManagementConnection _conDevMgmt;

		/// <summary>
		///  Gibt analog zu den COM-Library Referenzcounts dieser 
		///  Instanz an, wieviele offene Connections existieren. Wird diese 
		///  Variable auf 0 gesetzt, muss eine vollständige Verbindungstrennung 
		///  mit _conDevMgmt.Disconnect() erfolgen.
		///  nOpenedCount MUST ensure that _nDriverOpenendCount > 0, e.g., _nDriverOpenendCount is decremented first
		/// </summary>
		private int _nOpenedCount;
		/// <summary>
		/// Gibt analog zu den COM-Library Referenzcounts dieser 
		/// Instanz an, wieviele Driver-Opens existieren. 
		/// </summary>
		private int _nDriverOpenedCount;
		private String _sOpenParameters;
		/// <summary>
		/// 0 until the first connect. After that it follows IA writes made through Write.
		/// </summary>
		private int _lLocalIndividualAddress;
		private NewMessageDelegate _newMessageHandlers;
		private Thread threadClientSink;
		private Thread _threadReconnect;
		private AutoResetEvent _evConfirm = new AutoResetEvent(false);
		private CEibnetIpConnection _sourceReconnect;
		private StaticLog _log = new StaticLog();
		private AutoResetEvent evClientSink = new AutoResetEvent(false);
		private AutoResetEvent evClientSinkThreadEndEvent = new AutoResetEvent(false);
		private ArrayList lstTelegramsToEvent = ArrayList.Synchronized(new ArrayList());
		private ManualResetEvent threadEndEvent = new ManualResetEvent(false);
		private AutoResetEvent _evReconnectThreadStartEvent = new AutoResetEvent(false);
		/// <summary>
		/// Starts as true, so an early SendLifeTimeInfo(true, false) sends nothing. Only a change
		/// to false or a forced send produces a message.
		/// </summary>
		private bool _lastConnectionState = true;
		private cEmiTelegram _cemiTelSent;
		/// <summary>
		/// Static fields are shared by every instance in the process.
		/// </summary>
		private static String _lastDisconnectFailedOpenParams;
		private static CIpv4Hpai _lastDisconnectFailedLocalEndpoint;
		private static byte _lastDisconnectFailedConnectionId;

		/// <summary>
		/// The initial capacity of 50 is also the overflow bound used by AddToDiagQueue.
		/// </summary>
		private ArrayList lstDiagTelegrams = ArrayList.Synchronized(new ArrayList(nDefaultDiagQueueSize));

		private SynchronizedTelegramLogWriter _telegramWriter;

		/// <summary>
		/// Constructor of EIBnet:localTl tunneling connector
		/// </summary>
		public EibnetLocalDownloadConnector()
		{
		}

		// Do all cleanup (this is important when DLL is loaded multiple times with ReadWrite access (easy Method to create two instances in one process))
		/// <summary>
		/// Destructor of EIBnet:localTl tunneling connector
		/// </summary>
		~EibnetLocalDownloadConnector()
		{
			// The end events let the worker threads exit. The handlers are detached so the
			// connection no longer calls back into this instance.
			evClientSinkThreadEndEvent.Set();
			threadEndEvent.Set();
			_evReconnectThreadStartEvent.Reset();
			if (_conDevMgmt != null)
			{
				_conDevMgmt.OnDisconnect -= new CEibnetIpConnection.DisconnectHandler(OnGwDisconnect);
				_conDevMgmt.OnReceiveData -= new CEibnetIpConnection.ReceiveDataHandler(OnGwReceiveData);
				_conDevMgmt.Log.OnInfoLog -= new KnxLogHelper.InfoLogHandler(Log_OnInfoLog);
				_conDevMgmt.Log.OnErrorLog -= new KnxLogHelper.ErrorLogHandler(Log_OnErrorLog);
				_conDevMgmt.OnHeartbeat -= new CEibnetIpConnection.HeartbeatHandler(OnGwHeartbeat);
				_conDevMgmt = null;
			}
		}

		/// <summary>
		/// Event delegate for the connection point container, to advise the event sink on new messages.
		/// </summary>
		/// <param name="msg">The arrived message</param>
		public delegate void NewMessageDelegate(FalconMessage2 msg);

		/// <summary>
		/// Raised for every message passed to the client.
		/// </summary>
		public event NewMessageDelegate NewMessage
		{
			// Synchronized on an instance accessor locks this, the same monitor that Advise and
			// Unadvise use.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				_newMessageHandlers += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				_newMessageHandlers -= value;
			}
		}

		/// <summary>
		/// The client event sink thread will empty a message queue and either write the telegram into
		/// an info  log file or call the EventSink->NewMessage()   
		/// </summary>
		private void ClientEventSinkThread()
		{
			StaticLog log = new StaticLog();
			try
			{
				WaitHandle[] waitObjects = new WaitHandle[] { evClientSink, evClientSinkThreadEndEvent };
				// WaitAny returns 1 only for the end event. evClientSink is auto-reset, and each
				// wake drains the whole queue, so several Set calls between wakes lose nothing.
				while (WaitHandle.WaitAny(waitObjects) != 1)
				{
					while (lstTelegramsToEvent.Count > 0)
					{
						FalconMessage2 msg = (FalconMessage2) lstTelegramsToEvent[0];
						lstTelegramsToEvent.RemoveAt(0);

						// The delegate is copied so that an Unadvise on another thread cannot null
						// it between the check and the call.
						NewMessageDelegate copy = _newMessageHandlers; 
						if (copy != null) 
						{
						    EibService svc = (EibService)msg.rMessage.cData[0];
						    log.LogInfo(" NewMessage: " + msg.eService.ToString() + "; Svc = " + svc.ToString());
							copy(msg);
						}
					}
				}
			}
			catch (System.Threading.ThreadAbortException)
			{
				log.LogError("ClientEventSinkThread aborted");
				// ResetAbort lets the thread end normally after CloseConnection aborts it on a
				// join timeout.
				System.Threading.Thread.ResetAbort();
			}
			catch (Exception e)
			{
				log.LogError(e);
			}
		}

		private FalconMessage2 CreateFalconMessage2FromcEmiTelegram(cEmiTelegram Telegram)
		{
			FalconMessage2 rval = new FalconMessage2();
			// Write checks cMessageLength against this marshaled size to recognise a
			// FalconMessage2.
			rval.cMessageLength = Convert.ToUInt16(Marshal.SizeOf(typeof(FalconMessage2)));
			rval.eService = FalconService.Msg;
			rval.rMessage.wLength = Convert.ToUInt16(Telegram.Length);
			// The buffer is fixed at 512 bytes. A longer telegram throws IndexOutOfRangeException
			// in the copy loop below.
			rval.rMessage.cData = new byte[MaxcEmiTelegramLength];
			for (int i = 0; i < Telegram.Length; i++)
				rval.rMessage.cData[i] = Telegram.Data[i];
			return rval;
		}

		private void OnGwReceiveData(CEibnetIpConnection Source, cEmiTelegram Telegram)
		{
			try
			{
				FalconMessage2 msgFalcon = CreateFalconMessage2FromcEmiTelegram(Telegram);
				// The confirmation check runs on the unmodified telegram, before the bus monitor
				// rewrite below. Exceptions are caught so that the connection's receive callback
				// never sees one.
				CheckIfConfirm(Telegram);
				CheckThatBusmonIndHasTwoControlBytes(ref msgFalcon);
				SendMessageToClient(msgFalcon, true);
			}
			catch (Exception e)
			{
				_log.LogError(e);
			}
		}

		/// <summary>
		/// For an extended-frame bus monitor indication this inserts one byte right after the first
		/// control field and splits the byte found 5 positions after it into two nibbles. With
		/// AddIL = 0 and a wLength of at least 8, csOffset is 2, so cData[7] = 0xE5 becomes
		/// cData[3] = 0xE0 and cData[8] = 0x05. The bytes from index 3 onward move up by one. The
		/// buffer is MaxcEmiTelegramLength bytes, so the grown telegram must still fit.
		/// </summary>
		private void CheckThatBusmonIndHasTwoControlBytes(ref FalconMessage2 msg)
		{
			cEmiTelegram cemi = new cEmiTelegram(msg.rMessage.cData);
			if (cemi.Service == cEmiTelegram.cEmiService.LBusmonInd && cemi.Ctrl1.FrameType == cEmiTelegram.CControlField1.eFrameType.Extended
				&& msg.rMessage.wLength - 2 - cemi.AddIL > 5)
			{
				// two control bytes!
				int csOffset = 2 + cemi.AddIL;
				// wLength grows first, so the shift loop starts at the new end of the telegram.
				msg.rMessage.wLength++;

				// shift telegram backwards one position
				byte ctrl2 = msg.rMessage.cData[csOffset + 5];

				for (int i = msg.rMessage.wLength; i > csOffset + 1; i--)
				{
					msg.rMessage.cData[i] = msg.rMessage.cData[i - 1];
				}
				msg.rMessage.cData[csOffset + 1] = (byte)(ctrl2 & 0xF0);
				msg.rMessage.cData[csOffset + 6] = (byte)(ctrl2 & 0x0F);
			}
		}

		private void CheckIfConfirm(cEmiTelegram cemiTel)
		{
			// The field is copied because Write sets it and this receive path clears it from a
			// different thread.
			cEmiTelegram sentTelegram = _cemiTelSent;
			if (sentTelegram == null)
				return;
			cEmiTelegram.cEmiService receivedService = cemiTel.Service;
			cEmiTelegram.cEmiService sentService = sentTelegram.Service;
			// Only a TDataConnectedCon that answers a pending TDataConnectedReq clears the pending
			// telegram and signals _evConfirm.
			if (receivedService == cEmiTelegram.cEmiService.TDataConnectedCon && sentService == cEmiTelegram.cEmiService.TDataConnectedReq)
			{
				_cemiTelSent = null;
				_evConfirm.Set();
			}
		}

		private void OnGwDisconnect(CEibnetIpConnection Source, CEibnetIpConnection.ConnectionState ConnState)
		{
			_log.LogInfo("OnGwDisconnect: source = " + Source.ToString() + ", state = " + ConnState.ToString());//ENABLE_TRACE
			// Reconnect handling applies only while some driver open exists. With none left, the
			// reconnect thread is told to end.
			if (_nDriverOpenedCount > 0)
			{
				_sourceReconnect = Source;
				// The connection already reports Connected again, so the client is told it is
				// valid and no reconnect pass is scheduled.
				if (Source.State == CEibnetIpConnection.ConnectionState.Connected)
				{
					_log.LogInfo("OnGwDisconnect: Informing client of valid connection (calling SendLifeTimeInfo(true))");//ENABLE_TRACE
					SendLifeTimeInfo(true, false);
					_evReconnectThreadStartEvent.Reset();
					threadEndEvent.Set();
					return;
				}
				// Any state other than disconnecting or broken is treated as a deliberate
				// disconnect, so the reconnect thread is ended rather than started.
				if (ConnState != CEibnetIpConnection.ConnectionState.ConDisconnecting && ConnState != CEibnetIpConnection.ConnectionState.ConBroken)
				{
					_evReconnectThreadStartEvent.Reset();
					threadEndEvent.Set();
					return;
				}
				_log.LogInfo("OnGwDisconnect: Start reconnect");//ENABLE_TRACE
				if (_threadReconnect == null)
				{
					_log.LogInfo("OnGwDisconnect creating Reconnect thread");//ENABLE_TRACE
					_threadReconnect = new Thread(new ThreadStart(GwReconnect));
					_evReconnectThreadStartEvent.Reset();
					// threadEndEvent is manual-reset and is checked first by the reconnect thread.
					// It must be reset before Start, or the new thread would exit at once.
					threadEndEvent.Reset();
					_threadReconnect.Start();
				}
				else if (_threadReconnect.ThreadState == ThreadState.Stopped || _threadReconnect.ThreadState == ThreadState.Unstarted)
				{
					try
					{
						threadEndEvent.Reset();
						_threadReconnect = new Thread(new ThreadStart(GwReconnect));
						_threadReconnect.Start();
					}
					catch (Exception e)
					{
						_log.LogError(e);
					}
				}
				// A running reconnect thread is not restarted. It only gets one more pass through
				// the auto-reset start event.
				_evReconnectThreadStartEvent.Set();
				SendLifeTimeInfo(false, false);
			}
			else
			{
				_log.LogInfo("OnGwDisconnect: Last call OnGwDisconnect (no more open connections exist)");//ENABLE_TRACE
				_evReconnectThreadStartEvent.Reset();
				threadEndEvent.Set();
			}
		}

		private void GwReconnect()
		{
			// Counts "invalid" notifications so that the client gets one per outage, not one per
			// retry.
			int nSentDisconnected = 0;
			try
			{
				WaitHandle[] waitObjects = new WaitHandle[] { threadEndEvent, _evReconnectThreadStartEvent };
				// When both events are signalled, WaitAny returns the lower index, so an end
				// request wins over a pending reconnect pass.
				while (WaitHandle.WaitAny(waitObjects) != 0)
				{
					if (_sourceReconnect != null)
					{
						_log.LogInfo("GwReconnect: source = " + _sourceReconnect.ToString() + ", state = " + _sourceReconnect.State.ToString());//ENABLE_TRACE
						if (_sourceReconnect.State == CEibnetIpConnection.ConnectionState.ConDisconnecting || _sourceReconnect.State == CEibnetIpConnection.ConnectionState.ConBroken)
						{
							try
							{
								if (nSentDisconnected == 0)
								{
									SendLifeTimeInfo(false, false);
									nSentDisconnected++;
								}
								if (_nDriverOpenedCount > 0)
								{
									_log.LogInfo("Connection broke down because heartbeat failed or sequence counter out of sync, trying to reconnect...");
									// A reconnect is attempted only when the stale channel could
									// be closed first.
									if (_sourceReconnect.CloseBrokenConnection(_sourceReconnect.SavedCommunicationChannelId, _sourceReconnect.SavedLocalConfigEP))
										_sourceReconnect.Connect();
								}
								else
								{
									_log.LogInfo("Connection broke down because heartbeat failed or sequence counter out of sync, do not try to reconnect, because no open connection exists");
								}
							}
							catch (EibnetIpConnectException cex)
							{
								_log.LogError("Reconnect failed! (errcode=" + cex. ErrorCode.ToString() + ")");
							}
							catch (Exception e)
							{
								_log.LogError("Reconnect failed! (unexpected error type: " + e.ToString() + ")");
							}
							if (_sourceReconnect.State == CEibnetIpConnection.ConnectionState.Connected)
							{
								_log.LogInfo("Reconnect succeeded! Informing client of valid connection (calling SendLifeTimeInfo(true))");
								SendLifeTimeInfo(true, false);
								nSentDisconnected = 0;
							}
						}
						if (_sourceReconnect.State == CEibnetIpConnection.ConnectionState.Connected)
						{
							_log.LogInfo("Informing client of valid connection (calling SendLifeTimeInfo(true))");
							SendLifeTimeInfo(true, false);
							nSentDisconnected = 0;
						}
						else if (_sourceReconnect.State != CEibnetIpConnection.ConnectionState.ConDisconnecting && _sourceReconnect.State != CEibnetIpConnection.ConnectionState.ConBroken)
						{
							nSentDisconnected = 0;
						}
						else
						{
							if (nSentDisconnected == 0)
							{
								_log.LogInfo("Informing client of broken connection (calling SendLifeTimeInfo(false))");
								SendLifeTimeInfo(false, false);
								nSentDisconnected++;
							}
							// This waits 3 s between attempts, or less if the end event is set.
							// Setting the start event again schedules the next pass, and the next
							// wait exits if the end event fired meanwhile.
							threadEndEvent.WaitOne(3000, true); // or until thread shall be ended
							_evReconnectThreadStartEvent.Set();
						}
					}
				}
			}
			catch (System.Threading.ThreadAbortException)
			{
				_log.LogError("GwReconnect aborted");
				System.Threading.Thread.ResetAbort();
			}
			catch (Exception e)
			{
				_log.LogError(e);
			}
		}

		private void OnGwHeartbeat(CEibnetIpConnection Source, bool bConnectionOK)
		{
			if (_lastConnectionState != bConnectionOK)
			{
				_log.LogInfo("OnGwHeartbeat: source = " + Source.ToString() + ", state = " + bConnectionOK.ToString());//ENABLE_TRACE
				SendLifeTimeInfo(bConnectionOK, true);
			}

		}

		private void SendMessageToClient(FalconMessage2 msgFalcon, bool bReceived)
		{
			try
			{
				long fileTime = DateTime.Now.ToFileTime();
				// ToFileTime converts local time to a UTC FILETIME, split here into its high and
				// low 32 bits.
				msgFalcon.rTime.dwHighDateTime = (uint)(fileTime >> 32);
				msgFalcon.rTime.dwLowDateTime = (uint)fileTime;
				if (_log.InfoLogOn)
					WriteTelegramToInfoLog(msgFalcon);
				lstTelegramsToEvent.Add(msgFalcon);
				evClientSink.Set();
				// Only Msg entries go to the diagnostic queue. Evt lifetime messages reach the
				// client but are not kept for diagnostics.
				if (msgFalcon.eService == FalconService.Msg)
				{
					AddToDiagQueue(msgFalcon, bReceived);
				}
			}
			catch (Exception e)
			{
				_log.LogError(e);
			}
		}

		private void SendLifeTimeInfo(bool bConnected)
		{
			// The one-argument overload always sends. RequestAsyncLifeTimeInfo depends on this to
			// report the state even when it is unchanged.
			SendLifeTimeInfo(bConnected, true);
		}

		private void SendLifeTimeInfo(bool bConnected, bool bAlwaysSend)
		{
			// A message goes out only on a state change unless bAlwaysSend is set. The state is
			// recorded before sending, so a failed send is not retried.
			if (bAlwaysSend || _lastConnectionState != bConnected)
			{
				_lastConnectionState = bConnected;
				try
				{
					FalconMessage2 msgFalcon = new FalconMessage2();
					msgFalcon.cMessageLength = Convert.ToUInt16(Marshal.SizeOf(typeof(FalconMessage2)));
					msgFalcon.eService = FalconService.Evt;
					msgFalcon.rMessage.cData = new byte[MaxcEmiTelegramLength];
					msgFalcon.rMessage.wLength = Convert.ToByte(InternalMessageType.RstCmdTl);
					msgFalcon.rMessage.cData[0] = 0;
					msgFalcon.rMessage.cData[1] = 0;
					if (bConnected)
						msgFalcon.rMessage.cData[2] = Convert.ToByte(EdiLifeTimeInfo.FALCON_LIFETIME_INFO_VALID);
					else
						msgFalcon.rMessage.cData[2] = Convert.ToByte(EdiLifeTimeInfo.FALCON_LIFETIME_INFO_INVALID);
					msgFalcon.rMessage.cData[3] = 0;
					msgFalcon.rMessage.cData[4] = 0;
					msgFalcon.rMessage.cData[5] = 0;
					SendMessageToClient(msgFalcon, false);
				}
				catch (Exception e)
				{
					StaticLog log = new StaticLog();
					log.LogError(e);
				}
			}
		}

		private void EstablishLocalTlConnection(CIpv4Hpai hpai, bool NatMode)
		{
			// Opens and closes serialize on this instance. Open counts and the connection object
			// change only under this lock.
			lock (this)
			{
				try
				{
					// Clears an end signal left by an earlier close, so the reconnect thread can
					// run for this connection.
					threadEndEvent.Reset();

					_log.LogInfo("(EstablishTunnelingConnection) Address=" + hpai.IpAddress + " Port=" + hpai.PortNumber+ " NAT mode= " + NatMode);//ENABLE TRACE
					_log.LogInfo("(EstablishTunnelingConnection) nDriverOpenendCount = " + _nDriverOpenedCount + ", _nOpenedCount = " + _nOpenedCount);

					bool bOnlyDriverOpen = false; //Only attempt Driver open.
					if (bOnlyDriverOpen)
						_log.LogInfo("(EstablishTunnelingConnection) opening driver only, because tunneling layer is undefined.");//ENABLE TRACE

					if (_nOpenedCount > 0)
					{
						_log.LogInfo("(EstablishTunnelingConnection) Driver is already open (_nOpenedCount=" + _nOpenedCount + ").");
						if (!bOnlyDriverOpen)
						{
							// Every later open must use the NAT mode of the open that created the
							// connection.
							if (_bNatMode != NatMode)
							{
								_log.LogError("(EstablishTunnelingConnection) Current  NAT=" + _bNatMode + ", which is incompatible to new open params");
								ThrowHResult(FALCON_E_OPEN_IN_DIFFERENT_LAYER);
							}
						}

						_log.LogInfo("(EstablishTunnelingConnection) Incrementing nDriverOpenendCount (" + _nDriverOpenedCount + "+1)");
						// The driver count goes up before the state check because
						// CheckEstablishedCommunicationState increments _nOpenedCount, and
						// _nOpenedCount must never exceed _nDriverOpenedCount. It is rolled back
						// if the check fails.
						_nDriverOpenedCount++;

						if (bOnlyDriverOpen)
							return;

						if (!CheckEstablishedCommunicationState())
						{
							_log.LogError("(EstablishTunnelingConnection) The connection exists, but the connected state check failed!");
							_log.LogInfo("(EstablishTunnelingConnection) Sending lifetime info false");
							_log.LogInfo("(EstablishTunnelingConnection) Decrementing nDriverOpenendCount (" + _nDriverOpenedCount + "-1)");
							_nDriverOpenedCount--;
							SendLifeTimeInfo(false, false);
							ThrowHResult(FALCON_E_NOCONNECTION);
						}
						return;
					}

					// driver is not already open, but probably other open only for driver (nDriverOpendOnlyCount)
					// so we may reuse the connection, but the opens that follow this one MUST be an driver only open too!
					// this is checked on entry in the if statement

					if (_nDriverOpenedCount > 0)
					{
						if (bOnlyDriverOpen)
						{
							_log.LogInfo("(EstablishTunnelingConnection) Already in 'driver open' mode, making another driver open; incrementing _nDriverOpenedCount (" + _nDriverOpenedCount + "+1)");
							_nDriverOpenedCount++;
							return;
						}
					}

					if (_conDevMgmt == null)
					{
						// init Knx device management connection
						_log.LogInfo("(EstablishTunnelingConnection) Creating new connection");
						DeviceInfo info = new DeviceInfo("", hpai, IPAddress.Loopback);
						_conDevMgmt = new CDeviceManagementConnection(hpai, NatMode);
						_conDevMgmt.OnDisconnect += new CEibnetIpConnection.DisconnectHandler(OnGwDisconnect);
						_conDevMgmt.OnReceiveData += new CEibnetIpConnection.ReceiveDataHandler(OnGwReceiveData);
						_conDevMgmt.Log.OnInfoLog += new KnxLogHelper.InfoLogHandler(Log_OnInfoLog);
						_conDevMgmt.Log.OnErrorLog += new KnxLogHelper.ErrorLogHandler(Log_OnErrorLog);
						_conDevMgmt.OnHeartbeat += new CEibnetIpConnection.HeartbeatHandler(OnGwHeartbeat);

						try
						{
							_log.LogInfo("(EstablishTunnelingConnection) Connecting...");

							// Establish a standard connection with heartbeat.
							_conDevMgmt.Connect();
							// The local IA is the first element of PID 52 in the IP parameter
							// object, read once per new connection.
							_lLocalIndividualAddress = Convert.ToInt32(EibnetTunnelingConnector.GetUnsignedShortFromByteArray(_conDevMgmt.ReadPropertyValues(IpParameterObjectType, PidIndividualAddress, 1, 1)));
							
							_log.LogInfo("(EstablishTunnelingConnection) connection OK, Sending lifetime info, IA = " + _lLocalIndividualAddress);
							SendLifeTimeInfo(true, false);
						}
						catch (ApplicationException e)
						{
							_log.LogError("(EstablishTunnelingConnection) Caught application exception on disconnect: " + e.ToString());
							UInt32 errcode = FALCON_E_NOCONNECTION;
							// Connect status codes with a dedicated HRESULT are reported with it.
							// Every other failure becomes FALCON_E_NOCONNECTION.
							if (e is EibnetIpConnectException)
							{
								UInt32 ec = GetHResultForConnectionErrorCode(((EibnetIpConnectException)e).ErrorCode);
								if (ec != 0)
									errcode = ec;
							}

							ThrowHResult(errcode);
						}
					}

					// Create a new client event sink thread if (and only if) no thread exists yet.
					if (threadClientSink == null)
					{
						_log.LogInfo("(EstablishTunnelingConnection) --> creating ClientEventSink thread");
						evClientSinkThreadEndEvent.Reset();
						threadClientSink = new Thread(new ThreadStart(ClientEventSinkThread));
						threadClientSink.Start();
					}

					// Referenzzähler bei jedem ++ des Opencount und nicht des bCreated Flag inkrementieren
					_log.LogInfo("Incrementing _nDriverOpenedCount (" + _nDriverOpenedCount + "+1)");
					_nDriverOpenedCount++;
					if (bOnlyDriverOpen)
						return;
					if (!CheckEstablishedCommunicationState())
					{
						_log.LogError("(EstablishTunnelingConnection) 2:The connection exists, but the connected state check failed!");
						_log.LogInfo("(EstablishTunnelingConnection) 2:Sending lifetime info false");
						_log.LogInfo("(EstablishTunnelingConnection) 2:Decrementing nDriverOpenendCount (" + _nDriverOpenedCount + "-1)");
						_nDriverOpenedCount--;
						SendLifeTimeInfo(false, false);
						ThrowHResult(FALCON_E_NOCONNECTION);
					}

					// Recorded only after a successful new open, so a failed open does not change
					// the mode later opens are compared against.
					_bNatMode = NatMode;
				}
				catch (Exception e)
				{
					_log.LogError(e);

					bool closeConnection = false;

					UInt32 hr = FALCON_E_NOCONNECTION;

					// This is an exact type check. Only the two HRESULTs below leave the
					// connection and counts as they are. Any other failure disconnects and resets
					// both counts to 0, including counts held by earlier opens.
					if (e.GetType() == typeof(System.Runtime.InteropServices.COMException))
					{
						_log.LogInfo("(EstablishTunnelingConnection) Caught COM exception, rethrowing...");
						hr = unchecked((uint)((COMException)e).ErrorCode);

						// don't close connection when we got a gwy or conn error (e.g. when the no more connections online is reached)
						if (hr != FALCON_E_OPEN_IN_DIFFERENT_LAYER && hr != FALCON_E_NOCONNECTION)
							closeConnection = true;
					}
					else
					{
						closeConnection = true;
					}

					if (closeConnection)
					{
						_log.LogInfo("(EstablishTunnelingConnection) Connection is purged (_conDevMgmt=null, nDriverOpenendCount=0, nOpenedCount=0)!");
						if (_conDevMgmt != null)
							_conDevMgmt.Disconnect();
						_conDevMgmt = null;
						_nDriverOpenedCount = 0;
						_nOpenedCount = 0;
					}

					ThrowHResult(hr);
				}
			}
		}

		/// <summary>
		/// Checks if the connection exists and if it represents the connected state.
		/// </summary>
		/// <returns>true if the connection is in the connected state, false otherwise</returns>
		bool CheckEstablishedCommunicationState()
		{
			// On success this increments _nOpenedCount and sends lifetime info, so it must be
			// called exactly once per open. Broken or disconnecting connections return false
			// without a reconnect. Exceptions also yield false.
			bool result = false;

			if (_conDevMgmt != null)
			{
				try
				{
					if (_conDevMgmt.State == CEibnetIpConnection.ConnectionState.Connected)
					{
						if (_conDevMgmt.CheckCommunication())
						{
							_log.LogInfo("(CheckEstablishedCommunicationState) Incrementing _nOpenedCount (" + _nOpenedCount + "+1)");
							_nOpenedCount++; // Aufsetzen des neuen Opens
							_log.LogInfo("(CheckEstablishedCommunicationState) Sending lifetime info");
							SendLifeTimeInfo(true, false);
							result = true;
						}
					}
					else if (_conDevMgmt.State == CEibnetIpConnection.ConnectionState.ConDisconnected) 
					{
						_log.LogInfo("(CheckEstablishedCommunicationState) Connecting...");
						_conDevMgmt.Connect(); // reconnect!
						if (_conDevMgmt.State == CEibnetIpConnection.ConnectionState.Connected)
						{
							_log.LogInfo("(CheckEstablishedCommunicationState) Incrementing _nOpenedCount (" + _nOpenedCount + "+1)");
							_nOpenedCount++; // Aufsetzen des neuen Opens
							_log.LogInfo("(CheckEstablishedCommunicationState) Sending lifetime info");
							SendLifeTimeInfo(true, false);
							result = true;
						}
					}
					else
					{
						// State is probably broken
						_log.LogError("(CheckEstablishedCommunicationState) The connection exists, state = " + _conDevMgmt.State);
					}
				}
				catch (Exception e)
				{
					_log.LogError("(CheckEstablishedCommunicationState) The connection exists, but the connected state check failed, ex = " + e);
				}
			}
			return result;
		}
		
		/// <summary>
		/// Calls the disconnect function and cleans up all 
		/// </summary>
		/// <param name="OnlyDriverOpen">
		/// Only for driver open mode.
		/// </param>
		/// <returns>
		/// Cleanup complete and disconnect ok status.
		/// </returns>
		private bool CloseConnection(bool OnlyDriverOpen)
		{
			bool bDisconnect = true;
			try
			{
				_log.LogInfo("EibnetTunnelingConnector::CloseConnection with OnlyDriverOpen=" + OnlyDriverOpen + " DriverOpenCount=" + _nDriverOpenedCount + " OpenedCount=" + _nOpenedCount);
				lock (this)
				{
					// The HRESULT thrown here is caught by the outer catch. The caller sees no
					// exception, gets true, and both counts stay unchanged.
					if (_nDriverOpenedCount == 0 || (!OnlyDriverOpen && _nOpenedCount == 0)) // do not allow a close without a valid open!
						ThrowHResult(FALCON_E_OPEN_IN_DIFFERENT_LAYER);
					if (!OnlyDriverOpen)
					{
						_log.LogInfo("EibnetTunnelingConnector::CloseConnection Decrementing _nOpenedCount (" + _nOpenedCount + "-1)");
						// _nOpenedCount is decremented first to keep it no larger than
						// _nDriverOpenedCount.
						_nOpenedCount--;
					}
					_log.LogInfo("EibnetTunnelingConnector::CloseConnection Decrementing _nDriverOpenedCount (" + _nDriverOpenedCount + "-1)");
					// Full teardown happens only when the last driver open goes away. Until then
					// the connection stays up for the remaining holders.
					if (--_nDriverOpenedCount == 0) // do not perform a complete close as others still hold the connection.
					{
						// The end event is set before Disconnect so the reconnect thread does not
						// start reconnecting while the connection is being closed.
						threadEndEvent.Set();
						try
						{
							if ((_conDevMgmt != null) && (_conDevMgmt.State != CEibnetIpConnection.ConnectionState.ConDisconnected))
							{
								bDisconnect = _conDevMgmt.Disconnect();
								if (!bDisconnect)
								{
									// These statics record the channel of a failed disconnect for
									// the whole process. Open clears the record when the same
									// parameters are opened again.
									_lastDisconnectFailedOpenParams = (String)OpenParameters;
									_lastDisconnectFailedLocalEndpoint = _conDevMgmt.SavedLocalConfigEP;
									_lastDisconnectFailedConnectionId = _conDevMgmt.SavedCommunicationChannelId;
								}
								else
								{
									_lastDisconnectFailedOpenParams = null;
									_lastDisconnectFailedConnectionId = 0;
								}
								_log.LogInfo("EibnetTunnelingConnector::CloseConnection ConGateway disconnected (" + _conDevMgmt.State + ")");
							}
						}
						finally
						{
							// Done in finally so that a throwing Disconnect still drops the
							// connection and stops the worker threads.
							_conDevMgmt = null;
							_log.LogInfo("EibnetTunnelingConnector::CloseConnection terminating ClientEventSink thread");
							evClientSinkThreadEndEvent.Set();
							// Close the active thread
							if (threadClientSink != null)
							{
								if (!threadClientSink.Join(5000)) // Shut down thread if it did not shut down within 5s
								{
									_log.LogError("EibnetTunnelingConnector::CloseConnection client event sink did not terminate, peform abort");
									threadClientSink.Abort();
								}
								_log.LogInfo("EibnetTunnelingConnector::CloseConnection ClientEventSink thread terminated (" + threadClientSink.ThreadState + ")");
								threadClientSink = null;
							}
							// The sink thread has stopped by now. Clearing its signal and queue
							// keeps stale messages from reaching the thread of the next open.
							evClientSink.Reset();
							lstTelegramsToEvent.Clear();
							threadEndEvent.Set();
							if (_threadReconnect != null)
							{
								if (!_threadReconnect.Join(5000)) // Shut down thread if it did not shut down within 5s
								{
									_log.LogError("EibnetTunnelingConnector::CloseConnection client reconnect did not terminate, peform abort");
									_threadReconnect.Abort();
								}
								_threadReconnect = null;
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				_log.LogError(e);
			}
			return bDisconnect;
		}

		#region "IEdi Interfaces"
		/// <summary>
		/// Open the Device interfaces
		/// </summary>
		/// <param name="eLayer">Open the device in Driver or LayerLocalTl.</param>
		/// <param name="Parameters">
		/// For the EIBnetTcp Tunneling connector, this parameter denotes either the 
		///			Open mode "", or follows the following format "{control;data}host;port"
		/// </param>
		/// <returns></returns>
		public DeviceOpenError Open(Layer eLayer, object Parameters)
		{
			try
			{
				// Stored before validation, so OpenParameters reflects the last attempted open
				// even when it fails. Non-string parameters throw InvalidCastException.
				_sOpenParameters = (String)Parameters;
				_log.LogInfo("EibnetLocalTL::Open() for layer=" + eLayer.ToString() + " and parameters=" + _sOpenParameters);
				bool bNAT = false;
				int testMode = 0;

				if (eLayer != Layer.LayerLocalTl)
				{
					_log.LogError("EibnetLocalTL supports only LayerLocalTL");
					ThrowHResult(FALCON_E_REQUESTEDLAYER_NOT_SUPPORTED_BY_EDI);
					throw new System.NotSupportedException("VariantWrite not supported by Eibnet EDI!");
				}

				CIpv4Hpai hpai = CommonEibnetConnector.CheckOpenParams((String)Parameters, ref bNAT, ref testMode);

				// try and remove the connection stub left by a previous edidisconnect failure
				if (_lastDisconnectFailedOpenParams != null && _lastDisconnectFailedOpenParams == _sOpenParameters)
					_lastDisconnectFailedOpenParams = null;

			    EstablishLocalTlConnection(hpai, bNAT);

				return DeviceOpenError.DevErrorNoError;
			}
			catch (Exception e)
			{
				_log.LogError(e);
				throw;
			}
		}

		public DeviceOpenError OpenRaw(Layer eLayer, object Parameters)
		{
			ThrowHResult(FALCON_E_REQUESTEDLAYER_NOT_SUPPORTED_BY_EDI);
			return DeviceOpenError.DevErrorIp;
		}

		/// <summary>
		/// This method closes the connectivity between the driver and the connected device. 
		///			This method should be called to free up resources in the driver and the device connected.  
		///			This method enables you to re-establish connection by using different open conditions.
		/// </summary>
		public void Close()
		{
			_log.LogInfo("EibnetTunnelingConnector::Close()");
			CloseConnection(false);
		}

		/// <summary>
		/// This method opens the device connected in the driver mode.
		/// </summary>
		/// <param name="Parameters">
		/// For the EIBnetTcp Tunneling connector, this parameter denotes either an empty string "", or 
		/// follows the following format "{control;data}host;port". Note that the control, data and port 
		/// information can be omitted by the caller.
		/// </param>
		/// <param name="eError">
		/// If the COM Driver successfully opens the device, this shall be DevErrorNoError.
		///			 In case of failure, the following values can be set :-
		///			 DeviceOpenError.DevErrorNodevice : If the device is not connected.
		///			 DeviceOpenError.DevErrorAlready :  If the driver is already opened with a different connect mode.
		///			 DeviceOpenError.DevErrorOther : If any other error. This error is fatal.
		/// </param>
		public void OpenDriver(Object Parameters, ref DeviceOpenError eError)
		{
			try
			{
				_sOpenParameters = (String)Parameters;
				_log.LogInfo("EibnetTunnelingConnector::OpenDriver() with parameters=" + _sOpenParameters);
				bool bNAT = false;
				int testMode = 0;
				CIpv4Hpai hpai = CommonEibnetConnector.CheckOpenParams(_sOpenParameters, ref bNAT, ref testMode);
				EstablishLocalTlConnection(hpai, bNAT);
				eError = DeviceOpenError.DevErrorNoError;
			}
			catch (Exception e)
			{
				_log.LogError(e);
				eError = DeviceOpenError.DevErrorOther;
				throw;
			}
		}

		/// <summary>
		/// This method closes the connectivity between the driver and the connected device. 
		/// </summary>
		public void CloseDriver()
		{
			_log.LogInfo("EibnetTunnelingConnector::CloseDriver()");
			CloseConnection(true);
		}

		/// <summary>
		/// Contains the value of the layer successfully opened by the driver. If the Open method has not yet been called 
		///		or if the driver does not support the interface of the requested layer, a constant for NotOpenDriver must be defined.
		/// </summary>
		public Layer Layer
		{
			get
			{
				return Layer.LayerLocalTl;
			}
		}

		/// <summary>
		/// Not supported: This method is supported for backward compatibility.  This telegram will be written to the tunneling layer if opened.
		/// </summary>
		/// <param name="var">a EIBVARIANT struct</param>
		/// <returns>DeviceWriteError</returns>
		public DeviceWriteError VariantWrite(object var)
		{
			throw new System.NotSupportedException("VariantWrite not supported by Eibnet EDI!");
		}

		/// <summary>
		/// This property returns an object that supports the configuration interface for the opened device. 
		/// </summary>
		public object ConfigInterface
		{
			get
			{
				return null;
			}
		}

		/// <summary>
		/// This property returns the local individual address of the gateway the device is connected to.
		/// </summary>
		public int LocalIndividualAddress
		{
			get
			{
				return _lLocalIndividualAddress;
			}
		}

		/// <summary>
		/// This method transports a FalconMessage to the device over the connection.
		/// </summary>
		/// <param name="msgFalcon"></param>
		/// <returns></returns>
		public DeviceWriteError Write(EIBA.Interop.Falcon.FalconMessage msgFalcon)
		{
			throw new NotImplementedException("Write with EMI2 format not supported");
		}

		#endregion

		/// <summary>
		/// Writes the telegram held in the FalconMessage2 structure to the info log.
		/// </summary>
		/// <param name="msgFalcon">FalconMessage2 structure</param>
		private void WriteTelegramToInfoLog(EIBA.Interop.Falcon.FalconMessage2 msgFalcon)
		{
			try
			{
				if (_telegramWriter == null)
					_telegramWriter = new SynchronizedTelegramLogWriter(this);
				_telegramWriter.Append(TelegramToLogString(msgFalcon));
			}
			catch (Exception e)
			{
				_log.LogError(e);
			}
		}

		private string TelegramToLogString(FalconMessage2 msgFalcon)
		{
			DateTime now = DateTime.Now;
			// The log line is local time as yyyy-MM-dd HH:mm:ss.fff, a tab, then each byte as two
			// hex digits, e.g. "0x29 0x00 ".
			string rval = String.Format("{0}-{1}-{2} {3}:{4}:{5}.{6}\t", now.Year.ToString("d4"), now.Month.ToString("d2"),
				now.Day.ToString("d2"), now.Hour.ToString("d2"), now.Minute.ToString("d2"), now.Second.ToString("d2"),
				now.Millisecond.ToString("d3"));

			byte[] msg = msgFalcon.rMessage.cData;
			int msgLength = msgFalcon.rMessage.wLength;
			for (int i = 0; i < msgLength; i++)
				rval += "0x" + msg[i].ToString("X2") + " ";

			return rval;
		}

		#region "IEdiCustom2 Members"
		/// <summary>
		/// Contains the current connection state returned in a ConnectionState type data.
		/// </summary>
		public ConnectionState State
		{
			get
			{
				if (_nOpenedCount > 0)
				{
					if (_conDevMgmt != null && _conDevMgmt.State == CEibnetIpConnection.ConnectionState.Connected)
						return ConnectionState.ConnectionStateUp;
					else if (_conDevMgmt != null && _conDevMgmt.State == CEibnetIpConnection.ConnectionState.ConDisconnected)
						return ConnectionState.ConnectionStateDown;
					else
						return ConnectionState.ConnectionStateIndeterminate;
				}
				else if (_nDriverOpenedCount>0)
				{
					// A driver-only open reports DriverOnly unless the connection is missing,
					// broken or disconnecting.
					if (_conDevMgmt != null && ((_conDevMgmt.State != CEibnetIpConnection.ConnectionState.ConBroken && _conDevMgmt.State != CEibnetIpConnection.ConnectionState.ConDisconnecting) ||
						                       _conDevMgmt.State == CEibnetIpConnection.ConnectionState.ConDisconnected))
						return ConnectionState.ConnectionStateDriverOnly;
					else
						return ConnectionState.ConnectionStateIndeterminate;
				}
				else
					return ConnectionState.ConnectionStateDown;
			}
		}

		/// <summary>
		/// this property returns the lifetime info  
		/// </summary>
		public void RequestAsyncLifeTimeInfo()
		{
			if (_conDevMgmt == null)
				SendLifeTimeInfo(false);
			else
				SendLifeTimeInfo(_conDevMgmt.State == CEibnetIpConnection.ConnectionState.Connected);
			return;
		}
		#endregion
		#region "IEdiCustom3 Interface"
		/// <summary>
		/// This method can be used to check communication with the device. This method opens and closes the specified port.
		/// </summary>
		/// <param name="Parameters">
		/// For the EIBnetTcp Connectors, this parameter denotes either an empty string "", or follows the
		///			following format "{control;data}host;port;". Note that the control, data and port 
		///			information can be omitted by the caller.
		/// </param>
		/// <returns>
		/// ret	An enumerator value describing the checked communication flag (no error, device not found or invalid open params)
		/// </returns>
		/// <remarks>
		/// This function is implemented to only do a purely connection oriented 
		/// communication check. This means that only the HEARTBEAT timeout is
		/// measured. And the connection state has to be in connected mode.
		/// </remarks>
		public CommunicationFlags CheckCommunication(object Parameters)
		{
			CDeviceManagementConnection localConnection = null;
			_log.LogInfo("EibnetTunnelingConnector::CheckCommunication");
			// The lock is held across network round trips, so Open and Close wait until the check
			// ends.
			lock (this)
			{
				localConnection = _conDevMgmt;
				if (localConnection != null)
				{
					_log.LogInfo("EibnetTunnelingConnector::CheckCommunication: found connection with state = " + localConnection.State.ToString());
					CEibnetIpConnection.ConnectionState state = localConnection.State;
					if (state == CEibnetIpConnection.ConnectionState.Connected)
					{
						// communication ok
						return CommunicationFlags.NoError;
					}
					else if (state != CEibnetIpConnection.ConnectionState.ConDisconnected && state != CEibnetIpConnection.ConnectionState.ConDisconnecting && state != CEibnetIpConnection.ConnectionState.ConBroken)
					{
						return CommunicationFlags.NoDevice;
					}
					else
					{
						// we are closed, take action
						try
						{
							if (state == CEibnetIpConnection.ConnectionState.ConDisconnected)
							{
								// reconnect since state issue is inconsistent
								// we need to report: error device not found, error with open params
								localConnection.Connect();
								localConnection.Disconnect();
								_log.LogInfo("EibnetTunnelingConnector::CheckCommunication: Communication OK");
								return CommunicationFlags.NoError;
							}
							else
							{
								if (localConnection.CheckCommunication())
								{
									_log.LogInfo("EibnetTunnelingConnector::CheckCommunication: Communication OK");
									return CommunicationFlags.NoError;
								}
								else
								{
									_log.LogInfo("EibnetTunnelingConnector::CheckCommunication: Communication FAILED");
									return CommunicationFlags.NoDevice;
								}
							}
						}
						catch (Exception e)
						{
							_log.LogError(e);
							_log.LogError("EibnetTunnelingConnector::CheckCommunication: Driver open failed");
							return CommunicationFlags.InvalidOpen;
						}
					}
				}
				else
				{
					_log.LogInfo("EibnetTunnelingConnector::CheckCommunication: no connection found, create temp connection");
					// No connection exists yet -> check communication in a temporary connection
					bool useNatMode = false;
					int testMode = 0;
					// Parsing errors here are outside the try and propagate to the caller.
					CIpv4Hpai hpai = CommonEibnetConnector.CheckOpenParams((String)Parameters, ref useNatMode, ref testMode);
					DeviceInfo info = new DeviceInfo("", hpai, IPAddress.Loopback);
					localConnection = new CDeviceManagementConnection(hpai, useNatMode);
					try
					{
						localConnection.Connect();
						localConnection.Disconnect();
						_log.LogInfo("EibnetTunnelingConnector::CheckCommunication: Communication OK");
						return CommunicationFlags.NoError;
					}
					catch (EibnetIpConnectException e)
					{
						// Connect statuses with a dedicated HRESULT are thrown. Any other connect
						// error is reported as NoDevice.
						UInt32 hr = GetHResultForConnectionErrorCode(e.ErrorCode);
						if (hr != 0)
							ThrowHResult(hr);
						_log.LogError(e);
						_log.LogError("EibnetTunnelingConnector::CheckCommunication: Driver open failed");
						return CommunicationFlags.NoDevice;
					}
					catch (Exception e)
					{
						_log.LogError(e);
						return CommunicationFlags.InvalidOpen;
					}
				}
			}
		}

		/// <summary>
		/// This method tries to close a ConnectTcp/UDPtransparent connection. It closes 
		/// the connection differently than ConGateway.cs!
		/// In addition to the 'normal' connected state check, no disconnectRequest is sent to the gateway.
		/// It is assumed that the gateway already closed our communication channel.
		/// </summary>
		/// <param name="Parameters">
		/// For the EIBnetTcp Connector, this parameter denotes either an empty string "", or 
		///			follows the following format "{control;data}host;port;". Note that the control, data and port 
		///			information can be omitted by the caller.
		/// </param>
		/// <param name="communicationId"></param>
		public void CloseBrokenConnection(Object Parameters, int communicationId)
		{
			try
			{
				// we need to "restore" the complete connection object to send a connection state request.
				bool useNatMode = false;
				int testMode = 0;
				CIpv4Hpai hpai = CommonEibnetConnector.CheckOpenParams((String)Parameters, ref useNatMode, ref testMode);
				DeviceInfo info = new DeviceInfo("", hpai, IPAddress.Loopback);
				CDeviceManagementConnection localConnection = new CDeviceManagementConnection(hpai, useNatMode);
				// The id is truncated to one byte, so 0x105 becomes channel 0x05.
				byte connectionId = (byte)communicationId;
				localConnection.CloseBrokenConnection(connectionId, null);
			}
			catch (EibnetIpConnectException cex)
			{
				UInt32 hr = GetHResultForConnectionErrorCode(cex.ErrorCode);
				if (hr != 0)
					ThrowHResult(hr);
				_log.LogError(cex);
				_log.LogError("EibnetTunnelingConnector::CheckCommunication: Driver open failed");
				return; // we always close the connection at the moment, so no need to return anything.
			}
			catch (Exception e)
			{
				_log.LogError(e);
				throw;
			}
		}

		/// <summary>
		/// This method can be used to return the communication ID of an open connection.
		/// Alternatively a way of assuring if a connection is open can be done by this method.
		/// </summary>
		/// <param name="Parameters">
		/// For the EIBnetTcp connector, this parameter denotes either an empty string "", or 
		///			follows the following format "{control;data}host;port". Note that the control, data and port 
		///			information can be omitted by the caller.
		/// </param>
		/// <returns>returns the ID of the current open. If no open is performed, 0 is returned.</returns>
		public int get_communicationId(Object Parameters)
		{
			int id = 0;
			CDeviceManagementConnection localConnection = null;
			try
			{
				lock (this)
				{
					// Only the reference is taken under the lock. The id is read from that
					// snapshot afterwards.
					localConnection = _conDevMgmt;
				}

				if (localConnection != null)
				{
					id = localConnection.CommunicationChannelId;
				}
			}
			catch (EibnetIpConnectException cex)
			{
				UInt32 hr = GetHResultForConnectionErrorCode(cex.ErrorCode);
				if (hr != 0)
					ThrowHResult(hr);
				_log.LogError(cex);
				_log.LogError("EibnetTunnelingConnector::CheckCommunication: Driver open failed");
				return 0;
			}
			catch (Exception e)
			{
				_log.LogError(e);
				throw;
			}
			return id;
		}

		private static uint GetHResultForConnectionErrorCode(byte connectStatus)
		{
			switch (connectStatus)
			{
				case (byte)eConnectError.e_connection_limit_exceeded: // no more connections
					return FALCON_E_MAX_CONNECTIONS_REACHED;
				case (byte)eConnectError.e_connection_type_not_supported: // connection type not supported
				case (byte)eConnectError.e_connection_option_not_supported: // connection option not supported
					return FALCON_E_REQUESTEDLAYER_NOT_SUPPORTED_BY_EDI;
				default:
					// 0 means no dedicated HRESULT, and callers then fall back to their own error
					// handling.
					return 0;
			}
		}
		#endregion
		#region "IDownloadMgmt Interface implementation"

		/// <summary>
		/// Retrieves the edi connector to contain in the Edi. Downloading from within the EDI has been off since 2005.
		/// </summary>
		/// <param name="Parameters">Parameters in edi parameters format: {control;data}portId</param>
		/// <returns></returns>
		public IEdiConnector GetConnector(Object Parameters)
		{
			return null;
		}

		/// <summary>
		/// Releases the EdiConnector member. This function is not needed, since Downloading from within the EDI has been off since 2005.
		/// </summary>
		public void ReleaseConnector()
		{}
		#endregion

		#region "IEdiInfo Interface implementation"
		/// <summary>
		/// Returns the short name of the EDI. E.g. EibnetTLEdi.EibnetEdi
		/// </summary>
		public String Description
		{
			get
			{
				return "KNXnet/IP";
			}
		}

		/// <summary>
		/// Returns the usage type supported by this EDI.
		/// </summary>
		public EdiUsageType UsageType
		{
			get
			{
				return EdiUsageType.EdiUsageFalcon;
			}
		}

		/// <summary>
		/// Returns an empty string - required for data exchange from the Driver to Falcon 
		/// </summary>
		public String ConfigObjectClsid
		{
			get
			{
				return "";
			}
		}

		/// <summary>
		/// Returns an empty string, as a EDI provides no configuration support per default.
		/// </summary>
		public String ConfigPageClsid
		{
			get
			{
				return "";
			}
		}

		/// <summary>
		/// Returns EdiTypeDriver as the Edi implements a driver pipe only.
		/// </summary>
		public EdiType Type
		{
			get
			{
				return EdiType.EdiTypeDriver;
			}
		}
		#endregion

		#region "ConnectionPointContainer/ConnectionPoint IF impl."
		/// <summary>
		/// Returns an enumeration of all connection points supported. (NYI)
		/// </summary>
		/// <param name="ppEnum"></param>
		public void EnumConnectionPoints(out System.Runtime.InteropServices.ComTypes.IEnumConnectionPoints ppEnum)
		{
			ppEnum = null;
			throw new System.NotSupportedException("EibnetEdi does not support CPC->EnumCPs");
		}

		/// <summary>
		/// Finds the connection point of a certain interface (the notification callback)
		/// </summary>
		/// <param name="riid">REFIID - the interface ID needs to be GUID_falcon_EMICustomMessageWrite, else a exception is thrown</param>
		/// <param name="ppCP">the ICustomcEmiMessageEvent interface</param>
		public void FindConnectionPoint(ref System.Guid riid, out System.Runtime.InteropServices.ComTypes.IConnectionPoint ppCP)
		{
			ppCP = null;
			if (riid == typeof(ICustomcEmiMessageEvent).GUID)
			{
				// return COM interface to caller
				IntPtr pCP = Marshal.GetComInterfaceForObject(this, typeof(IConnectionPoint));
				ppCP = (IConnectionPoint)Marshal.GetObjectForIUnknown(pCP);
				Marshal.Release(pCP);
			}
			else
				throw new System.ArgumentException("unsupport IID for CP");
		}

		/// <summary>
		/// Register the notification object in the FalconDllEventSink.
		/// </summary>
		/// <remarks>knx.falcon.co.CustomcEmiMessageWrite object in VBScript</remarks>
		/// <param name="pUnkSink">the VBScript caller object</param>
		/// <param name="pdwCookie">a unique identifier returned from AdviseCustomerEmiMessageWrite on success </param>
		public void Advise(object pUnkSink, out int pdwCookie)
		{
			pdwCookie = 0;
			try
			{
				lock (this)
				{
					CustomMessageEventHelper evHelper = new CustomMessageEventHelper((ICustomcEmiMessageEvent) pUnkSink);
					_newMessageHandlers += new NewMessageDelegate(evHelper.NewMessage);
					// If anything above throws, the exception is only logged and the caller
					// receives cookie 0.
					pdwCookie = evHelper.GetCookie();
					int advised = _newMessageHandlers.GetInvocationList().GetLength(0);
					_log.LogInfo("EibnetTunnelingConnector::Advise() --> Cookie=" + evHelper.GetCookie() + " AdvisedCount=" + advised);
				}
			}
			catch (Exception e)
			{
				_log.LogError(e);
			}
		}

		/// <summary>
		/// Unadvise the notifiaction class. (multiple unregistration calls are ok (in the EIBADriver1.dll))
		/// This function will unconditionally clean all notification connections.
		/// </summary>
		public void UnadviseAll()
		{
			try
			{
				lock (this)
				{
					_log.LogInfo("EibnetTunnelingConnector::UnadviseAll()");
					if (_newMessageHandlers != null)
					{
						System.Delegate[] d = _newMessageHandlers.GetInvocationList();
						foreach (System.Delegate sink in d)
						{
							// Every handler in the list is assumed to target a
							// CustomMessageEventHelper. A handler added through the NewMessage
							// event with another target raises an InvalidCastException here, which
							// the catch logs.
							_log.LogInfo("EibnetTunnelingConnector::UnadviseAll() --> unadvise client (Cookie=" + ((CustomMessageEventHelper)sink.Target).GetCookie() + ")");
							((CustomMessageEventHelper)sink.Target).Clear(); // release COM object
							_newMessageHandlers -= (NewMessageDelegate)sink;
						}
					}
				}
			}
			catch (Exception e)
			{
				_log.LogError(e);
			}
		}

		/// <summary>
		/// Unadvise the notification class.
		/// </summary>
		/// <param name="dwCookie">connection point</param>
		public void Unadvise(int dwCookie)
		{
			try
			{
				lock (this)
				{
					if (_newMessageHandlers != null)
					{
						System.Delegate[] d = _newMessageHandlers.GetInvocationList();
						foreach (System.Delegate sink in d)
						{
							CustomMessageEventHelper helper = (CustomMessageEventHelper) sink.Target;
							if (dwCookie == helper.GetCookie())
							{
								int advised = _newMessageHandlers.GetInvocationList().GetLength(0);
								_newMessageHandlers -= (NewMessageDelegate) sink;
								advised--;
								_log.LogInfo("EibnetTunnelingConnector::Unadvise() Cookie=" + helper.GetCookie() + " AdvisedCount=" + advised);
								helper.Clear(); // release COM object
								break;
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				_log.LogError(e);
			}
		}

		/// <summary>
		/// Returns the IID of the interface that the connection point manages connections for.
		/// </summary>
		/// <param name="pIID">ref Guid</param>
		public void GetConnectionInterface(out System.Guid pIID)
		{
			pIID = typeof(ICustomcEmiMessageEvent).GUID;
		}

		/// <summary>
		/// Returns an enumerator that can be used to enum all the current connections, 
		/// and the identifier of each connection.(NYI)
		/// </summary>
		/// <param name="ppEnum">ref IEnumConnections</param>
		public void EnumConnections(out System.Runtime.InteropServices.ComTypes.IEnumConnections ppEnum)
		{
			ppEnum = null;
			throw new System.NotSupportedException("EibnetEdi does not support CP->EnumConnections");
		}

		/// <summary>
		/// Retrieves a pointer to the IConnectionPointContainer object. Only needed for backwards compatibility.
		/// </summary>
		/// <param name="ppCPC">out</param>
		public void GetConnectionPointContainer(out System.Runtime.InteropServices.ComTypes.IConnectionPointContainer ppCPC)
		{
			ppCPC = (IConnectionPointContainer)Marshal.GetObjectForIUnknown(Marshal.GetComInterfaceForObject(this, typeof(IConnectionPointContainer)));
		}

		#endregion
		#region Private Utilities
		/// <summary>
		/// calls Marshal.ThrowExceptionForHR() with the supplied HR. This function is only for a more readable exception instead of just '(Exception from HRESULT: XYZ)'.
		/// </summary>
		/// <param name="hr"></param>
		public static void ThrowHResult(UInt32 hr)
		{
			Marshal.ThrowExceptionForHR(unchecked((int)hr));
		}

		private class CustomMessageEventHelper : EIBA.Interop.Falcon.ICustomcEmiMessageEvent
		{
			private EIBA.Interop.Falcon.ICustomcEmiMessageEvent iExternal = null;
			private IntPtr ptrComObj = IntPtr.Zero;
			private StaticLog _log = new StaticLog();

			public CustomMessageEventHelper(EIBA.Interop.Falcon.ICustomcEmiMessageEvent iExt)
			{
				iExternal = iExt;
				ptrComObj = Marshal.GetComInterfaceForObject(iExt, typeof (EIBA.Interop.Falcon.ICustomcEmiMessageEvent));
			}

			public void NewMessage(EIBA.Interop.Falcon.FalconMessage2 newVal)
			{
				try
				{
					EIBA.Interop.Falcon.ICustomcEmiMessageEvent localIface = null;
					lock (this)
					{
						// The interface is read under the lock so that a concurrent Clear cannot
						// null it between the check and the call. The call itself runs outside the
						// lock so that a slow sink does not block Clear.
						localIface = iExternal;
					}
					if (localIface != null)
						localIface.NewMessage(newVal);
				}
				catch (Exception e)
				{
					_log.LogError(e);
				}
			}

			public void Clear() // releases COM private interface pointer
			{
				lock (this)
				{
					// The pointer from GetComInterfaceForObject and the RCW are both released
					// here. Each helper therefore needs Clear exactly once.
					Marshal.Release(ptrComObj);
					ptrComObj = IntPtr.Zero;
					Marshal.ReleaseComObject(iExternal);
					iExternal = null;
				}
			}

			public int GetCookie()
			{
				// The cookie is the COM interface pointer held by the helper, truncated to 32
				// bits. It stays stable while the helper keeps that reference and becomes 0 after
				// Clear.
				return unchecked((int)ptrComObj.ToInt64());
			}
		}
		#endregion

		// +++++++++++++++++++++
		// Diagnostic Interface
		// +++++++++++++++++++++

		private void AddToDiagQueue(FalconMessage2 msg, bool bReceived)
		{
			EdiDiagnosticcEmiTelegram t = new EdiDiagnosticcEmiTelegram();
			t.ft = msg.rTime;
			// -1 and 0 are the VARIANT_BOOL values for true and false.
			t.vbReceived = bReceived ? (short) -1 : (short) 0;
			t.msg.wLength = msg.rMessage.wLength;
			// FalconMessage2 is copied by value, but cData is a shared array. Cloning it keeps the
			// queued entry from changing with later edits.
			t.msg.cData = (byte[]) msg.rMessage.cData.Clone();
			lock (lstDiagTelegrams)
			{
				// handle queue overflow
				if (lstDiagTelegrams.Count == lstDiagTelegrams.Capacity)
					lstDiagTelegrams.RemoveAt(0);
				lstDiagTelegrams.Add(t);
			}
		}

		#region "IEdicEmiDiagnostic interface implementation"
		/// <summary>
		/// Contains the size of the diagnostics queue. Note that this property is read or write able.
		///		The default value is 50. 
		/// </summary>
		public int BufferSize
		{
			get
			{
				return lstDiagTelegrams.Capacity;
			}
			set
			{
				// ArrayList throws ArgumentOutOfRangeException when the new capacity is smaller
				// than the current count. Queued telegrams are not trimmed.
				lstDiagTelegrams.Capacity = value;
			}
		}

		/// <summary>
		/// Contains the device open arguments. It is an empty string if the Open method had not been called.
		/// </summary>
		public object OpenParameters
		{
			get
			{
				return _sOpenParameters;
			}
		}

		/// <summary>
		/// Gets the messages from the queue and returns up to amount lMaxMessages FalconMessage2 structures in the memory referenced by ppMsgs
		/// </summary>
		/// <param name="lMaxMessages">max amount of messages to return</param>
		/// <param name="plMessages">returns the number of messages actually returned</param>
		/// <param name="ppMsgs">FalconMessage2 structures are returned in this unmanaged memory location</param>
		public void GetMessages(int lMaxMessages, out int plMessages, System.IntPtr ppMsgs)
		{
			plMessages = 0;
			try
			{
				lock (lstDiagTelegrams)
				{
					int n = lMaxMessages;
					if (n > lstDiagTelegrams.Count)
						n = lstDiagTelegrams.Count;
					int fmSize = Marshal.SizeOf(typeof(EdiDiagnosticcEmiTelegram));
					// The buffer is CoTaskMem and belongs to the caller, who must free it with
					// CoTaskMemFree. It is allocated and its address stored even when n is 0.
					IntPtr fm = Marshal.AllocCoTaskMem(fmSize * n);
					Marshal.WriteIntPtr(ppMsgs, fm);
					plMessages = n;
					// The newest n telegrams are returned oldest-first. For example, with 10
					// queued and lMaxMessages = 4, entries 6..9 fill slots 0..3 and are removed,
					// while entries 0..5 stay queued.
					int src = lstDiagTelegrams.Count - 1;
					// iterate in reverse order, so the newest telegrams are returned
					for (int i = n - 1; i >= 0; i--)
					{
						Marshal.StructureToPtr(lstDiagTelegrams[src], new System.IntPtr(fm.ToInt64() + i * fmSize), false);
						src--;
					}
					lstDiagTelegrams.RemoveRange(lstDiagTelegrams.Count - n, n);
				}
			}
			catch (Exception e)
			{
				_log.LogError(e);
			}
		}

		/// <summary>
		/// Removes all entries from the queue
		/// </summary>
		public void ClearMessages()
		{
			lstDiagTelegrams.Clear();
		}
		#endregion

		// Extended Diagnostic Interface Implementation (ED3)

		/// <summary>
		/// reports the usage of the EDI. >1 indicates that the edi is used by more than one application. 
		/// </summary>
		public int UsageCount
		{
			get
			{
				return _nDriverOpenedCount;
			}
		}

		/// <summary>
		/// Defines how long a message needs to be looped back in order to create a positive confirmation.
		/// </summary>
		public int ValidMessageReceiveTimeout
		{
			get
			{
				return 0;
			}
			set
			{
			}
		}

		/// <summary>
		/// Defines the maximum Read() timeout (WaitForSingleObject) 
		/// </summary>
		public int ReadIrpTimeout
		{
			get
			{
				return 0;
			}
			set
			{
			}
		}

		/// <summary>
		/// Reset BCU when used by the downloader, normally this property is readonly
		/// </summary>
		public bool RestoreLocalBCU
		{
			get
			{
				return false;
			}
			set
			{
			}
		}

		/// <summary>
		/// reports the device the cemi driver is running on 
		/// </summary>
		public EIBA.Interop.Falcon.OperatingSystem OperatingSystem
		{
			get
			{
				return EIBA.Interop.Falcon.OperatingSystem.PC;
			}
		}

		/// <summary>
		/// BCU communication. This property indicates, wether a negative confirmation is sent to the bus while updating the BCU.
		/// </summary>
		public bool AlwaysNegativeConfirm
		{
			get
			{
				return false;
			}
			set
			{
			}
		}

		/// <summary>
		/// KNX Keeply controller; This property defines, the timeout for a complete write/read access instruction.
		/// </summary>
		public int WriteIrpTimeout
		{
			get
			{
				return 0;
			}
			set
			{
			}
		}

		/// <summary>
		/// specifies if keeping alive telegrams are transmitted on the bus
		/// </summary>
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

		/// <summary>
		/// Detail info
		/// </summary>
		public string GatewayInfo
		{
			get
			{
				return null;
			}
		}

		/// <summary>
		/// timeout for write telegram reception from bcu; does not apply for keeply ip
		/// </summary>
		public int TelegramTimeout
		{
			get
			{
				return 0;
			}
			set
			{
			}
		}

		/// <summary>
		/// region property; cannot communicate anyway, no dongle fallback -> gw driver always working
		/// </summary>
		public ProtectParam ProtectPcSetGetValue
		{
			get
			{
				return ProtectParam.FALCON_DRIVER_STATUS_NORMAL;
			}
			set
			{
			}
		}

		/// <summary>
		/// internal function for test issues
		/// </summary>
		public void TestMethod()
		{
		}

		/// <summary>
		/// lifetime check can be enabled by setting LifeTimeCheck
		/// </summary>
		public LifeTimeCheck LifeTimeCheck
		{
			get
			{
				return LifeTimeCheck.ConActive;
			} set
			{
				// not necessary as ip always knows connection state.
			}
		}

		public CloseParam ResetBcuDuringClose
		{
			get
			{
				return CloseParam.CloseNoResetParam;
			}
			set
			{
			}
		}

		/// <summary>
		/// internal function for test issues
		/// </summary>
		public ControlParam FlowControl
		{
			get
			{
				return ControlParam.DefaultFlowControl;
			}
			set
			{
			}
		}

		/// <summary>
		/// timeout for answer of write instant response telegram (cEmi Confirmation) - should be less than half of the WriteIrpTimeout
		/// </summary>
		public int BcuAnswerTimeout
		{
			get
			{
				return 0;
			}
			set
			{
			}
		}

		private void Log_OnInfoLog(String sInfoLog)
		{
			_log.LogInfo(sInfoLog);
		}
		private void Log_OnErrorLog(String sErrorLog)
		{
			_log.LogError(sErrorLog);
		}

		/// <summary>
		/// This property returns the maximum APDU length for currently connected device (read from the device member KNXMaxAPDULengthOwn)
		/// </summary>
		public Int16 MaxAPDULengthSupported
		{
			get
			{
				if (_conDevMgmt == null || State != ConnectionState.ConnectionStateUp)
					ThrowHResult(FALCON_E_NOCONNECTION);
				Int16 nmaxAPDULen = 14;
				try
				{
					byte[] response = _conDevMgmt.ReadProperty(DeviceObjectType, PidMaxApduLength, 1, 1);
					// A one-byte value is at index 7. A two-byte value is big-endian at 7..8, so
					// 0x00 0xFE gives 254. Any other length, or an exception, leaves the default
					// of 14.
					if (response.Length == 8 || response.Length == 9) // can be either one byte or two byte property value -> depends on send-apdu-length
					{
						nmaxAPDULen = response[7];
						if (response.Length == 9)
						{
							nmaxAPDULen *= 256;
							nmaxAPDULen += response[8];
						}
						_log.LogInfo(String.Format("MaxAPDULen read from device {0}", nmaxAPDULen));
					}
					else
					{	
						_log.LogError("unexpected response reading max APDU len, returning fix 40");
					}
				}
				catch (Exception e)
				{
					_log.LogError(e);
				}
				return nmaxAPDULen;
			}
		}

		#region IEdicEmi Members
		DeviceWriteError IEdicEmi.Write(EIBA.Interop.Falcon.FalconMessage2 msgFalcon)
		{
			// The marshaled size tells a FalconMessage2 apart from the older FalconMessage layout.
			if (msgFalcon.cMessageLength != Convert.ToUInt16(Marshal.SizeOf(typeof(EIBA.Interop.Falcon.FalconMessage2))))
				throw new System.ArgumentException("FalconMessage not of type FalconMessage2 in cEmiEdi->Write()");

			// telegram will be buffered until important requests are handled
			lock (_localWriteLock)
			{

				cEmiTelegram telegram = new cEmiTelegram();

				try
				{
					telegram.InitializeFromcEmiFrame(msgFalcon.rMessage.wLength, msgFalcon.rMessage.cData);
					// Device property writes and description writes are answered locally and never
					// forwarded to the gateway. The caller gets its own telegram back as the local
					// confirmation, and then either a synthesized reply or nothing.
					if ((int)telegram.Service == 0xA6 /* cEmiDevicePropertyValueWriteReq */ || (int)telegram.Service == 0xAC /* cEmiDevicePropertyDescriptionWriteReq */)
					{
						// send local confirmation
						SendMessageToClient(msgFalcon, false);
						// special handling for deliver ia to newly downloaded bcus, as they do not answer any commands of our apis
						if (telegram[telegram.ServiceInformationStart] == 0x02 && telegram[ telegram.ServiceInformationStart+1] == 0x00 && telegram[telegram.ServiceInformationStart+2] == 0x4e)
						{
							// reply serial number
							telegram.Resize(telegram.Length + 2);
							telegram.Service = cEmiTelegram.cEmiService.DevicePropertyDescriptionInd;
							UInt16 serialNumber = EibnetTunnelingConnector.GetUnsignedShortFromByteArray(_conDevMgmt.ReadPropertyValues(IpParameterObjectType, PidSerialNumber, 1, 1));
							telegram[telegram.ServiceInformationStart + 3] = (byte)(serialNumber >> 8);
							telegram[telegram.ServiceInformationStart + 4] = (byte)(serialNumber & 0xff);
							SendMessageToClient(CreateFalconMessage2FromcEmiTelegram(telegram), true);
						}
						// special handling for delivery of an ia to the device
						if (telegram[telegram.ServiceInformationStart] == 0x02 && telegram[telegram.ServiceInformationStart+1] == 0x01 && telegram[telegram.ServiceInformationStart+2] == 0x17)
						{
							try
							{
								if ((int)telegram.Service == 0xa6) // write individual address
								{
									UInt16 newAddress = (UInt16)((telegram[telegram.ServiceInformationStart + 3] << 8) + telegram[telegram.ServiceInformationStart + 4]);
									UInt16 currentAddress = EibnetTunnelingConnector.GetUnsignedShortFromByteArray(_conDevMgmt.ReadPropertyValues(IpParameterObjectType, PidIndividualAddress, 1, 1));
									UInt16 numOfExtraIA = 0;
									// Reading with start index 0 returns the element count of the
									// additional-address list. The second read below uses that
									// count to fetch the list itself.
									byte[] numOfExtraIAArray = _conDevMgmt.ReadPropertyValues(IpParameterObjectType, PidAdditionalIndividualAddresses, 1, 0);
									if (numOfExtraIAArray != null && numOfExtraIAArray.Length > 0)
									{
										numOfExtraIA = EibnetTunnelingConnector.GetUnsignedShortFromByteArray(numOfExtraIAArray);
									}
									ushort[] extraIAs = new ushort[0];
									if (numOfExtraIA > 0)
									{
										extraIAs = EibnetTunnelingConnector.GetUnsignedShortArrayFromByteArray(_conDevMgmt.ReadPropertyValues(IpParameterObjectType, PidAdditionalIndividualAddresses, (int)numOfExtraIA, 1));
									}
									// The new IA is rejected when it equals the gateway's main IA
									// or any additional IA. In that case
									// FALCON_E_DEVICE_HAS_SAME_IA is thrown and no property is
									// written.
									bool iaIsInUse = currentAddress == newAddress;
									if (!iaIsInUse)
									{
										foreach (ushort n in extraIAs)
										{
											if (n == newAddress)
											{
												iaIsInUse = true;
												break;
											}
										}
									}
									if (iaIsInUse)
									{
										_log.LogError("new IA " + newAddress + " could not be set as it is already in use!");
										ThrowHResult(FALCON_E_DEVICE_HAS_SAME_IA);
									}
									// Only the address this connector was opened with is replaced.
									// If it is the main IA, PID 52 element 1 is written. Otherwise
									// the matching slot in the additional list is written.
									if (currentAddress == _lLocalIndividualAddress)
									{
										_conDevMgmt.WriteProperty(PidIndividualAddress, 1, 1, newAddress);
										_lLocalIndividualAddress = newAddress;
									}
									else
									{
										bool found = false;
										for (int i = 0; i < numOfExtraIA; i++)
										{
											if (extraIAs[i] == _lLocalIndividualAddress)
											{
												// Property elements are 1-based, so list index i
												// maps to element 1 + i.
												_conDevMgmt.WriteProperty(PidAdditionalIndividualAddresses, 1, 1 + i, newAddress);
												_lLocalIndividualAddress = newAddress;
												found = true;
												break;
											}
										}
										if (!found)
										{
											_log.LogError("new IA " + newAddress + " could not be set as the currentIA " + _lLocalIndividualAddress + "could not be found");
											ThrowHResult(FALCON_E_DEVICE_CURRENT_IA_NOT_FOUND);
										}
									}
								}
								else
								{
									// reply the local individual address if open by the eibnet local tl edi
									telegram.Resize(telegram.Length + 2);
									telegram.Service = cEmiTelegram.cEmiService.DevicePropertyDescriptionInd;
									telegram[telegram.ServiceInformationStart + 3] = (byte)(_lLocalIndividualAddress >> 8);
									telegram[telegram.ServiceInformationStart + 4] = (byte)(_lLocalIndividualAddress & 0xff);
									SendMessageToClient(CreateFalconMessage2FromcEmiTelegram(telegram), true);
								}
								return DeviceWriteError.DevErrorNoError;
							}
							catch (Exception e)
							{
								_log.LogError(e);
								// A COMException from ThrowHResult passes through here and is
								// rethrown again by the outer catch. Any other exception falls
								// through to the negative confirmation and DevErrorNotOpen.
								throw;
							}
						}
						// any other services don't need a reply from our side as the gateway api takes care of this
						_log.LogInfo("telegram ignored");
					}
					else
					{
						if (telegram.Service == cEmiTelegram.cEmiService.LDataReq || telegram.Service == cEmiTelegram.cEmiService.LDataSystemReq)
						{
							cEmiTelegram.CControlField1 ctrl1 = telegram.Ctrl1;
							// The repeat flag is cleared on L_Data requests. msgFalcon is rebuilt
							// so that the info log and diagnostic queue show the telegram exactly
							// as it is written.
							ctrl1.RepeatFlag = false;
							telegram.Ctrl1 = ctrl1;
							msgFalcon = CreateFalconMessage2FromcEmiTelegram(telegram);
						}
						cEmiData emi = new cEmiData();
						emi.cEmiTel = telegram;

						// The confirm event is reset and the sent telegram is recorded before
						// Write. A TDataConnectedCon arriving on the receive path can then only
						// match this telegram.
						_evConfirm.Reset();
						_cemiTelSent = (cEmiTelegram)telegram.Clone();
						SendMessageToClient(msgFalcon, false);
						_conDevMgmt.Write(emi);

						// close connection and restore connection when timeout 4 secs
						if (telegram.Length == 11 && telegram.Data[telegram.ServiceInformationStart + 7] == 0x03 && telegram.Data[telegram.ServiceInformationStart + 8] == 0x80)
						{
							// After this specific 11-byte telegram the connection is dropped and
							// re-established. Connect is retried every 300 ms for up to 4000 ms,
							// and connect errors are ignored. The positive confirmation below is
							// sent even if the loop ends without a connection.
							_conDevMgmt.Disconnect();
							System.Diagnostics.Stopwatch reconnectTimer = new System.Diagnostics.Stopwatch();
							reconnectTimer.Start();
							while (_conDevMgmt.State != CEibnetIpConnection.ConnectionState.Connected
								&& reconnectTimer.ElapsedMilliseconds < 4000)
							{
								System.Threading.Thread.Sleep(300);
								try
								{
									_conDevMgmt.Connect();
								}
								catch (Exception)
								{
								}
							}
						}
						// The confirmation is built locally from the request. It does not wait for
						// the gateway's own TDataConnectedCon.
						SendConfirmToClient(telegram, true);
					}
					return DeviceWriteError.DevErrorNoError;
				}
				catch (COMException e)
				{
					_log.LogError(e);
					throw;
				}
				catch (Exception e)
				{
					_log.LogError(e);
				}
				SendConfirmToClient(telegram, false);
			} // lock (_localWriteLock)
			return DeviceWriteError.DevErrorNotOpen;
		}

		private void SendConfirmToClient(cEmiTelegram telegram, bool positiveConfirm)
		{
			cEmiTelegram cemiconfirm = (cEmiTelegram) telegram.Clone();
			cemiconfirm.Service = cEmiTelegram.cEmiService.TDataConnectedCon;
			cEmiTelegram.CControlField1 ctrl1 = cemiconfirm.Ctrl1;
			// ConfirmFlag set means an error in cEMI, so it is the inverse of positiveConfirm.
			ctrl1.ConfirmFlag = !positiveConfirm;
			cemiconfirm.Ctrl1 = ctrl1;
			SendMessageToClient(CreateFalconMessage2FromcEmiTelegram(cemiconfirm), true);
		}
		#endregion
	}
}
