/*
 * Presents a KNXnet/IP routing endpoint through the Falcon EDI COM interfaces by forwarding most
 * calls to an EibnetRoutingConnector shared between instances. Connectors sit in a static sorted
 * list keyed by the HPAI parsed from the open parameters plus the NIC from the connection string,
 * and a reference count lets instances that open the same endpoint share one connector. Open,
 * OpenRaw, OpenDriver, GetConnector and CheckCommunication take a reference from the list. Close,
 * CloseDriver, ReleaseConnector and the open failure paths give one back. Members that read
 * Connector need one of those acquiring calls first, because the field starts null.
 */
using System;
using System.Collections;		// SortedList
using System.Diagnostics;		// Trace
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Xml.Serialization;
using EIBA.Interop.Falcon;

using Knx.EibnetIp.Types;

namespace FalconEibnetEdi
{
	[Guid("1c5936c7-157a-4be5-80b0-32d349a095b6")]
	public class EibnetRoutingEdi : IEdi, IEdiCustom2, IEdiCustom, IEdiInfo, IConnectionPointContainer, 
									IConnectionPoint, IEdicEmiDiagnostic, IEdiConnector, IEdiConfig, IEdicEmi
	{
		/// <summary>
		/// Pairs a connector with the number of acquisitions holding it; the count starts at 1
		/// because the first acquirer creates the entry.
		/// </summary>
		private class RefCountedConnector
		{
			public IEdiCustom2 	Connector;
			public int	RefCount;

			public RefCountedConnector(IEdiCustom2 con)
			{
				Connector = con;
				RefCount = 1;
			}
		}

		/// <summary>
		/// Pool shared by every instance, mapping the endpoint key string to a RefCountedConnector;
		/// reads and writes of it happen under a lock on the list itself.
		/// </summary>
		static private SortedList	lstOpenConnectors = new SortedList();
		/// <summary>
		/// Count of live instances, raised in the constructor and lowered in the finalizer; it only
		/// feeds a trace message.
		/// </summary>
		static private int		refs = 0;
		/// <summary>
		/// Connector this instance currently forwards to; null until an acquiring call, so State,
		/// Write, Layer and the other forwarders throw NullReferenceException before then.
		/// </summary>
		private IEdiCustom2		Connector;
		private StaticLog		_log = new StaticLog();

		//---------------------------------------------------
		public EibnetRoutingEdi()
		{
			System.Threading.Interlocked.Increment(ref refs);
		}
		//---------------------------------------------------
		~EibnetRoutingEdi()
		{
			System.Threading.Interlocked.Decrement(ref refs);
			if (refs==0)
				Trace.WriteLine("All Eibnet Refs removed");
			Connector = null;
			_log = null;
		}

		public ConnectionState State
		{
			get{return Connector.State;}
		}

		public DeviceWriteError Write(FalconMessage rMessage)
		{
			return Connector.Write(rMessage);
		}

		public DeviceWriteError VariantWrite(object var)
		{
			return Connector.VariantWrite(var);
		}
		
		public DeviceOpenError Open(Layer eLayer, object Parameters)
		{
             		try
			{
				// Cleared before acquiring so that, if GetConnectorForParameters throws, the catch
				// block sees null and does not release an entry it never acquired.
				Connector = null;
				// The parameters must be a string; any other type throws InvalidCastException here
				// and ends in the catch block.
				Connector = GetConnectorForParameters((string)Parameters);
				return Connector.Open(eLayer,Parameters);
			}
			catch (Exception e)
			{
				lock(this)
				{
					// Acquisition succeeded but Open failed, so this instance's reference is
					// returned; the field is cleared only when that was the last reference and the
					// entry left the pool.
					if(Connector != null)
					{
						if(ReleaseConnectorFromList(Connector))
						{
							Connector = null;	
						}
					}
					_log.LogError(e);
				}
				// Rethrows the original exception with its stack trace after the rollback and
				// logging.
				throw;
			}
		}

		/// <summary>
		/// Same acquire, forward and roll back on failure sequence as Open, but calls OpenRaw on
		/// the connector.
		/// </summary>
		public DeviceOpenError OpenRaw(Layer eLayer, object Parameters)
		{
             		try
			{
                Connector = null;
                Connector = GetConnectorForParameters((string)Parameters);
                return Connector.OpenRaw(eLayer,Parameters);
			}
			catch (Exception e)
			{
				lock(this)
				{
					if(Connector != null)
					{
						if(ReleaseConnectorFromList(Connector))
						{
							Connector = null;	
						}
					}
					_log.LogError(e);
				}
				throw;
			}
		}

		/// <summary>
		/// The release runs in finally so the reference is dropped even when Close throws; the
		/// field keeps pointing at the connector afterwards.
		/// </summary>
		public void Close()
		{
			try
			{
				Connector.Close();
			}
			finally
			{	
				ReleaseConnectorFromList(Connector);
			}
		}

		/// <summary>
		/// Same acquire and rollback pattern as Open; the outcome of the driver open comes back
		/// through eError rather than a return value.
		/// </summary>
		public void OpenDriver(object Parameters, ref DeviceOpenError eError)
		{
			try
			{
				Connector = null;
				Connector = GetConnectorForParameters((string)Parameters);
				Connector.OpenDriver(Parameters, ref eError);
			}
			catch (Exception e)
			{
				lock(this)
				{
					if(Connector != null)
					{
						if(ReleaseConnectorFromList(Connector))
						{
							Connector = null;	
						}
					}
					_log.LogError(e);
				}
				throw;
			}
		}

		public void CloseDriver()
		{
			_log.LogInfo("EibnetRoutingEdi::CloseDriver");
			try
			{
				Connector.CloseDriver();
			}
			finally
			{	
				ReleaseConnectorFromList(Connector);
			}
		}

        /// <summary>
        /// Endpoints with equal keys share one connector; for example, two opens whose HPAI and NIC
        /// give the same key return the same instance, with RefCount 1 after the first and 2 after
        /// the second.
        /// </summary>
        static private IEdiCustom2 GetConnectorForParameters(string Parameters)
        {
            bool            natMode = false;
            int             testMode = 0;
            CIpv4Hpai       hpai = CommonEibnetConnector.CheckOpenParams(Parameters, ref natMode, ref testMode);
            IEdiCustom2     Connector = null;
            RefCountedConnector        refCountedConnector = null;

            // multicast dosen't matter, use generic format
            string strKey = hpai.ToString() + ";" + CommonEibnetConnector.GetNicFromConnectionString(Parameters);

            // Lookup and insert happen under one lock, so two concurrent first opens cannot both
            // add the key; SortedList.Add would throw on the duplicate.
            lock (lstOpenConnectors)
            {
                // The non-generic SortedList indexer returns null for a missing key, which selects
                // the create branch.
                refCountedConnector = (RefCountedConnector)lstOpenConnectors[strKey];
                if (refCountedConnector == null)
                {
                    Connector = new EibnetRoutingConnector();
                    lstOpenConnectors.Add(strKey, new RefCountedConnector(Connector));
                }
                else
                {
                    Connector = refCountedConnector.Connector;
                    refCountedConnector.RefCount++;
                }
            }


            Debug.WriteLine(Connector.GetType().Name + "::GetConnectorForParameters");

            return Connector;
        }

		/// <summary>
		/// Scans the pool for the first entry whose connector Equals con and decrements its count,
		/// removing the entry at zero; for example, a count of 2 returns false and becomes 1, and
		/// the next call removes it and returns true; no match returns false.
		/// </summary>
		static private bool ReleaseConnectorFromList(IEdiCustom con)
		{
			bool ret = false;
			lock(lstOpenConnectors)
			{
				int i;
				for(i=0;i<lstOpenConnectors.Count;i++)
				{
					RefCountedConnector Item;
					Item = (RefCountedConnector)lstOpenConnectors.GetByIndex(i);
					if(Item.Connector.Equals(con))
					{
						Item.RefCount--;
						if(Item.RefCount == 0)
						{
							lstOpenConnectors.RemoveAt(i);	
							ret = true;
						}
						break;
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Gives back one reference without closing the connector.
		/// </summary>
		public void ReleaseConnector()
		{
			_log.LogInfo("EibnetRoutingEdi::ReleaseConnector()");
			ReleaseConnectorFromList(Connector);		
		}

		public object ConfigInterface
		{
			get{return null;}
		}

		/// <summary>
		/// Takes a temporary reference, runs the check and releases it in finally, leaving this
		/// instance's Connector untouched. The pool lock is reentrant for this thread, so
		/// GetConnectorForParameters can lock it again. Other acquisitions and releases wait until
		/// the check ends.
		/// </summary>
		public CommunicationFlags CheckCommunication(object Parameters)
		{
			IEdiCustom 			con = null;
			CommunicationFlags	flags = CommunicationFlags.CommunicationId_Failed;

			_log.LogInfo("EibnetRoutingEdi::CheckCommunication");
			try
			{
				lock(lstOpenConnectors)
				{
					_log.LogInfo("EibnetRoutingEdi::CheckCommunication get connection for parameters = " + (string)Parameters);
                    con = GetConnectorForParameters((string)Parameters);
                    _log.LogInfo("EibnetRoutingEdi::CheckCommunication: got connector, checking communication");
					flags = con.CheckCommunication(Parameters);
					_log.LogInfo("EibnetRoutingEdi::CheckCommunication: flags = " + flags.ToString());
				}
			}
			finally
			{
				if(con != null)
				{
					_log.LogInfo("EibnetRoutingEdi::CheckCommunication: release connector");

					ReleaseConnectorFromList(con);
				}
				else
					_log.LogInfo("EibnetRoutingEdi::CheckCommunication: no connector!");
			}
			_log.LogInfo("EibnetRoutingEdi::CheckCommunication: flags = " + flags.ToString());

			return flags;
		}

		public Layer Layer
		{
			get {return Connector.Layer;}
		}

		public void RequestAsyncLifeTimeInfo()
		{
			Connector.RequestAsyncLifeTimeInfo();
		}

		/// <summary>
		/// Acquires a reference, stores it as this instance's connector and returns it cast to
		/// IEdiConnector.
		/// </summary>
		public IEdiConnector GetConnector(object Parameters)
		{
			Connector = GetConnectorForParameters((string)Parameters);
			return (IEdiConnector)Connector;
		}

		public int LocalIndividualAddress
		{
			get
			{
				return Connector.LocalIndividualAddress;
			}
		}

		/// <summary>
		/// Identity properties return fixed values that do not depend on the connector.
		/// </summary>
		public EdiUsageType UsageType
		{
			get
			{
				return EdiUsageType.EdiUsageType_BCU;
			}
		}

		public string Description
		{
			get
			{
				return "KNXnet/IP Routing";
			}
		}

		public EdiType Type
		{
			get
			{
				return EdiType.EdiType_EMI1;
			}
		}

		public string ConfigPageClsid
		{
			get
			{
                return "";
			}
		}

		public string ConfigObjectClsid
		{
			get
			{
                return "";
			}
		}
		
		/****** Eventkomponente Stuff ******/
		public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum)
		{
			((IConnectionPointContainer)Connector).EnumConnectionPoints(out ppEnum);
		}

		public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
		{
			((IConnectionPointContainer)Connector).FindConnectionPoint(ref riid, out ppCP);
		}

		/// <summary>
		/// Sinks are advised on the shared connector itself, so every instance holding that
		/// endpoint's connector reaches the same set of sinks.
		/// </summary>
		public void Advise(Object pUnkSink, out int pdwCookie)
		{
			((IConnectionPoint)Connector).Advise(pUnkSink, out pdwCookie);
		}

		public void Unadvise(int dwCookie)
		{
			((IConnectionPoint)Connector).Unadvise(dwCookie);
		}

		public void GetConnectionInterface(out Guid pIID)
		{
			((IConnectionPoint)Connector).GetConnectionInterface(out pIID);
		}


		public void EnumConnections(out IEnumConnections ppEnum)
		{
			((IConnectionPoint)Connector).EnumConnections(out ppEnum);
		}


		public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC)
		{
			((IConnectionPoint)Connector).GetConnectionPointContainer(out ppCPC);
		}

		// IEdiDiagnostic Interface

		public int BufferSize
		{
			// Diagnostic members cast the connector to IEdiDiagnostic; the cast throws
			// InvalidCastException if the connector lacks that interface.
			get
			{
				return ((IEdiDiagnostic)Connector).BufferSize;
			}
			set
			{
				((IEdiDiagnostic)Connector).BufferSize = value;
			}
		}

		public object OpenParameters
		{
			get
			{
				return ((IEdiDiagnostic)Connector).OpenParameters;
			}
		}

		public void GetMessages(int lMaxMessages, out int plMessages, IntPtr ppMsgs)
		{
			((IEdiDiagnostic)Connector).GetMessages(lMaxMessages, out plMessages, ppMsgs);
		}

		public void ClearMessages()
		{
			((IEdiDiagnostic)Connector).ClearMessages();
		}

		public int UsageCount
		{
			get
			{
				return((IEdiConnector)Connector).UsageCount;
			}
		}

		/// <summary>
		/// Configuration settings from here on ignore writes and always read back fixed defaults.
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
				return EIBA.Interop.Falcon.OperatingSystem.OperatingSystem_Other;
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
				return 0;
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

		public ProtectParam ProtectPcSetGetValue
		{
			get
			{
				return ProtectParam.ProtectParam_Disabled;
			}
			set
			{
			}
		}

		public void TestMethod()
		{
		}

		public LifeTimeCheck LifeTimeCheck
		{
			get
			{
				return LifeTimeCheck.LifeTimeCheck_Normal;
			}
			set
			{
			}
		}

		public CloseParam ResetBcuDuringClose
		{
			get
			{
				return CloseParam.CloseParam_DoNothing;
			}
			set
			{
			}
		}

		public ControlParam FlowControl
		{
			get
			{
				return ControlParam.ControlParam_Normal;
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

		/// <summary>
		/// Taken from the connector through IEdicEmi rather than held as a fixed value.
		/// </summary>
		public short MaxAPDULengthSupported
		{
			get
			{
				return ((IEdicEmi)Connector).MaxAPDULengthSupported;
			}
		}

		/// <summary>
		/// Explicit implementation for FalconMessage2, reachable only through an IEdicEmi
		/// reference; the public Write handles FalconMessage.
		/// </summary>
		DeviceWriteError IEdicEmi.Write(FalconMessage2 rMessage)
		{
			return ((IEdicEmi)Connector).Write(rMessage);
		}
	}
}
