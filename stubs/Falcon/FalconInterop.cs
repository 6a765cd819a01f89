// Plain stand-in for Falcon's interop types (EIBA.Interop.Falcon: the KNX runtime that hosts an EDI).
// Types only, so that the EDIs in src/ build: the interfaces carry just the members the project calls
// through them, the enums just the names it uses. The host program itself is not rebuilt.
using System;
using System.Runtime.InteropServices;

namespace EIBA.Interop.Falcon
{
	#region interfaces

	public interface IEdi
	{
	}

	public interface IEdiCustom
	{
		CommunicationFlags CheckCommunication(object Parameters);
	}

	public interface IEdiCustom2 : IEdiCustom
	{
		DeviceOpenError Open(Layer eLayer, object Parameters);
		DeviceOpenError OpenRaw(Layer eLayer, object Parameters);
		void Close();
		void OpenDriver(object Parameters, ref DeviceOpenError eError);
		void CloseDriver();
		DeviceWriteError Write(FalconMessage rMessage);
		DeviceWriteError VariantWrite(object var);
		ConnectionState State { get; }
		Layer Layer { get; }
		int LocalIndividualAddress { get; }
		void RequestAsyncLifeTimeInfo();
	}

	public interface IEdiCustom3
	{
		int get_communicationId(object Parameters);
		void CloseBrokenConnection(object Parameters, int communicationId);
	}

	public interface IEdiInfo
	{
	}

	public interface IEdiConfig
	{
	}

	public interface IEdiConnector
	{
		int UsageCount { get; }
	}

	public interface IEdiDiagnostic
	{
		int BufferSize { get; set; }
		object OpenParameters { get; }
		void GetMessages(int lMaxMessages, out int plMessages, IntPtr ppMsgs);
		void ClearMessages();
	}

	public interface IEdicEmiDiagnostic : IEdiDiagnostic
	{
	}

	public interface IEdicEmi
	{
		short MaxAPDULengthSupported { get; }
		DeviceWriteError Write(FalconMessage2 rMessage);
	}

	public interface IEdiExtendedLocalAddressManagement
	{
		void SetLocalAddress(int Address, object NwkMgmt);
	}

