/*
 * Exposes a KNXnet/IP local-download interface to COM clients by forwarding most calls to a shared
 * connector object. Connectors live in a process-wide SortedList keyed by the IPv4 address and
 * port parsed from the parameter string, each wrapped with a reference count.
 * GetConnectorForParameters creates or reuses an entry and adds a reference;
 * ReleaseConnectorFromList drops one and removes the entry at zero. Open, OpenRaw, OpenDriver or
 * GetConnector must run first to set the instance's Connector field, which the forwarding members
 * dereference directly. Short queries such as CheckCommunication and get_communicationId borrow a
 * connector and release it in a finally block.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using EIBA.Interop.Falcon;
using OperatingSystem = EIBA.Interop.Falcon.OperatingSystem;
using System.Runtime.InteropServices.ComTypes;

namespace FalconEibnetEdi
{
    [Guid("ED6C8625-5C97-4BE0-B4AB-6F1ED83E7254")]
    public class LocalDownloadEibnetEdi : IEdi, IEdiCustom3, IEdiCustom2, IEdiCustom, IEdiInfo, IConnectionPointContainer, IConnectionPoint, IEdicEmiDiagnostic, IEdiConnector, IEdiConfig, IEdicEmi
    {
        /// <summary>
        /// Pairs a connector with its number of holders; the count starts at 1 for the caller that
        /// created it.
        /// </summary>
        class RefCountedConnector
        {
            public RefCountedConnector(IEdiCustom2 con)
            {
                Connector = con;
                RefCount = 1;
            }
            public IEdiCustom2 Connector;
            public int RefCount;
        };

        /// <summary>
        /// Shared by all instances and guarded by locking the list itself. Only address and port
        /// form the key, so parameter strings differing only in NAT or TestMode share one
        /// connector.
        /// </summary>
        static SortedList lstOpenConnectors = new SortedList();

        /// <summary>
        /// The connector this instance forwards to; null until an open method or GetConnector sets
        /// it.
        /// </summary>
        IEdiCustom2 Connector = null;
        StaticLog _log = new StaticLog();

        /// <summary>
        /// Counts live instances, incremented in the constructor and decremented in the finalizer;
        /// it only feeds the trace message.
        /// </summary>
        static int refs = 0;

        public LocalDownloadEibnetEdi()
        {
            System.Threading.Interlocked.Increment(ref LocalDownloadEibnetEdi.refs);
        }

        ~LocalDownloadEibnetEdi()
        {
            System.Threading.Interlocked.Decrement(ref LocalDownloadEibnetEdi.refs);
            if (refs == 0)
            {
                System.Diagnostics.Trace.WriteLine("All Eibnet Refs removed");
            }
            Connector = null;
            _log = null;
        }

        #region IEdi Members

        /// <summary>
        /// Like the other forwarding members, this throws NullReferenceException while no connector
        /// has been obtained.
        /// </summary>
        public ConnectionState State
        {
            get
            {
                return Connector.State;
            }
        }

        public DeviceWriteError Write(FalconMessage rMessage)
        {
            return Connector.Write(rMessage);
        }

        public DeviceWriteError VariantWrite(object var)
        {
            return Connector.VariantWrite(var);
        }

        /// <summary>
        /// Takes a reference on the shared connector for the address in Parameters (which must be a
        /// string) and opens it at the requested layer. On any exception the reference just taken
        /// is returned, and the field is cleared only if that removed the shared entry; the
        /// exception is then rethrown.
        /// </summary>
        public DeviceOpenError Open(Layer eLayer, object Parameters)
        {
            _log.LogInfo("EibnetEdi::Open");
            try
            {
                // Cleared before lookup so that, if parsing throws, the catch block finds null and
                // returns no reference this call never took.
                Connector = null;
                Connector = GetConnectorForParameters((string)Parameters);
                return Connector.Open(eLayer, Parameters);
            }
            catch (Exception e)
            {
                lock (this)
                {
                    if (Connector != null)
                    {
                        if (ReleaseConnectorFromList(Connector))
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
        /// Same acquire-and-roll-back pattern as Open, calling OpenRaw on the connector.
        /// </summary>
        public DeviceOpenError OpenRaw(Layer eLayer, object Parameters)
        {
            _log.LogInfo("EibnetEdi::OpenRaw");
            try
            {
                Connector = null;
                Connector = GetConnectorForParameters((string)Parameters);
                return Connector.OpenRaw(eLayer, Parameters);
            }
            catch (Exception e)
            {
                lock (this)
                {
                    if (Connector != null)
                    {
                        if (ReleaseConnectorFromList(Connector))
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
        /// Closes the communication only when no connector in the shared list reports
        /// communicationId for these Parameters. In that case a connector for the address is
        /// borrowed (created if none exists), told to close the broken link and released in
        /// finally, which removes it again if this call created it.
        /// </summary>
        public void CloseBrokenConnection(object Parameters, int communicationId)
        {
            IEdiCustom con = null;
            try
            {
                // ask end point for any connector with this communication
                bool communicationExists = false;
                // Holding the list lock keeps entries from being added or removed during the scan;
                // connectors without IEdiCustom3 are skipped.
                lock (lstOpenConnectors)
                {
                    for (int i = 0; i < lstOpenConnectors.Count; i++)
                    {
                        RefCountedConnector refcon = (RefCountedConnector)lstOpenConnectors.GetByIndex(i);
                        if (refcon.Connector is IEdiCustom3)
                        {
                            int open_comm_id = (refcon.Connector as IEdiCustom3).
                                get_communicationId(Parameters);
                            if (open_comm_id == communicationId)
                            {
                                communicationExists = true;
                                break;
                            }
                        }
                    }
                } 

                // if no others have communicationId then we need to create a temporary connector and close
                if (!communicationExists)
                {
                    // Acquired after the scan lock is released; GetConnectorForParameters takes
                    // that lock again on its own.
                    con = GetConnectorForParameters((string)Parameters);
                    if (con is IEdiCustom3)
                    {
                        (con as IEdiCustom3).
                            CloseBrokenConnection(Parameters, communicationId);
                    }
                    
                }
            }
            catch (Exception e)
            {
                _log.LogError(e);
                throw;
            }
            finally
            {
                if (con != null)
                {
                    _log.LogInfo("EibnetEdi::CloseBrokenConnection: release connector");
                    ReleaseConnectorFromList(con);
                }
            }
        }

        /// <summary>
        /// Borrows a connector, asks it for the id and releases it in finally. Returns 0 when the
        /// connector lacks IEdiCustom3; errors are logged and rethrown.
        /// </summary>
        public int get_communicationId(object Parameters)
        {
            IEdiCustom con = null;
            int communicationId = 0;
            try
            {
                con = GetConnectorForParameters((string)Parameters);
                if (con is IEdiCustom3)
                {
                    communicationId = (con as IEdiCustom3).
                        get_communicationId(Parameters);
                }

            }
            catch (Exception e)
            {
                _log.LogError(e);
                throw;
            }
            finally
            {
                if (con != null)
                {
                    _log.LogInfo("EibnetEdi::get_communicationId: release connector");
                    ReleaseConnectorFromList(con);
                }
            }

            return communicationId;
        }

        /// <summary>
        /// The reference is returned in finally, so the shared count drops even when Close throws.
        /// </summary>
        public void Close()
        {
            _log.LogInfo("EibnetEdi::Close()");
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
        /// Same acquire-and-roll-back pattern as Open; the driver's result comes back through
        /// eError.
        /// </summary>
        public void OpenDriver(object Parameters, ref DeviceOpenError eError)
        {
            _log.LogInfo("EibnetEdi::OpenDriver");
            try
            {
                Connector = null;
                Connector = GetConnectorForParameters((string)Parameters);
                Connector.OpenDriver(Parameters, ref eError);
            }
            catch (Exception e)
            {
                lock (this)
                {
                    if (Connector != null)
                    {
                        if (ReleaseConnectorFromList(Connector))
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
        /// As with Close, the reference is returned whether or not CloseDriver succeeds.
        /// </summary>
        public void CloseDriver()
        {
            _log.LogInfo("EibnetEdi::CloseDriver");
            try
            {
                Connector.CloseDriver();
            }
            finally
            {
                ReleaseConnectorFromList(Connector);
            }
        }

        #endregion

        private static IEdiCustom2 GetConnectorForParameters(string Parameters)
        {
            //
            // check those parameters
            //
            bool natMode = false;
            int testMode = 0;
            Knx.EibnetIp.Types.CIpv4Hpai ipAndPort = CommonEibnetConnector.CheckOpenParams(Parameters, ref natMode, ref testMode);

            IEdiCustom2 connector = null;
            RefCountedConnector pair = null;
            lock (lstOpenConnectors)
            {
                // The SortedList indexer returns null for a missing key instead of throwing.
                pair = (RefCountedConnector)lstOpenConnectors[ipAndPort];
                if (pair == null)
                {
                    connector = new EibnetLocalDownloadConnector();
                    lstOpenConnectors.Add(ipAndPort, new RefCountedConnector(connector));
                }
                else
                {
                    connector = pair.Connector;
                    pair.RefCount++;
                }
            }
            return connector;
        }

        /// <summary>
        /// Linear scan comparing with Equals; only the first match is decremented. Returns true
        /// only when this call removed the entry; a connector not in the list leaves it unchanged
        /// and returns false.
        /// </summary>
        private static bool ReleaseConnectorFromList(IEdiCustom con)
        {
            bool ret = false;
            lock (lstOpenConnectors)
            {
                for (int i = 0; i < lstOpenConnectors.Count; i++)
                {
                    RefCountedConnector pair = (RefCountedConnector)lstOpenConnectors.GetByIndex(i);
                    if (pair.Connector.Equals(con))
                    {
                        pair.RefCount--;
                        if (pair.RefCount == 0)
                        {
                            lstOpenConnectors.RemoveAt(i);
                            ret = true;
                        }
                        break; // break out of loop
                    }
                } 
            }
            return ret;
        }

        #region IEdiCustom Members

        /// <summary>
        /// Returns one reference for the current Connector without closing it; the field keeps its
        /// value.
        /// </summary>
        public void ReleaseConnector()
        {
            _log.LogInfo("EibnetEdi::ReleaseConnector()");
            ReleaseConnectorFromList(Connector);
        }

        public object ConfigInterface
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Borrows a connector for one check and releases it in finally. Monitor locks are
        /// re-entrant, so the nested lock in GetConnectorForParameters does not block, but other
        /// threads cannot change the list while the check runs. Exceptions propagate after the
        /// release; otherwise the connector's flags replace the uncertain default.
        /// </summary>
        public CommunicationFlags CheckCommunication(object Parameters)
        {
            IEdiCustom con = null;
            CommunicationFlags ret =
                CommunicationFlags.CF_COMMUNICATION_UNCERTAIN;
            _log.LogInfo("EibnetEdi::CheckCommunication");
            try
            {
                lock (lstOpenConnectors)
                {
                    _log.LogInfo(
                        "EibnetEdi::CheckCommunication get connection for parameters = " + (string)Parameters);
                    con = GetConnectorForParameters((string)Parameters);
                    _log.LogInfo(
                        "EibnetEdi::CheckCommunication: got connector, checking communication");
                    ret = con.CheckCommunication(Parameters);
                    _log.LogInfo(
                        "EibnetEdi::CheckCommunication: flags = " + ret.ToString());
                }
            }
            finally
            {
                if (con != null)
                {
                    _log.LogInfo("EibnetEdi::CheckCommunication: release connector");
                    ReleaseConnectorFromList(con);
                }
                else
                {
                    _log.LogInfo("EibnetEdi::CheckCommunication: no connector!");
                }
            }
            _log.LogInfo("EibnetEdi::CheckCommunication: flags = " + ret.ToString());
            return ret;
        }

        public Layer Layer
        {
            get
            {
                return Connector.Layer;
            }
        }

        public void RequestAsyncLifeTimeInfo()
        {
            Connector.RequestAsyncLifeTimeInfo();
        }

        /// <summary>
        /// Adds a reference to the shared entry; ReleaseConnector, Close or CloseDriver gives it
        /// back. The cast throws InvalidCastException if the connector is not an IEdiConnector.
        /// </summary>
        public IEdiConnector GetConnector(object Parameters)
        {
            Connector = GetConnectorForParameters((string)Parameters);
            return (IEdiConnector)Connector;
        }

        #endregion

        #region IEdiInfo Members

        public int LocalIndividualAddress
        {
            get
            {
                return Connector.LocalIndividualAddress;
            }
        }

        /// <summary>
        /// Fixed identity values that do not depend on the connector.
        /// </summary>
        public EdiUsageType UsageType
        {
            get
            {
                return EdiUsageType.DL_DOWN;
            }
        }

        public string Description
        {
            get
            {
                return "KNXnet/IP";
            }
        }

        public EdiType Type
        {
            get
            {
                return EdiType.DL_EIBNETIPEDI;
            }
        }
        #endregion

        #region IEdiCustom Members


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

        #endregion

        #region IConnectionPointContainer Members

        /// <summary>
        /// Connection-point calls forward to the shared connector, so sinks advised through any
        /// instance using the same address and port attach to that one object.
        /// </summary>
        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum)
        {
            ((IConnectionPointContainer)Connector).
                EnumConnectionPoints(out ppEnum);
        }

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            ((IConnectionPointContainer)Connector).
                FindConnectionPoint(ref riid, out ppCP);
        }

        #endregion

        #region IConnectionPoint Members

        public void Advise(object pUnkSink, out int pdwCookie)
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

        #endregion

        #region IEdicEmiDiagnostic Members

        /// <summary>
        /// Goes through the connector's IEdiDiagnostic interface, so buffer size and captured
        /// messages are shared by every holder of that connector.
        /// </summary>
        public int BufferSize
        {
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

        #endregion

        #region IEdiConnector Members

        /// <summary>
        /// The connector's own usage count, separate from the RefCount kept in the shared list.
        /// </summary>
        public int UsageCount
        {
            get { return ((IEdiConnector)Connector).UsageCount; }
        }

        #endregion

        #region IEdiDiagnostic Members - not used
        /// <summary>
        /// Settings in this region are fixed: getters return constants and setters discard the
        /// value without reaching the connector.
        /// </summary>
        public int ValidMessageReceiveTimeout
        {
            get
            {
                return 0;
            }
            set { }
        }

        public int ReadIrpTimeout
        {
            get
            {
                return 0;
            }
            set { }
        }

        public bool RestoreLocalBCU
        {
            get
            {
                return false;
            }
            set { }
        }

        public OperatingSystem OperatingSystem
        {
            get { return OperatingSystem.OS_WINDOWS; }
        }

        public bool AlwaysNegativeConfirm
        {
            get { return false; }
            set { }
        }

        public int WriteIrpTimeout
        {
            get
            {
                return 0;
            }
            set { }
        }

        public bool SendDummyMessages
        {
            get
            {
                return false;
            }
            set { }
        }

        public string GatewayInfo
        {
            get { return null; }
        }


        public int TelegramTimeout
        {
            get
            {
                return 0;
            }
            set { }
        }

        public ProtectParam ProtectPcSetGetValue
        {
            get
            {
                return ProtectParam.SET_GET_PROTECT_DEFAULT;
            }
            set { }
        }
        public void TestMethod() { }

        public LifeTimeCheck LifeTimeCheck
        {
            get
            {
                return LifeTimeCheck.EIBA_LIFETIME_CHECK_ON;
            }
            set { }
        }

        public CloseParam ResetBcuDuringClose
        {
            get
            {
                return CloseParam.DISABLE_BCU_RESET_ON_CLOSE;
            }
            set { }
        }

        public ControlParam FlowControl
        {
            get
            {
                return ControlParam.FLOW_CONTROL_ON;
            }
            set { }
        }
        public int BcuAnswerTimeout
        {
            get
            {
                return 0;
            }
            set { }
        }
        #endregion


        #region IEdicEmi Members

        public short MaxAPDULengthSupported
        {
            get { return ((IEdicEmi)Connector).MaxAPDULengthSupported; }
        }

        /// <summary>
        /// Explicit implementation for the FalconMessage2 form; IEdi.Write still handles
        /// FalconMessage.
        /// </summary>
        DeviceWriteError IEdicEmi.Write(FalconMessage2 rMessage)
        {
            return ((IEdicEmi)Connector).Write(rMessage);
        }

        #endregion
    }
}
