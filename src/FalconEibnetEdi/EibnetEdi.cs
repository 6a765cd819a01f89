/*
 * Exposes a KNXnet/IP endpoint to Falcon EDI clients by forwarding nearly every interface call to
 * a connector object that is shared between instances. Connectors live in a static pool keyed by
 * the IP/port endpoint parsed from the open parameter string, each with a reference count.
 * GetConnectorForParameters creates or reuses a pool entry and increments its count, and
 * ReleaseConnectorFromList decrements the count and removes the entry at zero. An instance must
 * acquire a connector through Open, OpenRaw, OpenDriver or GetConnector before using forwarding
 * members, and returns it through Close, CloseDriver or ReleaseConnector. CheckCommunication,
 * get_communicationId and CloseBrokenConnection acquire and release a reference of their own.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Knx.EibnetIp.Types;
using System.Diagnostics;
using EIBA.Interop.Falcon;

namespace FalconEibnetEdi
{
   [Guid("13BEC8E3-969D-4604-83F4-5EBF418E54F6")]
   public class EibnetEdi :
      IEdi,
      IEdiCustom3,
      IEdiCustom2,
      IEdiCustom,
      IEdiInfo,
      System.Runtime.InteropServices.ComTypes.IConnectionPointContainer,
      System.Runtime.InteropServices.ComTypes.IConnectionPoint,
      IEdicEmiDiagnostic,
      IEdiConnector,
      IEdiConfig,
      IEdicEmi,
      IEdiExtendedLocalAddressManagement
   {
      /// <summary>
      /// Pairs a pooled connector with the number of current holders; the count starts at 1 because
      /// whoever creates the entry is its first holder.
      /// </summary>
      private class RefCountedConnector
      {
         public EIBA.Interop.Falcon.IEdiCustom2 Connector;
         public int RefCount;

         public RefCountedConnector(EIBA.Interop.Falcon.IEdiCustom2 con)
         {
            Connector = con;
            RefCount = 1;
         }
      }

      /// <summary>
      /// The connector this instance forwards to, which may be shared with other instances opened
      /// on the same endpoint; it is null until an open method or GetConnector assigns it, and
      /// forwarding members throw NullReferenceException while it is null.
      /// </summary>
      private EIBA.Interop.Falcon.IEdiCustom2 Connector;
      /// <summary>
      /// Shared by all instances and locked on itself; keys are CIpv4Hpai endpoints, and a
      /// SortedList without a comparer orders them through their IComparable implementation.
      /// </summary>
      private static SortedList lstOpenConnectors = new System.Collections.SortedList();
      private StaticLog _log = new StaticLog();

      /// <summary>
      /// Counts live instances: the constructor increments it and the finalizer decrements it, and
      /// it is used only for the trace message.
      /// </summary>
      private static uint refs = 0;

      //Constructor
      public EibnetEdi()
      {
         refs += 1;
      }
      ~EibnetEdi()
      {
         // The finalizer only adjusts the count and clears fields; it does not call
         // ReleaseConnectorFromList, so pooled references are returned only through Close,
         // CloseDriver or ReleaseConnector.
         refs -= 1;
         if (refs == 0)
         {
            System.Diagnostics.Trace.WriteLine("All Eibnet Refs removed");
         }
         Connector = null;
         _log = null;
      }

      #region IEdiCustom interface

      public ConnectionState State
      {
         get { return Connector.State; }
      }

      // ********************  Write Functions ************************
      public DeviceWriteError Write(FalconMessage rMessage)
      {
         return Connector.Write(rMessage);
      }

      public DeviceWriteError VariantWrite(object var)
      {
         return Connector.VariantWrite(var);
      }

      // ***************************** Function Opens  **********************
      public DeviceOpenError Open(Layer eLayer, object Parameters)
      {
         _log.LogInfo("EibnetEdi::Open");
         try
         {
            // Clearing first means that if parsing or pooling throws, the catch block sees null
            // and releases nothing on this call's behalf.
            Connector = null;
            // Parameters must be a string, otherwise the cast throws InvalidCastException, which
            // is logged and rethrown like any other failure.
            Connector = GetConnectorForParameters((string)Parameters);
            return Connector.Open(eLayer, Parameters);
         }
         catch (Exception ex)
         {
            lock (this)
            {
               if (Connector != null)
               {
                  // Returns the reference acquired above when the connector's Open fails;
                  // Connector is cleared only when that was the last reference, otherwise it still
                  // points at the connector other holders keep using.
                  if (ReleaseConnectorFromList(Connector) == true)
                  {
                     Connector = null;
                  }
               }
               
               _log.LogError(ex);
            }
            // A bare throw rethrows the original exception with its stack trace intact.
            throw;
         }
      }

      public DeviceOpenError OpenRaw(Layer eLayer, object Parameters)
      {
         _log.LogInfo("EibnetEdi::OpenRaw");
         try
         {
            // Same acquire, open and release-on-failure sequence as Open, but the connector's
            // OpenRaw is called.
            Connector = null;
            Connector = GetConnectorForParameters(((string)Parameters));
            return Connector.OpenRaw(eLayer, Parameters);
         }
         catch (Exception ex)
         {
            lock (this)
            {
               if (Connector != null)
               {
                  if (ReleaseConnectorFromList(Connector) == true)
                  {
                     Connector = null;
                  }
               }

               _log.LogError(ex);
            }
            throw;
         }
      }

      public void CloseBrokenConnection(Object Parameters, Int32 communicationId)
      {
         IEdiCustom ecCon = null;
         try
         {
            bool isOpen = false;
            // Asks every pooled connector that implements IEdiCustom3 for its communication id
            // under these parameters; a match means an open connector still owns that id, and
            // nothing is closed.
            lock (lstOpenConnectors)
            {
               for (int j = 0; j < lstOpenConnectors.Count; j++)
               {
                  EibnetEdi.RefCountedConnector rc =
                       (EibnetEdi.RefCountedConnector)lstOpenConnectors.GetByIndex(j);
                  if (rc.Connector is IEdiCustom3)
                  {
                     int cId = (rc.Connector as IEdiCustom3).get_communicationId(Parameters);
                     if (cId == communicationId)
                     {
                        isOpen = true;
                        break;
                     }
                  }
               }
            }

            // if no open connector has this id, let a connector for these parameters close it
            if (!isOpen)
            {
               // Acquires a connector for the endpoint, creating one if the pool has none; the
               // finally block releases it, so with an empty pool the entry goes from count 1 back
               // to 0 and is removed.
               ecCon = GetConnectorForParameters((string)Parameters);
               if (ecCon is IEdiCustom3)
               {
                  (ecCon as IEdiCustom3).CloseBrokenConnection(
                     Parameters, communicationId);
               }
            }
         }
         catch (Exception ex)
         {
            _log.LogError(ex);
            throw;
         }
         finally
         {
            if (ecCon != null)
            {
               _log.LogInfo("EibnetEdi::CloseBrokenConnection: release connector");
               ReleaseConnectorFromList(ecCon);
            }
         }

         return;
      }

      public Int32 get_communicationId(Object Parameters)
      {
         IEdiCustom ecCon = null;
         // Stays 0 when the pooled connector does not implement IEdiCustom3.
         Int32 cId = 0;
         try
         {
            ecCon = GetConnectorForParameters((string)Parameters);
            if (ecCon is IEdiCustom3)
            {
               cId = (ecCon as IEdiCustom3).get_communicationId(Parameters);
            }
         }
         catch (Exception ex)
         {
            _log.LogError(ex);
            throw;
         }
         finally
         {
            if (ecCon != null)
            {
               _log.LogInfo("EibnetEdi::get_communicationId: release connector");
               ReleaseConnectorFromList(ecCon);
            }
         }
         return cId;
      }

      // ***************************** Function Close/Create/Destroy ********************
      public void Close()
      {
         _log.LogInfo("EibnetEdi::Close()");
         try
         {
            // The finally block returns the pooled reference even when the connector's Close
            // throws; the Connector field itself stays set afterwards.
            Connector.Close();
         }
         finally
         {
            ReleaseConnectorFromList(Connector);
         }
      }

      public void OpenDriver(object Parameters, ref DeviceOpenError eError)
      {
         _log.LogInfo("EibnetEdi::OpenDriver");
         try
         {
            // Same pattern as Open; eError is passed by reference so the connector can report the
            // open result to the caller.
            Connector = null;
            Connector = GetConnectorForParameters((string)Parameters);
            Connector.OpenDriver(Parameters, ref eError);
         }
         catch (Exception ex)
         {
            lock (this)
            {
               if (Connector != null)
               {
                  if (ReleaseConnectorFromList(Connector) == true)
                  {
                     Connector = null;
                  }
               }

               _log.LogError(ex);
            }
            throw;
         }
      }

      public void CloseDriver()
      {
         _log.LogInfo("EibnetEdi::CloseDriver");
         try
         {
            // As in Close, the reference is released even if the connector throws.
            Connector.CloseDriver();
         }
         finally
         {
            ReleaseConnectorFromList(Connector);
         }
      }

      private static EIBA.Interop.Falcon.IEdiCustom2 GetConnectorForParameters(String Parameters)
      {
         // CheckOpenParams parses the string into an endpoint; the natMode and testMode outputs
         // are not used here.
         bool natMode = false; int testMode = 0;
         Knx.EibnetIp.Types.CIpv4Hpai ipAndPort =
              CommonEibnetConnector.CheckOpenParams(Parameters, ref natMode, ref testMode);

         EIBA.Interop.Falcon.IEdiCustom2 connector = null;
         EibnetEdi.RefCountedConnector rc = null;
         lock (lstOpenConnectors)
         {
            // The SortedList indexer returns null for a missing key, which is the cue to create a
            // new entry; two parameter strings that resolve to the same address and port share one
            // connector.
            rc = (EibnetEdi.RefCountedConnector)lstOpenConnectors[ipAndPort];
            if (rc == null)
            {
               // Every connector this pool creates is an EibnetTunnelingConnector.
               connector = new EibnetTunnelingConnector();
               lstOpenConnectors.Add(ipAndPort, new RefCountedConnector(connector));
            }
            else
            {
               connector = rc.Connector;
               rc.RefCount++;
            }
         }
         return connector;
      }

      private static bool ReleaseConnectorFromList(EIBA.Interop.Falcon.IEdiCustom con)
      {
         bool removed = false;
         lock (lstOpenConnectors)
         {
            // Searches by connector identity rather than by key, because callers hold only the
            // connector; only the first matching entry is decremented.
            for (int i = 0; i < lstOpenConnectors.Count; i++)
            {
               RefCountedConnector rc =
                  (RefCountedConnector)lstOpenConnectors.GetByIndex(i);
               // The result is true only when the count reaches zero and the entry is removed. For
               // example, a count of 2 becomes 1 and returns false, and the next call drops it to
               // 0, removes it and returns true. A connector that is not pooled, or null, changes
               // nothing and returns false.
               if (rc.Connector.Equals(con))
               {
                  --rc.RefCount;
                  if (rc.RefCount == 0)
                  {
                     lstOpenConnectors.RemoveAt(i);
                     removed = true;
                  }
                  break;
               }
            }
         }
         return removed;
      }

      public void ReleaseConnector()
      {
         _log.LogInfo("EibnetEdi::ReleaseConnector()");
         // Lets a holder that got its connector through GetConnector give the reference back.
         ReleaseConnectorFromList(Connector);
      }

      public Object ConfigInterface
      {
         get { return null; }
      }

      public CommunicationFlags CheckCommunication(Object Parameters)
      {
         IEdiCustom ecCon = null;
         // COM_OK is returned only if the connector's check succeeds; exceptions propagate with no
         // catch.
         CommunicationFlags flags = CommunicationFlags.COM_OK;
         _log.LogInfo("EibnetEdi::CheckCommunication");
         try
         {
            // The pool lock is held across acquire, check and release, and Monitor locks are
            // reentrant, so the nested locks in the helpers succeed and no other thread can change
            // the pool during the check.
            lock (lstOpenConnectors)
            {
               _log.LogInfo("EibnetEdi::CheckCommunication get connection for parameters = " + (String)Parameters);
               ecCon = GetConnectorForParameters((String)Parameters);
               _log.LogInfo("EibnetEdi::CheckCommunication: got connector, checking communication");
               flags = ecCon.CheckCommunication(Parameters);
               _log.LogInfo("EibnetEdi::CheckCommunication: flags = " + flags.ToString());
            }
         }
         finally
         {
            if (ecCon != null)
            {
               _log.LogInfo("EibnetEdi::CheckCommunication: release connector");
               ReleaseConnectorFromList(ecCon);
            }
            else
            {
               _log.LogInfo("EibnetEdi::CheckCommunication: no connector!");
            }
         }
         _log.LogInfo("EibnetEdi::CheckCommunication: flags = " + flags.ToString());
         return flags;
      }
      public EIBA.Interop.Falcon.Layer Layer
      {
         get { return Connector.Layer; }
      }

      //'IEdiCustom2
      public void RequestAsyncLifeTimeInfo()
      {
         Connector.RequestAsyncLifeTimeInfo();
      }
      #endregion

      #region IEdiInfo interface
      //'IEdiInfo
      public IEdiConnector GetConnector(Object Parameters)
      {
         // Acquires a pooled reference and stores it on this instance; the cast throws
         // InvalidCastException if the connector does not implement IEdiConnector.
         Connector = GetConnectorForParameters((string)Parameters);
         return (IEdiConnector)Connector;
      }
      public int LocalIndividualAddress
      {
         get { return Connector.LocalIndividualAddress; }
      }
      public EdiUsageType UsageType
      {
         get { return EdiUsageType.EDIT_General; }
      }
      public string Description
      {
         get { return "KNXnet/IP"; }
      }
      public EdiType Type
      {
         get { return EdiType.EDIT_Falcon; }
      }
      public string ConfigPageClsid
      {
         get { return ""; }
      }

      public string ConfigObjectClsid
      {
         get { return ""; }
      }
      #endregion

      #region IEdiConnector interface
      //'IEdiConnector
      public void EnumConnectionPoints(out System.Runtime.InteropServices.ComTypes.IEnumConnectionPoints ppEnum)
      {
         ((System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)Connector).EnumConnectionPoints(out ppEnum);
      }

      /// <summary>
      /// The connection point calls go to the shared connector, so event sinks advised through any
      /// instance on the same endpoint are attached to the same connector object.
      /// </summary>
      public void FindConnectionPoint(ref Guid riid, out System.Runtime.InteropServices.ComTypes.IConnectionPoint ppCP)
      {
         ((System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)Connector).FindConnectionPoint(ref riid, out ppCP);
      }

      public void Advise(Object pUnkSink, out int pdwCookie)
      {
         ((System.Runtime.InteropServices.ComTypes.IConnectionPoint)Connector).Advise(pUnkSink, out pdwCookie);
      }

      public void Unadvise(int dwCookie)
      {
         ((System.Runtime.InteropServices.ComTypes.IConnectionPoint)Connector).Unadvise(dwCookie);
      }

      public void GetConnectionInterface(out Guid pIID)
      {
         ((System.Runtime.InteropServices.ComTypes.IConnectionPoint)Connector).GetConnectionInterface(out pIID);
      }
      public void EnumConnections(out System.Runtime.InteropServices.ComTypes.IEnumConnections ppEnum)
      {
         ((System.Runtime.InteropServices.ComTypes.IConnectionPoint)Connector).EnumConnections(out ppEnum);
      }

      public void GetConnectionPointContainer(out System.Runtime.InteropServices.ComTypes.IConnectionPointContainer ppCPC)
      {
         ((System.Runtime.InteropServices.ComTypes.IConnectionPoint)Connector).GetConnectionPointContainer(out ppCPC);
      }
      #endregion

      #region IEdicEmiDiagnostic interface
      //'IEdicEmiDiagnostic
      public Int32 BufferSize
      {
         // Diagnostic members reach the connector through IEdiDiagnostic and throw
         // InvalidCastException if it does not implement that interface.
         get { return ((IEdiDiagnostic)Connector).BufferSize; }
         set { ((IEdiDiagnostic)Connector).BufferSize = value; }
      }
      public object OpenParameters
      {
         get { return ((IEdiDiagnostic)Connector).OpenParameters; }
      }

      public void GetMessages(int lMaxMessages, out int plMessages, System.IntPtr ppMsgs)
      {
         ((IEdiDiagnostic)Connector).GetMessages(lMaxMessages, out plMessages, ppMsgs);
      }

      public void ClearMessages()
      {
         ((IEdiDiagnostic)Connector).ClearMessages();
      }
      #endregion

      #region IediCustom2 interface
      //'IEdicCustom2
      public int UsageCount
      {
         // This is the connector's own usage count, not the RefCount kept in the pool.
         get { return ((IEdiConnector)Connector).UsageCount; }
      }
      public int ValidMessageReceiveTimeout
      {
         // This property and those below return fixed values, and their setters discard the value,
         // so setting them has no effect on the connector.
         get { return 0; }
         set { }
      }
      public int ReadIrpTimeout
      {
         get { return 0; }
         set { }
      }
      public bool RestoreLocalBCU
      {
         get { return false; }
         set { }
      }
      public EIBA.Interop.Falcon.OperatingSystem OperatingSystem
      {
         // A constant, reported whatever the host system is.
         get { return EIBA.Interop.Falcon.OperatingSystem.OS_9x; }
      }
      public bool AlwaysNegativeConfirm
      {
         get { return false; }
         set { }
      }
      public int WriteIrpTimeout
      {
         get { return 0; }
         set { }
      }
      public bool SendDummyMessages
      {
         get { return false; }
         set { }
      }
      public string GatewayInfo
      {
         get { return null; }
      }
      public int TelegramTimeout
      {
         get { return 0; }
         set { }
      }

      public ProtectParam ProtectPcSetGetValue
      {
         get { return ProtectParam.PP_DontProtectResetIdentify; }
         set { }
      }
      public void TestMethod()
      {
      }
      public LifeTimeCheck LifeTimeCheck
      {
         get { return LifeTimeCheck.LIFE_TIME_CHECK_OFF; }
         set { }
      }
      public CloseParam ResetBcuDuringClose
      {
         get { return CloseParam.CLOSE_DONT_CARE; }
         set { }
      }
      public ControlParam FlowControl
      {
         get { return ControlParam.FLOW_CONTROL_DIRECT_ANSWER; }
         set { }
      }
      public int BcuAnswerTimeout
      {
         get { return 0; }
         set { }
      }
      #endregion

      #region IEdiExtendedLocalAddressManagement interface
      /// <summary>
      /// Forwards to the connector and throws InvalidCastException if it lacks the extended address
      /// interface.
      /// </summary>
      public void SetLocalAddress(Int32 Address, Object NwkMgmt)
      {
         ((IEdiExtendedLocalAddressManagement)Connector).SetLocalAddress(Address, NwkMgmt);
      }
      #endregion

      #region IEdiCemi Interface
      public Int16 MaxAPDULengthSupported
      {
         get { return ((IEdicEmi)Connector).MaxAPDULengthSupported; }
      }
      /// <summary>
      /// Implemented explicitly so this overload, which takes a FalconMessage2, is reachable only
      /// through an IEdicEmi reference and stays separate from the public Write that takes a
      /// FalconMessage.
      /// </summary>
      DeviceWriteError IEdicEmi.Write(FalconMessage2 rMessage)
      {
         return ((IEdicEmi)Connector).Write(rMessage);
      }
      #endregion
   }
}