	/// <summary>the host's sink for received frames (FindConnectionPoint checks this GUID)</summary>
	[ComImport]
	[Guid("5B2D7A3E-4C1F-4E8A-9D6B-2F0C8E1A7B43")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ICustomcEmiMessageEvent
	{
		void NewMessage(FalconMessage2 newVal);
	}

	/// <summary>the host's network-management object, a COM object (SetLocalAddress casts to it and releases it)</summary>
	[ComImport]
	[Guid("8E3F1C52-6A0D-4B7E-9C24-D15A0B7E3F61")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface INetworkManagementCustom
	{
		void ReadNetworkParameter(int IndividualAddress, int Timeout, eEmiMessageCode eMessageCode, int ParameterType,
			NetworkParameterData Parameter, out int plCount, out IntPtr ppData);
	}

	[ComImport]
	[Guid("8E3F1C53-6A0D-4B7E-9C24-D15A0B7E3F61")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface INetworkManagementInternal
	{
		bool PingIndividualAddress(uint IndividualAddress);
	}

	#endregion

	#region structs

	/// <summary>a FILETIME</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct FalconTime
	{
		public uint dwLowDateTime;
		public uint dwHighDateTime;
	}

	/// <summary>a frame: its length and up to 512 bytes</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct FalconMessageData
	{
		public ushort wLength;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
		public byte[] cData;
	}

	/// <summary>a cEMI message (or an EDI-internal one, by eService) between host and EDI</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct FalconMessage2
	{
		public ushort cMessageLength;
		public FalconService eService;
		public FalconMessageData rMessage;
		public FalconTime rTime;
	}

	/// <summary>an EMI 2 message (the EDIs refuse it)</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct FalconMessage
	{
	}

	/// <summary>an entry of the diagnostic buffer</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct EdiDiagnosticcEmiTelegram
	{
		public FalconTime ft;
		public short vbReceived;
		public FalconMessageData msg;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct NetworkParameterData
	{
		public int nDataLen;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 255)]
		public byte[] rgData;
	}

	#endregion

	#region enums

	public enum FalconService
	{
		/// <summary>a cEMI frame</summary>
		EIBEMI2Data = 1,
		Msg = EIBEMI2Data,
		BusmonReceive = EIBEMI2Data,
		/// <summary>EDI-internal, e.g. lifetime</summary>
		EIBEdiInternProcessing = 2,
		Evt = EIBEdiInternProcessing,
		IndicationMessage = EIBEdiInternProcessing
	}

	/// <summary>the code of an EDI-internal message: the EDIs put it in rMessage.wLength (6 data bytes follow)</summary>
	public enum InternalMessageType
	{
		LifeTimeInfo = 6,
		RstCmdTl = LifeTimeInfo,
		DldMessageLifetimeAemLayer1 = LifeTimeInfo
	}

	/// <summary>byte 2 of a lifetime message</summary>
	public enum EdiLifeTimeInfo
	{
		eDown = 0,
		FALCON_LIFETIME_INFO_INVALID = eDown,
		NotAliveLayer1 = eDown,
		eUp = 1,
		FALCON_LIFETIME_INFO_VALID = eUp,
		AliveLayer1 = eUp
	}

	public enum Layer
	{
		/// <summary>busmonitor</summary>
		IL_SYSTEM = 1,
		R_Layer = IL_SYSTEM,
		Layer1 = IL_SYSTEM,
		/// <summary>link layer</summary>
		IL_DRIVER = 2,
		L_Layer = IL_DRIVER,
		Layer2 = IL_DRIVER,
		LayerLocalTl = 3
	}

	public enum ConnectionState
	{
		Unopened = 0,
		ConnectionStateDown = Unopened,
		Disconnected = Unopened,
		OpenConnected = 1,
		ConnectionStateUp = OpenConnected,
		Connected = OpenConnected,
		OpenUnconnected = 2,
		ConnectionStateIndeterminate = OpenUnconnected,
		DriverUnconnected = 3,
		ConnectionStateDriverOnly = DriverUnconnected
	}

	public enum CommunicationFlags
	{
		Normal = 0,
		NoError = Normal,
		OK = Normal,
		COM_OK = Normal,
		FuncTypeDrv = 1,
		NoDevice = FuncTypeDrv,
		Warning = FuncTypeDrv,
		DriverOpen = 2,
		InvalidOpen = DriverOpen,
		Error = DriverOpen,
		CF_COMMUNICATION_UNCERTAIN = 3,
		CommunicationId_Failed = 4
	}

	public enum DeviceOpenError
	{
		EDISuccess = 0,
		DevErrorNoError = EDISuccess,
		EDIErrorUnspecified = 1,
		DevErrorOther = EDIErrorUnspecified,
		DevErrorIp = 2
	}

	public enum DeviceWriteError
	{
		EDISuccess = 0,
		DevErrorNoError = EDISuccess,
		WriteOK = EDISuccess,
		Warning = 1,
		WriteNotAvailable = 2,
		DevErrorNotOpen = 3,
		EDIErrorNegConfirm = 4,
		EDIErrorCommObjFailed = 5
	}

	/// <summary>the service code of a frame (only logged)</summary>
	public enum EibService
	{
	}

	public enum EdiUsageType
	{
		EDIT_General,
		EdiUsageType_BCU,
		DL_DOWN,
		Commercial,
		EdiUsageFalcon,
		KnxTrunked
	}

	public enum EdiType
	{
		EDIT_Falcon,
		EdiType_EMI1,
		DL_EIBNETIPEDI,
		EdiInternal,
		EdiTypeDriver,
		eMainDriver
	}

	public enum OperatingSystem
	{
		OS_9x,
		OperatingSystem_Other,
		OS_WINDOWS,
		NotSupported,
		PC,
		OS_WIN2000
	}

	public enum ProtectParam
	{
		PP_DontProtectResetIdentify,
		ProtectParam_Disabled,
		SET_GET_PROTECT_DEFAULT,
		ProtectPcSetDefaultOff,
		FALCON_DRIVER_STATUS_NORMAL,
		BCUAccess_nolimit
	}

	public enum LifeTimeCheck
	{
		LIFE_TIME_CHECK_OFF,
		LifeTimeCheck_Normal,
		EIBA_LIFETIME_CHECK_ON,
		ConActive,
		NotActive
	}

	public enum CloseParam
	{
		CLOSE_DONT_CARE,
		CloseParam_DoNothing,
		DISABLE_BCU_RESET_ON_CLOSE,
		CloseNoResetParam,
		DontReset
	}

	public enum ControlParam
	{
		FLOW_CONTROL_DIRECT_ANSWER,
		ControlParam_Normal,
		FLOW_CONTROL_ON,
		DefaultFlowControl,
		Active
	}

	public enum eEmiMessageCode
	{
		e_tl_read_req
	}

	public enum eglobal
	{
		par_MEDIUM_ALL
	}

	#endregion
}
