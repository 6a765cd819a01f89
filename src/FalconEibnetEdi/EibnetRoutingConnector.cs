/*
 * Bridges a KNXnet/IP routing connection to COM clients through the Falcon EDI interfaces. Open
 * and OpenRaw parse the connection string and call EstablishConnection, which counts opens,
 * creates one CRoutingConnection, loads the local individual address from an XML settings file and
 * starts a background sink thread; Close lowers the count and tears everything down at zero.
 * Incoming routing indications pass through OnRoutingIndication, are wrapped as FalconMessage2 and
 * queued by SendMessageToClient, and the sink thread hands that queue to the NewMessage delegate
 * that Advise and Unadvise fill with COM sinks. IEdicEmi.Write answers some property requests
 * locally and forwards data requests to the network at least 20 ms apart, echoing a confirmation
 * back. A bounded diagnostic list keeps bus monitor messages for GetMessages.
 */
using System;
using System.Collections;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using Knx.EibnetIp.Types;
using Knx.EibnetIp.RoutingImpl;
using Knx.cEMI;

namespace FalconEibnetEdi
{
	public class EibnetRoutingConnector : EIBA.Interop.Falcon.IEdi, 
		EIBA.Interop.Falcon.IEdiCustom2, 
		EIBA.Interop.Falcon.IEdiCustom,
		EIBA.Interop.Falcon.IEdiInfo,
		IConnectionPointContainer,
		IConnectionPoint,
		EIBA.Interop.Falcon.IEdicEmiDiagnostic,
		EIBA.Interop.Falcon.IEdiConnector,
		EIBA.Interop.Falcon.IEdiConfig,
		EIBA.Interop.Falcon.IEdicEmi
	{
		#region members
		// default individual address
		const int DefaultIA = 0xff01;
		/// <summary>
		/// Name of the value element, under the falcon entry of the XML settings file, that holds
		/// the individual address as a decimal string; GetIAFromRegistry reads it and XMLSetValue
		/// writes it.
		/// </summary>
		const string IARegValueName = "IAforRoutingEDI";

		/// <summary>
		/// The one shared routing connection; it is set by the first successful open and cleared
		/// again by the last CloseConnection or by a failed open that purges it.
		/// </summary>
		private Knx.EibnetIp.RoutingImpl.CRoutingConnection _routingCon = null;
		/// <summary>
		/// Layer fixed by the first open; later opens must ask for the same one. It also decides
		/// whether indications are filtered (link layer) or rewritten as bus monitor frames.
		/// </summary>
		private Knx.EibnetIp.Types.TunnelingKnxLayer _routingLayer = Knx.EibnetIp.Types.TunnelingKnxLayer.LinkLayer;
		/// <summary>
		/// Taken from the OpenRaw flag on each successful open and reset on the last close; while
		/// true, a non-raw open is refused and written requests are not echoed back to clients.
		/// </summary>
		private bool _bRawMode;
		/// <summary>
		/// Source address put on outgoing frames and used to filter point-to-point frames; starts
		/// as DefaultIA and can be replaced from the settings file or by a property write.
		/// </summary>
		private int _lLocalIndividualAddress = DefaultIA;
		/// <summary>
		/// Number of outstanding successful Open/OpenRaw calls; CloseConnection tears the
		/// connection down when it reaches zero.
		/// </summary>
		private int _nOpenedCount;
		private string _sOpenParameters;
		/// <summary>
		/// Holds a clone of the most recent data request passed to IEdicEmi.Write.
		/// </summary>
		private cEmiTelegram _cemiTelSent;
		/// <summary>
		/// Fixed size of every cData buffer this class allocates; wLength says how many of those
		/// bytes are in use.
		/// </summary>
		private const int MaxcEmiTelegramLength = 0x200;
		
		/// <summary>
		/// Set after each enqueue so the sink thread wakes up and empties lstTelegramsToEvent.
		/// </summary>
		private AutoResetEvent evClientSink = new AutoResetEvent(false);
		/// <summary>
		/// Second wait handle of the sink thread; setting it makes WaitAny return index 1, which
		/// ends the thread's loop.
		/// </summary>
		private AutoResetEvent evClientSinkThreadEndEvent = new AutoResetEvent(false);
		/// <summary>
		/// Messages waiting for delivery by the sink thread; the Synchronized wrapper makes each
		/// single Add or RemoveAt atomic between producers and that thread.
		/// </summary>
		private ArrayList lstTelegramsToEvent = ArrayList.Synchronized(new ArrayList());
		/// <summary>
		/// Null whenever no sink thread is running; EstablishConnection creates it and
		/// CloseConnection joins it and clears it.
		/// </summary>
		private Thread threadClientSink = null;
		private StaticLog _log = new StaticLog();
		
		public delegate void NewMessageDelegate(EIBA.Interop.Falcon.FalconMessage2 msg);
		// the only way to initialize an event being a class member
		private NewMessageDelegate _newMessageHandler = null;
		/// <summary>
		/// Rolling counter written into the bus monitor status of each generated frame; the old
		/// value is used, then it is incremented and reduced modulo 7, so the stored values cycle 0
		/// to 6.
		/// </summary>
		private byte busmonSeqCounter;

		/// <summary>
		/// HRESULTs raised through ThrowHResult. CloseConnection also throws
		/// FALCON_E_OPEN_IN_DIFFERENT_LAYER when nothing is open, and EstablishConnection treats it
		/// as the one COM error that leaves an existing connection in place.
		/// </summary>
		public const uint FALCON_E_OPEN_IN_DIFFERENT_LAYER = 0xC0042A41;   
		public const uint FALCON_E_NOCONNECTION            = 0xC0042A10;
		public const uint FALCON_E_HOST_NOT_FOUND          = 0xC0042A4C; 
		public const uint FALCON_E_BUSMONMODE_NOT_SUPPORTED_BY_EDI = 0xC0042A4B;
		public const uint FALCON_E_INVALIDOPENPARAMS               = 0xC0042A28;
		public const uint FALCON_E_LINKLAYERMODE_NOT_SUPPORTED_BY_EDI = 0xC0042A50;

		/* COM E_INVALIDARG return code */
		public const uint E_INVALIDARG = 0x80070057;

		// diagnostic window
		private const int nDefaultDiagQueueSize = 50;
		/// <summary>
		/// Diagnostic ring buffer whose Capacity is the limit exposed as BufferSize; AddToDiagQueue
		/// drops the oldest entry when Count reaches it.
		/// </summary>
		private ArrayList lstDiagTelegrams = ArrayList.Synchronized(new ArrayList(nDefaultDiagQueueSize));
		
		/// <summary>
		/// OpenDriver calls minus CloseDriver calls; State reads it only when no connection exists.
		/// </summary>
		private int _driverOpenCount;
		/// <summary>
		/// Created on first use by WriteTelegramToInfoLog.
		/// </summary>
		private SynchronizedTelegramLogWriter _telegramWriter;

		#endregion

		public EibnetRoutingConnector()
		{
		}

		#region event declarations
		/// <summary>
		/// Synchronized accessors lock on this instance, the same lock Advise and Unadvise take, so
		/// changes to the handler list never overlap.
		/// </summary>
		public event NewMessageDelegate NewMessage 
		{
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

		#endregion
		#region ClientEventSink thread

		/// <summary>
		/// Sink thread body: it waits on both events and, each time the data event fires, delivers
		/// queued messages oldest first until the queue is empty; it returns when the end event
		/// (index 1) is signalled. Client handlers therefore run on this thread, not on the network
		/// receive thread.
		/// </summary>
		private void ClientEventSinkThread()
		{
			StaticLog slog = new StaticLog();
			try
			{
				WaitHandle[] aWaitHandles = new WaitHandle[] {evClientSink, evClientSinkThreadEndEvent};
				while (WaitHandle.WaitAny(aWaitHandles) != 1)
				{
					while (lstTelegramsToEvent.Count > 0)
					{
						// Only this thread removes entries while it runs, so reading index 0 and
						// then removing index 0 take the same message.
						EIBA.Interop.Falcon.FalconMessage2 msg = (EIBA.Interop.Falcon.FalconMessage2) lstTelegramsToEvent[0];
						lstTelegramsToEvent.RemoveAt(0);
						//fire event to all advised clients
						NewMessageDelegate nv = _newMessageHandler;
						// The delegate is copied first so a concurrent Unadvise cannot clear it
						// between the check and the call; with no advised clients the message is
						// dropped, not kept.
						if (nv != null)
						{
							// The first data byte is cast to EibService only for the log line.
							EIBA.Interop.Falcon.EibService service = (EIBA.Interop.Falcon.EibService) msg.rMessage.cData[0];
							slog.LogInfo("NewMessage: " + msg.eService + "; Data[0] = " + service);
							nv(msg);
						}
					}
				}
			}
			catch (ThreadAbortException)
			{   //do nothing here, just log
				slog.LogInfo("ClientEventSinkThread aborted");
			}
			catch (Exception exc)
			{
				slog.LogError(exc);
			}
		}
		#endregion
		#region msg helper
		/// <summary>
		/// Wraps a cEMI frame in a FalconMessage2 with service BusmonReceive whatever the frame's
		/// own service is; cMessageLength is the marshalled struct size, which IEdicEmi.Write later
		/// checks. Bytes past Telegram.Length in the 0x200 buffer stay zero.
		/// </summary>
		private static EIBA.Interop.Falcon.FalconMessage2 CreateFalconMessage2FromcEmiTelegram(cEmiTelegram Telegram)
		{
			EIBA.Interop.Falcon.FalconMessage2 result = new EIBA.Interop.Falcon.FalconMessage2();
			result.cMessageLength = Convert.ToUInt16(Marshal.SizeOf(typeof (EIBA.Interop.Falcon.FalconMessage2)));
			result.eService = EIBA.Interop.Falcon.FalconService.BusmonReceive;
			result.rMessage.wLength = Convert.ToUInt16(Telegram.Length);
			result.rMessage.cData = new byte[MaxcEmiTelegramLength];
			for (int i = 0; i < Telegram.Length; ++i)
			{
				result.rMessage.cData[i] = Telegram.Data[i];
			}
			return result;
		}
		#endregion

		#region Gateway event handling sinks
		/// <summary>
		/// Handler for CRoutingConnection.OnRoutingInd. In link layer mode it drops individually
		/// addressed frames that neither come from nor go to the local address; in bus monitor mode
		/// it rewrites the frame as L_Busmon_Ind with timestamp, status and a trailing check byte,
		/// then queues an extra three-byte frame after it. Errors are logged and never passed back
		/// to the connection.
		/// </summary>
		private void OnRoutingIndication(IPEndPoint Source, cEmiTelegram Telegram)
		{
			try
			{
				// Example: with local address 0xFF01, an individually addressed frame from 0x1101
				// to 0x1102 returns here, one to 0xFF01 passes, and every group-addressed frame
				// passes.
				if (_routingLayer == Knx.EibnetIp.Types.TunnelingKnxLayer.LinkLayer)
				{
					// skip P2P group reads
					if ((Telegram.Ctrl2.AddressType == cEmiTelegram.CControlField2.eAddressType.IndividualAddress) && 
						(Telegram.DA != _lLocalIndividualAddress) && (Telegram.SA != _lLocalIndividualAddress))
					{
						return;
					}
				}
				else
				{
					//convert emi-normal indication to emi raw
					Telegram.Service = cEmiTelegram.cEmiService.L_Busmon_Ind;
					// The ushort cast keeps only the low 16 bits of the current tick count.
					Telegram.AddWordToAdditionalInfo(
						AdditionalInformation.ID.TimestampRelativeTime24BitTick,
						(ushort) DateTime.Now.Ticks);
					Telegram.AddByteToAdditionalInfo(AdditionalInformation.ID.BusmonStatusInformation,
						busmonSeqCounter++);
					// Keeps the counter within 0 to 6 for the next frame.
					busmonSeqCounter %= 7;

					// add CRC byte
					byte[] newData = new byte[Telegram.Data.Length + 1];
					Telegram.Data.CopyTo(newData, 0);
					Telegram.Data = newData;
					// The check starts at 0xFF and XORs bytes from ServiceInformationStart up to
					// Length-2; for example bytes 0x10 and 0x01 give 0xFF^0x10^0x01 = 0xEE.
					byte crc = 0xFF;
					for (int i = Telegram.ServiceInformationStart;
						i < (Telegram.Length-1);
						++i)
					{
						crc ^= Telegram[i];
					}
					newData[newData.Length -1] = crc;
				}

				// Both modes end here: the kept or rewritten frame is queued as a received
				// message.
				EIBA.Interop.Falcon.FalconMessage2 msg2 = CreateFalconMessage2FromcEmiTelegram(Telegram);
				SendMessageToClient(msg2, true);
				
				// if busmonitor layer add link layer frame ack
				if (_routingLayer == TunnelingKnxLayer.BusmonitorLayer)
				{
					// Three-byte frame with index 1 set to 0x00 and index 2 to 0xCC; it gets its
					// own timestamp and the next sequence value and is queued right after the
					// converted frame, so clients see it second.
					cEmiTelegram ack = new cEmiTelegram(0x3);
					ack.Service = cEmiTelegram.cEmiService.L_Busmon_Ind;
					ack[1] = 0x00;
					ack[2] = 0xCC;
					ack.AddWordToAdditionalInfo(
						AdditionalInformation.ID.TimestampRelativeTime24BitTick,
						(ushort) DateTime.Now.Ticks);
					ack.AddByteToAdditionalInfo(AdditionalInformation.ID.BusmonStatusInformation,
						busmonSeqCounter++);
					busmonSeqCounter %= 7;
					msg2 = CreateFalconMessage2FromcEmiTelegram(ack);
					SendMessageToClient(msg2, true);
				}
			}
			catch (Exception e)
			{
				_log.LogError(e);
			}
		}

		/// <summary>
		/// Stamps the message with the current local time as a FILETIME split into high and low 32
		/// bits, logs it when info logging is on, queues it and wakes the sink thread. Only
		/// BusmonReceive messages are also copied to the diagnostic buffer, with bReceived marking
		/// direction. The network thread and COM write calls both use this path; exceptions are
		/// logged and swallowed.
		/// </summary>
		private void SendMessageToClient(EIBA.Interop.Falcon.FalconMessage2 msgFalcon, bool bReceived)
		{
			try
			{
				long fileTime = DateTime.Now.ToFileTime();
				// ToFileTime counts 100 ns units; the shift keeps the upper 32 bits and the cast
				// below the lower 32.
				msgFalcon.rTime.dwHighDateTime = (uint) (fileTime >> 32);
				msgFalcon.rTime.dwLowDateTime = (uint) (fileTime); 

				if (_log.InfoLogOn)
				{
					WriteTelegramToInfoLog(msgFalcon);
				}

				// The item is added before Set so the woken thread finds it.
				lstTelegramsToEvent.Add(msgFalcon);
				evClientSink.Set();

				if (msgFalcon.eService == EIBA.Interop.Falcon.FalconService.BusmonReceive)
				{
					AddToDiagQueue(msgFalcon, bReceived);
				}
			}
			catch (Exception exc)
			{
				_log.LogError(exc);
			}
		}

		/// <summary>
		/// Builds an IndicationMessage whose wLength field carries the DldMessageLifetimeAemLayer1
		/// code and whose data byte 2 is AliveLayer1 or NotAliveLayer1, with the other used bytes
		/// zero. It is sent with bReceived false and, not being BusmonReceive, never reaches the
		/// diagnostic buffer.
		/// </summary>
		private void SendLifeTimeInfo(bool bConnected)
		{
			try
			{
				EIBA.Interop.Falcon.FalconMessage2 msg2 = new EIBA.Interop.Falcon.FalconMessage2();
				msg2.cMessageLength = Convert.ToUInt16(Marshal.SizeOf(typeof (EIBA.Interop.Falcon.FalconMessage2)));
				msg2.eService = EIBA.Interop.Falcon.FalconService.IndicationMessage;
				msg2.rMessage.cData = new byte[MaxcEmiTelegramLength];
				msg2.rMessage.wLength = Convert.ToByte(EIBA.Interop.Falcon.InternalMessageType.DldMessageLifetimeAemLayer1);
				msg2.rMessage.cData[0] = 0;
				msg2.rMessage.cData[1] = 0;
				if (bConnected)
				{
					msg2.rMessage.cData[2] = Convert.ToByte(EIBA.Interop.Falcon.EdiLifeTimeInfo.AliveLayer1);
				}
				else
				{
					msg2.rMessage.cData[2] = Convert.ToByte(EIBA.Interop.Falcon.EdiLifeTimeInfo.NotAliveLayer1);
				}
				msg2.rMessage.cData[3] = 0;
				msg2.rMessage.cData[4] = 0;
				msg2.rMessage.cData[5] = 0;
				SendMessageToClient(msg2, false);
			}
			catch (Exception exc)
			{
				StaticLog sl = new StaticLog();
				sl.LogError(exc);
			}
		}

		#endregion
		#region gateway handling

		/// <summary>
		/// Opens or joins the shared connection under the instance lock. A later open only raises
		/// the count and must match the current layer and not ask for non-raw while raw is active.
		/// The first open creates the connection, hooks the indication handler, sets the layer,
		/// enables it, loads the address, announces aliveness and starts the sink thread. Failures
		/// are turned into an HRESULT: a layer conflict keeps the existing state, any other error
		/// drops the connection and resets the count before rethrowing.
		/// </summary>
		private void EstablishConnection(Knx.EibnetIp.Types.CIpv4Hpai hpai, TunnelingKnxLayer Layer, bool OpenRaw, String Nic)
		{
			// parameters: addr, open
			lock(this)
			{
				try
				{
					_log.LogInfo("EibnetRoutingConnector::EstablishConnection() Address=" + hpai.IpAddress.ToString() + " Port=" + hpai.PortNumber + " OpenRaw=" + OpenRaw + " NIC = " + Nic);
					_log.LogInfo("EibnetRoutingConnector::EstablishConnection Layer = " + Layer.ToString() + ", _nOpenedCount = " + _nOpenedCount.ToString());

					// Only logged; an UNDEFINED layer still goes through the full open below.
					bool bOnlyDriverOpen = (Layer == TunnelingKnxLayer.UNDEFINED);
					if (bOnlyDriverOpen) _log.LogInfo("EibnetRoutingConnector::EstablishConnection: opening driver only, because tunneling layer is undefined.");

					if (_bRawMode && !OpenRaw)
					{
						_log.LogError("EibnetRoutingConnector::EstablishConnection Driver is open in RAW mode, therefore it cannot be opened in non-RAW mode!");
						ThrowHResult(FALCON_E_OPEN_IN_DIFFERENT_LAYER);
					}

					// Example: a second Open with the same layer moves the count from 1 to 2 and
					// returns without touching the connection.
					if (_nOpenedCount > 0)
					{
						_log.LogInfo("EibnetRoutingConnector::EstablishConnection Driver is already open (_nOpenedCount=" + _nOpenedCount.ToString() + ").");
						if (Layer != _routingLayer)
						{
							_log.LogError("EibnetRoutingConnector::EstablishConnection Current layer is " + _routingLayer + ", which is incompatible to new layer: " + Layer + "!");
							ThrowHResult(FALCON_E_OPEN_IN_DIFFERENT_LAYER);
						}

						_log.LogInfo("EibnetRoutingConnector::EstablishConnection Incrementing _nOpenedCount (" + _nOpenedCount.ToString() + "+1)");
						++_nOpenedCount;
						return;
					}

					// A connection is built only when none exists; the thread check below is
					// separate, so a sink thread still running is reused.
					if (_routingCon == null)
					{
						_log.LogInfo("EibnetRoutingConnector::EstablishConnection Creating new connection");

						IPAddress localIP =  null;
						// With an empty NIC name, or when the lookup gives null, the connection is
						// created from the parameter address alone.
						if (Nic.Length > 0)
						{
								localIP = CommonEibnetConnector.GetLocalIpAddressFromNicName(Nic);
						}
						
						if (localIP != null)
						{
							_routingCon = new CRoutingConnection(hpai.IpAddress, localIP);
						}
						else
						{
							_routingCon = new CRoutingConnection(hpai.IpAddress);
						}
						
						// The handler is attached before Enable so indications right after
						// enabling are not missed; it is detached again on failure and on the last
						// close.
						_routingCon.OnRoutingInd += new CRoutingConnection.cEmiDataHandler(this.OnRoutingIndication);

						_log.LogInfo("EibnetRoutingConnector::EstablishConnection Setting Layer to " + Layer);
						_routingLayer = Layer;

						//try to connect
						try
						{
							_log.LogInfo("EibnetRoutingConnector::EstablishConnection Connecting...");
							// Only ApplicationException from these calls is caught here and mapped
							// to FALCON_E_NOCONNECTION; other exceptions reach the outer handler,
							// which also purges the connection.
							_routingCon.Enable();
							GetIAFromRegistry();

							_log.LogInfo("EibnetRoutingConnector::EstablishConnection Sending lifetime info");
							// send lifetime info to EDI driver
							SendLifeTimeInfo(true);
						}
						catch (ApplicationException e)
						{
							_log.LogError("EibnetRoutingConnector::EstablishConnection Caught application exception on disconnect: " + e.ToString());
							_routingCon.OnRoutingInd -= new CRoutingConnection.cEmiDataHandler(this.OnRoutingIndication);
							_log.LogError(e);
							ThrowHResult(FALCON_E_NOCONNECTION);
						}
					}

					// start client event sink thread
					if (threadClientSink == null)
					{
						_log.LogInfo("EibnetRoutingConnector::EstablishConnection --> creating ClientEventSink thread");
						threadClientSink = new Thread(new ThreadStart(this.ClientEventSinkThread));
						threadClientSink.Start();
					}

					_log.LogInfo("EibnetRoutingConnector::EstablishConnection Incrementing _nOpenedCount, because bOnlyDriverOpen==false");
					// The count and raw mode change only after every step above succeeded.
					++_nOpenedCount;
					_bRawMode = OpenRaw;
				}
				catch (Exception exc)
				{
					_log.LogError(exc);

					bool bDisconnect = false;
					uint uRetVal = FALCON_E_NOCONNECTION;

					// determine retVal and bDisconnect
					if (exc.GetType() == typeof (COMException))
					{
						_log.LogInfo("Caught COM exception, rethrowing...");
						uRetVal = (uint) ((COMException) exc).ErrorCode;
						// A layer or raw-mode conflict only occurs while earlier opens hold the
						// connection, so it is left in place for them.
						if (uRetVal != FALCON_E_OPEN_IN_DIFFERENT_LAYER) bDisconnect = true;
					}
					else
					{
						bDisconnect = true;
					}
                
					// disconnect if necessary
					if (bDisconnect)
					{
						_log.LogInfo("Connection is purged (_gateway=null, nDriverOpenendCount=0)!");
						// Purging detaches the handler and clears the reference and the count; the
						// sink thread is left as it is and reused by the next open.
						if (_routingCon != null) _routingCon.OnRoutingInd -= new CRoutingConnection.cEmiDataHandler(this.OnRoutingIndication);

						_routingCon = null;
						_nOpenedCount = 0;
					}

					// throw retVal
					ThrowHResult(uRetVal);
				}
			}
		}

		/// <summary>
		/// Returns the path of Falcon.appconfig in KNX\Falcon under the user's local application
		/// data folder, creating the folder when missing. If anything throws, the error is logged
		/// and whatever sPath holds then is returned: the folder without file name, or an empty
		/// string.
		/// </summary>
		private string GetConfigFileName()
		{
			String sPath = "";

			try
			{
				sPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"KNX\Falcon\");

				if (!Directory.Exists(sPath))
				{
					_log.LogInfo("Directory does not exist: " + sPath);
					Directory.CreateDirectory(sPath);
					_log.LogInfo("Create succeeded: directory = " + sPath);
				}

				sPath = Path.Combine(sPath, @"Falcon.appconfig");
			}
			catch (Exception e)
			{
				_log.LogError("EibnetRoutingConnector::GetConfigFile: " + e.ToString());
			}


			return sPath;
		}

		string GetDefaultContent()
		{
			// Minimal skeleton with an empty falcon entry under userSettings, the node
			// GetXMLEntryTagNode looks for.
			String sContent = "<configuration><appSettings></appSettings><userSettings><entry name=\"falcon\"></entry></userSettings><usersSettings></usersSettings></configuration>";
			return sContent;
		}

		/// <summary>
		/// Replaces the document's contents with the default skeleton, puts a UTF-8 XML declaration
		/// in front and saves it over the config file, discarding what the file held. Errors are
		/// only logged, so the in-memory document may hold the default even when saving failed.
		/// </summary>
		private void CreateDefaultFile(ref XmlDocument xmlDocument)
		{
			try
			{
				_log.LogInfo("CreateDefaultFile");

				if (xmlDocument == null)
				{
					xmlDocument = new XmlDocument();
				}

				xmlDocument.LoadXml(GetDefaultContent());

				XmlDeclaration xmldecl;
				xmldecl = xmlDocument.CreateXmlDeclaration("1.0", null, null);
				xmldecl.Encoding = "UTF-8";

				XmlElement root = xmlDocument.DocumentElement;
				xmlDocument.InsertBefore(xmldecl, root);

				xmlDocument.Save(GetConfigFileName());
			}
			catch (Exception e)
			{
				_log.LogError("EibnetRoutingConnector::CreateDefaultFile: " + e.ToString());
			}
		}

		// return entry falcon
		private XmlNode GetXMLEntryTagNode(ref XmlDocument xmlDocument)
		{
			// Loads the config file into xmlDocument and falls back to the default skeleton, which
			// also rewrites the file, when the file is missing, unreadable or lacks
			// configuration/userSettings. A missing falcon entry is appended and saved; otherwise
			// the first entry named falcon is returned. Null comes back only if userSettings is
			// still absent or the second step throws.
			if (xmlDocument == null)
			{
				xmlDocument = new XmlDocument();
			}
			
			XmlTextReader reader = null;
			XmlElement xmlEntry = null;
			XmlNode xmlUserSettings = null;

			try
			{
				// check if file exists
				reader = new XmlTextReader(File.OpenRead(GetConfigFileName()));
				// External resources are not resolved while the file is read.
				reader.XmlResolver = null;
				reader.Read();
				xmlDocument.Load(reader);
               
				// check if entry exists
				xmlUserSettings = xmlDocument.SelectSingleNode("configuration/userSettings");
				if (xmlUserSettings == null)
				{
					CreateDefaultFile(ref xmlDocument);
					xmlUserSettings = xmlDocument.SelectSingleNode("configuration/userSettings");
				}
			}
			catch (FileNotFoundException)
			{	
				CreateDefaultFile(ref xmlDocument);
				xmlUserSettings = xmlDocument.SelectSingleNode("configuration/userSettings");
			}
			catch (DirectoryNotFoundException)
			{
				CreateDefaultFile(ref xmlDocument);
				xmlUserSettings = xmlDocument.SelectSingleNode("configuration/userSettings");
			}
			catch (Exception e)
			{
				_log.LogError("EibnetRoutingConnector::GetXMLEntryTagNode: " + e.ToString());

				CreateDefaultFile(ref xmlDocument);
				xmlUserSettings = xmlDocument.SelectSingleNode("configuration/userSettings");
			}
			finally
			{
				if (reader != null) reader.Close();
			}

			//check if falcon exist
			try
			{
				if (xmlUserSettings != null)
				{
					XmlNodeList xmlEntryList = xmlUserSettings.SelectNodes("entry");
					// A newly created entry has no value children, so the caller then adds the
					// address value itself.
					if (xmlUserSettings.SelectSingleNode("entry[@name='falcon']") == null)
					{
						xmlEntry = xmlDocument.CreateElement("entry");
						xmlEntry.SetAttribute("name", "falcon");
						xmlUserSettings.AppendChild(xmlEntry);
						xmlDocument.Save(GetConfigFileName());
					}
					else
					{
						foreach (XmlElement node in xmlEntryList)
						{
							if (node != null && node.GetType() ==  typeof(XmlElement) && // if is an element
								node.Attributes["name"] != null && node.Attributes["name"].Value == "falcon")
							{
								xmlEntry = node;
								break;
							}
						}	
					}
				}
			}
			catch (Exception e)
			{
				_log.LogError("EibnetRoutingConnector::Get xml entry tag node: " + e.ToString());
			}

			return xmlEntry;
		}

		// set value
		private void XMLSetValue(ref XmlDocument xmlDocument, ref XmlNode xmlEntryFalcon, string valueAttribute, string sValue)
		{
			// Finds the first value child of the falcon entry whose name attribute equals
			// valueAttribute, appending one if absent, sets its text and saves the whole document
			// to the config file. A null entry does nothing, and errors are logged, not thrown.
			// Example: IAforRoutingEDI with sValue 65281 gives <value
			// name="IAforRoutingEDI">65281</value>.
			try
			{
				if (xmlEntryFalcon != null)
				{
					XmlNode xmlValue = null; 

					XmlNodeList xmlValueList = xmlEntryFalcon.SelectNodes("value");
					if (xmlValueList != null)
					{
						foreach (XmlNode node in xmlValueList)
						{
							if (node != null && node.GetType() ==  typeof(XmlElement) && // if is an element
								node.Attributes["name"] != null && node.Attributes["name"].Value == valueAttribute)
							{
								xmlValue = node;
								break;
							}
						}
					}

					if (xmlValue == null)
					{
						XmlElement xmlElement = xmlDocument.CreateElement("value");
						xmlElement.SetAttribute("name", valueAttribute);
						xmlValue = xmlEntryFalcon.AppendChild(xmlElement);
					}

					xmlValue.InnerText = sValue;
					xmlDocument.Save(GetConfigFileName());

					_log.LogInfo("Save IA  = " + sValue);
				}
			}
			catch (Exception e)
			{
				_log.LogError("EibnetRoutingConnector::Set value: " + e.ToString());
			}
		}

		/// <summary>
		/// Reads the address from the XML settings file, parsing the IAforRoutingEDI value as a
		/// decimal integer; when no such value exists it writes the current address there. Text
		/// that int.Parse rejects throws into the catch, which logs it and keeps the current
		/// address.
		/// </summary>
		private void GetIAFromRegistry()
		{
			/* try to read IA from the configuration file */
			try
			{
				XmlDocument xmlDocument = new XmlDocument();
				XmlNode xmlEntryFalcon = GetXMLEntryTagNode(ref xmlDocument);
                
				if (xmlEntryFalcon != null)
				{
					Boolean bValueFound = false;
					XmlNodeList xmlValueList = xmlEntryFalcon.SelectNodes("value");
					if (xmlValueList != null)
					{
						foreach (XmlNode node in xmlValueList)
						{
							if (node != null && node.GetType() ==  typeof(XmlElement) && // if is an element
								node.Attributes["name"] != null && node.Attributes["name"].Value == IARegValueName)
							{
								// Example: stored text 4353 gives address 0x1101.
								_lLocalIndividualAddress = int.Parse(node.InnerText);
								bValueFound = true;
								_log.LogInfo("GetIAFromRegistry = " + _lLocalIndividualAddress);
								break;
							}
						}
					}

					if (!bValueFound)
					{
						XMLSetValue(ref xmlDocument, ref xmlEntryFalcon, IARegValueName, _lLocalIndividualAddress.ToString());
						_log.LogInfo("GetIAFromRegistry: IA not exist so save it IA = " + _lLocalIndividualAddress);
					}
				}
			}
			catch (Exception e)
			{
				_log.LogError("EibnetRoutingConnector::GetIA xml : " + e.ToString());
			}
		}

		/// <summary>
		/// Releases one open reference under the lock. At zero it detaches the handler and disables
		/// the connection, then in finally clears the reference, signals the sink thread to end,
		/// waits up to 5 s before aborting it, discards undelivered messages and resets raw mode.
		/// Closing with nothing open throws, but the outer catch logs that, so Close never reports
		/// an error to its caller.
		/// </summary>
		private void CloseConnection()
		{
			try
			{
				_log.LogInfo("EibnetRoutingConnector::CloseConnection() with OpenedCount=" + _nOpenedCount);
				lock(this)
				{
					if (_nOpenedCount == 0) ThrowHResult(FALCON_E_OPEN_IN_DIFFERENT_LAYER);

					_log.LogInfo("EibnetRoutingConnector::CloseConnection Decrementing _nOpenedCount (" + _nOpenedCount + "-1)");
					if(--_nOpenedCount == 0)
					{
						_routingCon.OnRoutingInd -= new CRoutingConnection.cEmiDataHandler(this.OnRoutingIndication);
						try
						{
							_routingCon.Disable();
							_log.LogInfo("ConGateway disconnected");
						}
						finally
						{
							_routingCon = null;
						
							_log.LogInfo("EibnetRoutingConnector::CloseConnection() terminating ClientEventSink thread");
							evClientSinkThreadEndEvent.Set();
							if (!threadClientSink.Join(5000))
							{
								_log.LogError("client event sink did not terminate, peform abort");
								threadClientSink.Abort();
							}
							_log.LogInfo("EibnetRoutingConnector::CloseConnection() ClientEventSink thread terminated (" + threadClientSink.ThreadState + ")");
							threadClientSink = null;
							// Reset after the join so a signal left from the last enqueue does not
							// wake the next sink thread at once.
							evClientSink.Reset();
							lstTelegramsToEvent.Clear();

							_bRawMode = false;
						}
					}
				}
			}
			catch (Exception e)
			{
				_log.LogError(e);
			}
		}

		#endregion

		#region 'Open' handling


		/// <summary>
		/// Opens in normal mode: CommonEibnetConnector checks the parameter string and turns it
		/// into an address and a NIC name, the layer is converted, and EstablishConnection does the
		/// rest. It returns EDISuccess or rethrows, so COM sees the HRESULT EstablishConnection
		/// raised. _sOpenParameters is overwritten even when the open then fails.
		/// </summary>
		public EIBA.Interop.Falcon.DeviceOpenError Open(EIBA.Interop.Falcon.Layer eLayer, object Parameters)
		{
			try
			{
				// Kept for OpenParameters and for IEdicEmi.Write, which parses it again for
				// address table requests.
				_sOpenParameters = (string) Parameters;
				_log.LogInfo("EibnetRoutingConnector::Open() for layer="+eLayer+" and parameters="+_sOpenParameters);
				
				//parameter check (non persistent)
				bool dummy1 = false;
				int dummy2 = 0;
				Knx.EibnetIp.Types.CIpv4Hpai hpai = 
					CommonEibnetConnector.CheckOpenParams((string) Parameters, ref dummy1, ref dummy2);
				string Nic = CommonEibnetConnector.GetNicFromConnectionString((string) Parameters);

				// establish connection
				EstablishConnection(hpai, 
					CommonEibnetConnector.ConvertLayer(eLayer),
					false,
					Nic);

				return EIBA.Interop.Falcon.DeviceOpenError.EDISuccess;
			}
			catch (Exception e)
			{
				_log.LogError(e);
				throw;
			}
		}

		/// <summary>
		/// Same as Open but passes raw mode, which stops written requests from being echoed and
		/// blocks later non-raw opens until the last close.
		/// </summary>
		public EIBA.Interop.Falcon.DeviceOpenError OpenRaw(EIBA.Interop.Falcon.Layer eLayer, object Parameters)
		{
			try
			{
				_sOpenParameters = (string)Parameters;
				_log.LogInfo("EibnetRoutingConnector::OpenRaw() for layer="+eLayer+" and parameters="+_sOpenParameters);
				
				//parameter check (non persistent)
				bool dummy1 = false;
				int dummy2 = 0;
				Knx.EibnetIp.Types.CIpv4Hpai hpai = 
					CommonEibnetConnector.CheckOpenParams((string)Parameters, ref dummy1, ref dummy2);
				string Nic = CommonEibnetConnector.GetNicFromConnectionString((string) Parameters);
				// establish connection
				EstablishConnection(hpai, 
					CommonEibnetConnector.ConvertLayer(eLayer),
					true,
					Nic);

				return EIBA.Interop.Falcon.DeviceOpenError.EDISuccess;
			}
			catch (Exception e)
			{
				_log.LogError(e);
				throw;
			}
		}

		public void Close()
		{
			_log.LogInfo("EibnetRoutingConnector::Close()");
			// close connection
			CloseConnection();
		}


		/// <summary>
		/// Counts driver opens apart from connection opens; when no enabled connection exists it
		/// reloads the address from the settings file, so LocalIndividualAddress is current before
		/// any Open. eError is left untouched.
		/// </summary>
		public void OpenDriver(object Parameters, ref EIBA.Interop.Falcon.DeviceOpenError eError)
		{
			bool bConnected;
			lock(this)
			{
				_driverOpenCount++;
				bConnected = (_routingCon != null) && (_routingCon.Enabled);

				if (!bConnected)
				{
					GetIAFromRegistry();
				}
			}
		}

		/// <summary>
		/// Decrements without a check; State only tests for a count above zero.
		/// </summary>
		public void CloseDriver()
		{			
			lock(this)
			{				
				_driverOpenCount--;
			}
		}
#endregion

		#region 'Layer' member
		/// <summary>
		/// Reports Layer1 only while a connection exists in bus monitor mode; every other case,
		/// including no connection, is Layer2.
		/// </summary>
		public EIBA.Interop.Falcon.Layer Layer
		{
			get
			{
				if (_routingCon != null)
				{
					if (_routingLayer == TunnelingKnxLayer.BusmonitorLayer) return EIBA.Interop.Falcon.Layer.Layer1;
					else return EIBA.Interop.Falcon.Layer.Layer2;
				}
				return EIBA.Interop.Falcon.Layer.Layer2;
			}
		}

		#endregion

		//implementation of IEdi

		public EIBA.Interop.Falcon.DeviceWriteError VariantWrite(Object var)//IEdi
		{
			// this is not available from EDI perspective
			throw new NotSupportedException("VariantWrite not supported by Eibnet EDI!");
		}
		#region 'EdiConfig' interface implementation

		public object ConfigInterface
		{
			get
			{
				return null;
			}
		}

		#endregion

		#region 'EdiInfo' interface implementation
		public int LocalIndividualAddress
		{
			get
			{
				return _lLocalIndividualAddress;
			}
		}

		/// <summary>
		/// The older FalconMessage format is refused; writes go through the explicit
		/// IEdicEmi.Write.
		/// </summary>
		public EIBA.Interop.Falcon.DeviceWriteError Write(EIBA.Interop.Falcon.FalconMessage msgFalcon)
		{
			throw new NotImplementedException("Write with EMI2 format not supported");
		}

		/// <summary>
		/// Appends one formatted line to the shared log writer, creating it with this instance on
		/// first use; SendMessageToClient calls it only when info logging is on.
		/// </summary>
		private void WriteTelegramToInfoLog(EIBA.Interop.Falcon.FalconMessage2 msgFalcon)
		{
			try
			{
				if (_telegramWriter == null)
				{
					_telegramWriter = new SynchronizedTelegramLogWriter(this);
				}

				_telegramWriter.Append(TelegramToLogString(msgFalcon));
			}
			catch (Exception e)
			{
				_log.LogError(e);
			}
		}

		/// <summary>
		/// Formats local time as year-month-day hour:minute:second.millisecond and a tab, then each
		/// of the first wLength data bytes as 0xNN plus a space; for example bytes 0x29 and 0x00
		/// become "0x29 0x00 " after the tab.
		/// </summary>
		private string TelegramToLogString(EIBA.Interop.Falcon.FalconMessage2 msgFalcon)
		{
			
			DateTime dt = DateTime.Now;
			String sTelegram = String.Format("{0}-{1}-{2} {3}:{4}:{5}.{6}\t", dt.Year.ToString("d4"), dt.Month.ToString("d2"), dt.Day.ToString("d2"), dt.Hour.ToString("d2"), dt.Minute.ToString("d2"), dt.Second.ToString("d2"), dt.Millisecond.ToString("d3"));

			// format telegram data as string
			byte[] data = msgFalcon.rMessage.cData;
			int len = msgFalcon.rMessage.wLength; 
			for (int i = 0; i < len; ++i)
			{
				sTelegram = sTelegram + "0x" + data[i].ToString("X2") + " ";
			}
			return sTelegram;
		}

		#endregion

		#region 'EdiCustom' interface implementation
		
		/// <summary>
		/// With a connection, Connected follows its Enabled flag; without one, a driver open count
		/// above zero is reported as Connected.
		/// </summary>
		public EIBA.Interop.Falcon.ConnectionState State
		{
			get
			{
				if (_routingCon != null)
				{
					if (_routingCon.Enabled)
					{
						return EIBA.Interop.Falcon.ConnectionState.Connected;
					}
					else
					{
						return EIBA.Interop.Falcon.ConnectionState.Disconnected;
					}
				}
				else
				{
					if (_driverOpenCount > 0)
					{
						return EIBA.Interop.Falcon.ConnectionState.Connected;
					}
					else
					{
						return EIBA.Interop.Falcon.ConnectionState.Disconnected;
					}
				}
			}
		}

		/// <summary>
		/// Reports alive only when a connection exists and is enabled.
		/// </summary>
		public void RequestAsyncLifeTimeInfo()
		{
			SendLifeTimeInfo(_routingCon != null && _routingCon.Enabled);
		}

		/// <summary>
		/// An existing connection answers from its Enabled flag, OK or Warning. Without one, a
		/// throwaway connection is built from the parameters, enabled and disabled, and OK is
		/// returned if neither throws, Error otherwise. Errors while parsing the parameters are not
		/// caught and reach the caller.
		/// </summary>
		public EIBA.Interop.Falcon.CommunicationFlags CheckCommunication(object Parameters)
		{
			_log.LogInfo("EibnetRoutingConnector::CheckCommunication");
			CRoutingConnection rc = null;
			// The reference is copied under the lock and the checks below use the copy, so a
			// concurrent close cannot clear it in between.
			lock(this)
			{
				rc = _routingCon;
			}
			if (rc != null)
			{
				_log.LogInfo("EibnetRoutingConnector::CheckCommunication: found connection with state = "+rc.Enabled);
				if (rc.Enabled)
				{
					return EIBA.Interop.Falcon.CommunicationFlags.OK;
				}
				else
				{
					return EIBA.Interop.Falcon.CommunicationFlags.Warning;
				}
			}
			// no connection found, we need to create a temp connection
			_log.LogInfo("EibnetRoutingConnector::CheckCommunication: no connection found, create temp connection");
			bool dummy1 = false;
			int dummy2 = 0;
			Knx.EibnetIp.Types.CIpv4Hpai hpai = 
				CommonEibnetConnector.CheckOpenParams((string) Parameters, ref dummy1, ref dummy2);
					
			// No NIC is applied here, unlike in EstablishConnection.
			rc = new CRoutingConnection(hpai.IpAddress);
			try
			{
				rc.Enable();
				rc.Disable();

				_log.LogInfo("EibnetRoutingConnector::CheckCommunication: Communication OK");
				return EIBA.Interop.Falcon.CommunicationFlags.OK;
			}
			catch (Exception e)
			{
				_log.LogError(e);
				return EIBA.Interop.Falcon.CommunicationFlags.Error;
			}
		}
		#endregion

		#region 'EdiCustom2' interface implementation
		
		/// <summary>
		/// Accepts only FalconMessage2, checked by comparing cMessageLength with the marshalled
		/// size. Property requests for two fixed byte patterns are answered locally and any other
		/// property request is logged and ignored. Data requests get the local source address and a
		/// cleared repeat flag, are sent as L_DataInd and echoed as L_DataCon. Other services
		/// return WriteNotAvailable, and any exception becomes E_INVALIDARG.
		/// </summary>
		EIBA.Interop.Falcon.DeviceWriteError EIBA.Interop.Falcon.IEdicEmi.Write(EIBA.Interop.Falcon.FalconMessage2 msgFalcon)
		{
			if (msgFalcon.cMessageLength != Convert.ToUInt16(Marshal.SizeOf(typeof(EIBA.Interop.Falcon.FalconMessage2))))
			{
				throw new ArgumentException("FalconMessage not of type FalconMessage2 in cEmiEdi->Write()");
			}

			EIBA.Interop.Falcon.DeviceWriteError eRetVal;

			lock (this)
			{
				try
				{
					cEmiTelegram telEmi = new cEmiTelegram();
					telEmi.InitializeFromcEmiFrame(msgFalcon.rMessage.wLength, msgFalcon.rMessage.cData);
					
					if (telEmi.Service == cEmiTelegram.cEmiService.M_PropRead_Req ||
						telEmi.Service == cEmiTelegram.cEmiService.M_PropWrite_Req)
					{
						// Outside raw mode the client's own request is first echoed into the
						// message stream.
						if (!_bRawMode) SendMessageToClient(msgFalcon, false);

						// handle .req
						// is it iOTypeID ADDITIONAL_INDIVIDUAL_ADDRESSES
						if (telEmi[telEmi.ServiceInformationStart + 0] == 0x02 && telEmi[telEmi.ServiceInformationStart + 1] == 0x00 && telEmi[telEmi.ServiceInformationStart + 2] == 0x4E)
						{
							// The reply grows the frame by two bytes, turns it into a read
							// confirmation and fills the new bytes with the fixed values below; it
							// is queued as received. Only the first three bytes are compared, so a
							// matching write request is answered the same way.
							telEmi.Resize(telEmi.Length + 2);
							telEmi.Service = cEmiTelegram.cEmiService.M_PropRead_Con;
							telEmi[telEmi.ServiceInformationStart + 3] = 0x09;
							telEmi[telEmi.ServiceInformationStart + 4] = 0x1a;
						
							// give it to the client
							SendMessageToClient(CreateFalconMessage2FromcEmiTelegram(telEmi), true);
						}

						// is it iOTypeID ADDRESS_TABLE
						if (telEmi[telEmi.ServiceInformationStart + 0] == 0x02 && telEmi[telEmi.ServiceInformationStart + 1] == 0x01 && telEmi[telEmi.ServiceInformationStart + 2] == 0x17)
						{
							//translate PWRITE ADDRESS_TABLE et al. to a Gateway command -- set IA
							bool dummy1 = false;
							int dummy2 = 0;
							Knx.EibnetIp.Types.CIpv4Hpai hpai = 
								CommonEibnetConnector.CheckOpenParams(_sOpenParameters, ref dummy1, ref dummy2);

							try
							{
								// A write takes the address from the two bytes after the three
								// compared ones, high byte first (0x11, 0x05 give 0x1105), and
								// saves it in decimal with no reply; a read gets the current
								// address appended as two bytes in the same order.
								if(telEmi.Service == cEmiTelegram.cEmiService.M_PropWrite_Req) 
								{
									// set ia
									_lLocalIndividualAddress = (telEmi[telEmi.ServiceInformationStart + 3] << 8) + telEmi[telEmi.ServiceInformationStart + 4];

									//store IA in xml
									XmlDocument xmlDocument = new XmlDocument();
									XmlNode xmlEntryFalcon = GetXMLEntryTagNode(ref xmlDocument);
                
									if (xmlEntryFalcon != null)
									{
										XMLSetValue(ref xmlDocument, ref xmlEntryFalcon, IARegValueName, _lLocalIndividualAddress.ToString());
									}
								
								}
								else
								{
									// read ia
									telEmi.Resize(telEmi.Length + 2);
									telEmi.Service = cEmiTelegram.cEmiService.M_PropRead_Con;
									telEmi[telEmi.ServiceInformationStart + 3] = (byte) (_lLocalIndividualAddress >> 8);
									telEmi[telEmi.ServiceInformationStart + 4] = (byte) _lLocalIndividualAddress;
									
									// give it to the client
									SendMessageToClient(CreateFalconMessage2FromcEmiTelegram(telEmi), true);
								}
							}
							catch (Exception exc)
							{
								_log.LogError(exc);
							}
						}

						else _log.LogInfo("telegram ignored");
						// Property requests report WriteOK whether or not they matched.
						eRetVal = EIBA.Interop.Falcon.DeviceWriteError.WriteOK;
					}
					else if (telEmi.Service == cEmiTelegram.cEmiService.L_DataRequest)
					{
						//< save telegram for comparison
						_cemiTelSent = (cEmiTelegram)telEmi.Clone();
						//> done
						
						if (!_bRawMode) SendMessageToClient(msgFalcon, false);

						// write telegram: set SA and use DataIndication for L/LRawReq services
						telEmi.SA = (ushort) _lLocalIndividualAddress;
						
						//< clear repeat flag
						cEmiTelegram.CControlField1 cct = telEmi.Ctrl1;
						cct.RepeatFlag = false;
						telEmi.Ctrl1 = cct;
						//> done

						telEmi.Service = cEmiTelegram.cEmiService.L_DataInd;
						// The routing connection gets the frame as L_DataInd with the local source
						// address; WriteToKnxIpStack spaces the sends.
						WriteToKnxIpStack(telEmi);

						// indicate confirmation to own client (which is the same in current implementation) 
						telEmi.Service = cEmiTelegram.cEmiService.L_DataCon;
						// The same modified frame, relabelled L_DataCon, is returned to clients as
						// received; it is built after the send, so nothing is queued if Write
						// throws.
						SendMessageToClient(CreateFalconMessage2FromcEmiTelegram(telEmi), true);
						eRetVal = EIBA.Interop.Falcon.DeviceWriteError.WriteOK;
					}
					else
					{
						// other services not supported
						eRetVal = EIBA.Interop.Falcon.DeviceWriteError.WriteNotAvailable;
					}
					
					return eRetVal;
				}
				catch (Exception e)
				{
					_log.LogError(e);
					ThrowHResult(E_INVALIDARG);
				}
			}

			return EIBA.Interop.Falcon.DeviceWriteError.Warning;// this should never be reached
		}

		/// <summary>
		/// Tick of the last send; set at construction, so a first write right after construction
		/// may also wait.
		/// </summary>
		private uint _lastTickCount = GetTickCount();
		private const uint _delayInMsBetweenSend = 20;

		[DllImport("kernel32.dll")]
		private static extern uint GetTickCount();

		/// <summary>
		/// Keeps sends at least 20 ms apart: if fewer ticks passed since the last one, it sleeps
		/// for the rest, e.g. 8 ms elapsed sleeps 12 ms. Unsigned subtraction stays correct across
		/// the 32-bit tick wrap. The tick is taken before Write, and callers hold the instance
		/// lock, so sends never overlap.
		/// </summary>
		private void WriteToKnxIpStack(cEmiTelegram tel)
		{
			uint tickCountVal = GetTickCount();
			if ((tickCountVal - _lastTickCount) < _delayInMsBetweenSend)
			{
				Thread.Sleep((int)(_delayInMsBetweenSend - (tickCountVal - _lastTickCount)));
			}
			_lastTickCount = GetTickCount();
			_routingCon.Write(tel);
		}

		#endregion

		#region 'EdiCustom3' interface implementation (dummies)
		public EIBA.Interop.Falcon.IEdiConnector GetConnector(object Parameters)
		{
			return null;
		}

		public void ReleaseConnector()
		{
		}

		#endregion 'EdiCustom3' interface implementation

		#region 'EdiInfo2' (2nd gen) interface properties
		public string Description
		{
			get
			{
				return "KNXnet/IP Routing";
			}
		}

		public EIBA.Interop.Falcon.EdiUsageType UsageType
		{
			get
			{
				return EIBA.Interop.Falcon.EdiUsageType.Commercial;
			}
		}

		public string ConfigObjectClsid
		{
			get
			{
				return "";
			}
		}

		public string ConfigPageClsid
		{
			get
			{
				return "";
			}
		}

		public EIBA.Interop.Falcon.EdiType Type
		{
			get
			{
				return EIBA.Interop.Falcon.EdiType.EdiInternal;
			}
		}
		#endregion

		#region implementation of 'IConnectionPoint' interface
		//<implementation of Interface "IConnectionPointContainer">
		public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum)
		{
			ppEnum = null;
			throw new System.NotSupportedException("EibnetEdi does not support CPC->EnumCPs");
		}

		/// <summary>
		/// Only the cEMI message event interface is offered, and its connection point is this
		/// object itself, fetched as a COM IConnectionPoint through its COM-callable wrapper; the
		/// extra reference from GetComInterfaceForObject is released after wrapping. Any other IID
		/// throws ArgumentException.
		/// </summary>
		public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
		{
			ppCP = null;
			//before calling the COM interface check if this CP supports the interface at all
			//this is done by checking against IID_CPSink
			if (riid == typeof(EIBA.Interop.Falcon.ICustomcEmiMessageEvent).GUID)
			{
				IntPtr pCP = Marshal.GetComInterfaceForObject(this, typeof (IConnectionPoint));
				ppCP = (IConnectionPoint) Marshal.GetObjectForIUnknown(pCP);
				Marshal.Release(pCP);
			}
			else
			{
				throw new System.ArgumentException("unsupport IID for CP");
			}
		}
		//</implementation of Interface "IConnectionPointContainer">


		//<implementation of Interface "IConnectionPoint">
		public void Advise(object pUnkSink, out int pdwCookie)
		{
			// Wraps the sink in a CustomMessageEventHelper, adds its NewMessage to the event
			// delegate and returns the sink's interface pointer, cut to 32 bits, as cookie for
			// Unadvise. The helper holds COM references until Clear. A sink that is not
			// ICustomcEmiMessageEvent fails the cast and is reported as E_INVALIDARG.
			pdwCookie = 0;
			try
			{
                lock(this)
				{
					//create an instance of CustomMessageEventHelper which is now the one that really registers for the event
					CustomMessageEventHelper cmeh = new CustomMessageEventHelper((EIBA.Interop.Falcon.ICustomcEmiMessageEvent) pUnkSink);
					_newMessageHandler += new NewMessageDelegate(cmeh.NewMessage);
					//pass the pointer to the registered COM object as cookie back to the caller
					pdwCookie = cmeh.GetCookie();
					int nAdvisedCount = _newMessageHandler.GetInvocationList().GetLength(0);
					_log.LogInfo("EibnetRoutingConnector::Advise() --> Cookie=" + cmeh.GetCookie() + " AdvisedCount=" + nAdvisedCount);
				}
			}
			catch (Exception e)
			{
                _log.LogError(e);
				//error in advise, return a defined error code to the system
				ThrowHResult(E_INVALIDARG);
			}
		}

		public void UnadviseAll()
		{
            // Releases each helper's COM references and removes its delegate; Clear runs first, so
            // a message the sink thread is about to deliver finds a null sink and is skipped.
            // Every delegate target is treated as a CustomMessageEventHelper.
            try
			{
                lock(this)
				{
					_log.LogInfo("EibnetRoutingConnector::UnadviseAll()");
					if (_newMessageHandler != null)
					{
						Delegate[] al = _newMessageHandler.GetInvocationList();
						foreach(Delegate d in al)
						{
							_log.LogInfo("EibnetRoutingConnector::UnadviseAll() --> unadvise client (Cookie=" + ((CustomMessageEventHelper) d.Target).GetCookie() + ")");
							((CustomMessageEventHelper) d.Target).Clear();
							_newMessageHandler -= (NewMessageDelegate) d;
						}
					}
				}
			}
			catch (Exception e)
			{
				_log.LogError(e);
			}
		}

		//the cookie is ptr(ICustomcEmiMessageEvent) so search for the corresponding entry in delegates list
		public void Unadvise(int dwCookie)
		{
			// Removes only the first helper whose cookie matches and then releases its COM
			// references; an unknown cookie changes nothing.
			try
			{
                lock(this)
				{
					if (_newMessageHandler != null)
					{
						Delegate[] al = _newMessageHandler.GetInvocationList();
						foreach(Delegate d in al)
						{
							CustomMessageEventHelper cmeh = (CustomMessageEventHelper) d.Target;
							//find the correct client to unadvise
							if (dwCookie == cmeh.GetCookie())
							{
								int nAdvisedCount = _newMessageHandler.GetInvocationList().GetLength(0);
								_newMessageHandler -= (NewMessageDelegate) d;
								nAdvisedCount--;
								_log.LogInfo("EibnetRoutingConnector::Unadvise() Cookie=" + cmeh.GetCookie() + " AdvisedCount=" + nAdvisedCount);
								cmeh.Clear();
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

		public void GetConnectionInterface (out Guid pIID)
		{
			pIID = typeof(EIBA.Interop.Falcon.ICustomcEmiMessageEvent).GUID;
		}

		public void EnumConnections(out IEnumConnections ppEnum)
		{
			ppEnum = null;
			throw new System.NotSupportedException("EibnetEdi does not support CP->EnumConnections");
		}

		public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC)
		{
			ppCPC = (IConnectionPointContainer) Marshal.GetObjectForIUnknown(Marshal.GetComInterfaceForObject(this, typeof (IConnectionPointContainer)));
		}

		//</implementation of interface "IConnectionPoint">

		public static void ThrowHResult (uint hr)
		{
			// Negative HRESULTs such as the FALCON_E codes make ThrowExceptionForHR throw,
			// typically a COMException carrying that ErrorCode, while E_INVALIDARG becomes an
			// ArgumentException.
			Marshal.ThrowExceptionForHR((int) hr);
		}

		#endregion 'IConnectionPoint' interface

		#region 'EdiEmiDiagnostic' interface

		// helper function copies passed msg into diagnostic message list
		// filter must be checked before!!
		private void AddToDiagQueue(EIBA.Interop.Falcon.FalconMessage2 msg, bool bReceived)
		{
			// vbReceived follows the COM VARIANT_BOOL convention, -1 for true and 0 for false;
			// cData is cloned so later changes to the message do not reach the stored copy.
			EIBA.Interop.Falcon.EdiDiagnosticcEmiTelegram newDiag = new EIBA.Interop.Falcon.EdiDiagnosticcEmiTelegram();
			newDiag.ft = msg.rTime;
			newDiag.vbReceived = (short) (bReceived ? 0xffff : 0x0000);
			// copy message (no memcpy available)
			newDiag.msg.wLength = msg.rMessage.wLength; 
			newDiag.msg.cData = (byte[]) msg.rMessage.cData.Clone();

			// finally add it to the queue
			lock (lstDiagTelegrams)
			{
				// With the default capacity of 50, the 51st message evicts the oldest, so the list
				// never grows past the size set through BufferSize.
				if (lstDiagTelegrams.Count == lstDiagTelegrams.Capacity)
				{
					lstDiagTelegrams.RemoveAt(0);
				}
				lstDiagTelegrams.Add(newDiag);
			}
		}
		public int BufferSize
		{
			get
			{
				return lstDiagTelegrams.Capacity;
			}
			set
			{
				// ArrayList throws ArgumentOutOfRangeException when the new capacity is below the
				// current Count.
				lstDiagTelegrams.Capacity = value;
			}
		}
		
		public object OpenParameters 
		{
			get
			{
				return _sOpenParameters;
			}
		}

		/// <summary>
		/// Hands out the newest min(lMaxMessages, Count) entries in a block from CoTaskMemAlloc,
		/// whose address is written to *ppMsgs and which the caller must free; they keep
		/// chronological order and leave the buffer. Example: with 5 queued and lMaxMessages 3,
		/// entries 2, 3, 4 go to slots 0, 1, 2 and entries 0, 1 remain.
		/// </summary>
		public void GetMessages(int lMaxMessages, out int plMessages, IntPtr ppMsgs)
		{
			plMessages = 0;
			try
			{
				lock (lstDiagTelegrams)
				{
					// determine number of messages to be returned
					int nMessages = lMaxMessages;
					if (nMessages > lstDiagTelegrams.Count) nMessages = lstDiagTelegrams.Count;

					// now try to allocate memory for them
					int tSize = Marshal.SizeOf(typeof (EIBA.Interop.Falcon.EdiDiagnosticcEmiTelegram));
					IntPtr memBlock = Marshal.AllocCoTaskMem(tSize * nMessages);
					Marshal.WriteIntPtr(ppMsgs, memBlock);
                    
					plMessages = nMessages;

					int lastIndex = lstDiagTelegrams.Count - 1;
					for (int i = nMessages - 1; i >= 0; --i)
					{
						Marshal.StructureToPtr((EIBA.Interop.Falcon.EdiDiagnosticcEmiTelegram) lstDiagTelegrams[lastIndex], new IntPtr(memBlock.ToInt64() + i * tSize), false);
						--lastIndex;
					}
					lstDiagTelegrams.RemoveRange(lstDiagTelegrams.Count - nMessages, nMessages);
				}
            }
			catch (Exception exception)
			{
				_log.LogError(exception);
			}
		}

		public void ClearMessages()
		{
			lstDiagTelegrams.Clear();
		}

		#endregion

		#region 'EdiInfo' interface implementation
		/// <summary>
		/// Counts outstanding Open/OpenRaw calls, not driver opens.
		/// </summary>
		public int UsageCount
		{
			get
			{
				return _nOpenedCount;
			}
		}

		/// <summary>
		/// This and the following timeout and flag properties exist for the interfaces only:
		/// getters return fixed values and setters discard their input.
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

		public EIBA.Interop.Falcon.OperatingSystem OperatingSystem
		{
			get
			{
				return EIBA.Interop.Falcon.OperatingSystem.NotSupported;
			}
		}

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

		public int WriteIrpTimeout
		{
			get
			{
				return  0;
			}
			set
			{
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

		public string GatewayInfo
		{
			get
			{
				return null;
			}
		}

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

		public EIBA.Interop.Falcon.ProtectParam ProtectPcSetGetValue
		{
			get
			{
				return EIBA.Interop.Falcon.ProtectParam.ProtectPcSetDefaultOff;
			}
			set
			{
				// do nothing
			}
		}

		public void TestMethod()
		{
			// do nothing
		}
		#endregion

		#region not implemented EdiConfig member
		/// <summary>
		/// Returns the enum default and ignores writes, as the two properties below do.
		/// </summary>
		public EIBA.Interop.Falcon.LifeTimeCheck LifeTimeCheck
		{
			get
			{
				return default(EIBA.Interop.Falcon.LifeTimeCheck);
			}
			set
			{
			}
		}

		#endregion

		#region not implemented EdiConfig1500 members
		public EIBA.Interop.Falcon.CloseParam ResetBcuDuringClose
		{
			get
			{
				return default(EIBA.Interop.Falcon.CloseParam);
			}
			set
			{
			}
		}

		public EIBA.Interop.Falcon.ControlParam FlowControl
		{
			get
			{
				return default(EIBA.Interop.Falcon.ControlParam);
			}
			set
			{
			}
		}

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
		#endregion 'EdiConfig1500' interface implementation

		private void Log_OnInfoLog(string sInfoLog)
		{
			_log.LogInfo(sInfoLog);
		}

		private void Log_OnErrorLog(string sErrorLog)
		{
			_log.LogError(sErrorLog);
		}

		/// <summary>
		/// This method can be expected to return the maximum APDU length that
		/// the Falcon stack should be able to send at once without segmentation.
		/// </summary>
		public short MaxAPDULengthSupported
		{
			get
			{
				return 240;
			}
		}

		#region CustomMessageEventHelper class

		//this class is needed to derive the 'indication event' from the external interface method
		private class CustomMessageEventHelper : EIBA.Interop.Falcon.ICustomcEmiMessageEvent
		{
			/// <summary>
			/// _iExternal is the runtime wrapper used for calls; _ptrComObj is an extra interface
			/// pointer kept as the cookie source. Clear releases both together.
			/// </summary>
			EIBA.Interop.Falcon.ICustomcEmiMessageEvent _iExternal;
			IntPtr _ptrComObj;
			StaticLog _log = new StaticLog();
			public CustomMessageEventHelper(EIBA.Interop.Falcon.ICustomcEmiMessageEvent iExt)
			{
				_iExternal = iExt;
				//save pointer to external object for later processing
				_ptrComObj = System.Runtime.InteropServices.Marshal.GetComInterfaceForObject(iExt, typeof(EIBA.Interop.Falcon.ICustomcEmiMessageEvent));
			}

			/// <summary>
			/// Runs on the sink thread; the sink is read under the lock so Clear cannot release it
			/// mid-read, then called outside the lock. Client exceptions are logged, so one failing
			/// sink neither stops the other sinks in the delegate nor ends the thread.
			/// </summary>
			public void NewMessage(EIBA.Interop.Falcon.FalconMessage2 newVal)
			{
				try
				{
					EIBA.Interop.Falcon.ICustomcEmiMessageEvent iExt = null;
					lock(this)
					{
						iExt = _iExternal;
					}
					if (iExt != null)
					{
                        iExt.NewMessage(newVal);
					}
				}
				catch (Exception e)
				{
					_log.LogError(e);
				}
			}

			public void Clear()
			{
				lock(this)
				{
					// Releases the reference from GetComInterfaceForObject and the wrapper's
					// reference; afterwards GetCookie returns 0 and NewMessage does nothing.
					Marshal.Release(_ptrComObj);
					_ptrComObj = System.IntPtr.Zero;
					Marshal.ReleaseComObject(_iExternal);
					_iExternal = null;
				}
			}

			public int GetCookie()
			{
				// In a 64-bit process the pointer is cut to its low 32 bits, so the value serves
				// only as a key compared in Unadvise.
				return unchecked((int)_ptrComObj.ToInt64());
			}
		}

		#endregion
	}
}
