using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using EIBA.Interop.Falcon;
using Knx.cEMI;
using Knx.EibnetIp.CoreImpl;
using Knx.EibnetIp.Types;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FalconEibnetEdi.Tests
{
	/// <summary>the device stand-in on 127.0.0.1:3671, shared by all tests</summary>
	public class DeviceFixture : IDisposable
	{
		public const string Params = "IpAddr='127.0.0.1' Port='3671'";
		/// <summary>
		/// The one device every test in the collection sees.
		/// </summary>
		public KnxDevice.Device Device;

		public DeviceFixture()
		{
			Device = new KnxDevice.Device(IPAddress.Loopback, 3671);
			Device.Log = null;
			Device.Start();
		}

		public void Dispose()
		{
			Device.Stop();
		}
	}

	/// <summary>
	/// Binds the name "device" in the test classes' Collection attribute to one DeviceFixture,
	/// created before the first test and disposed after the last.
	/// </summary>
	[CollectionDefinition("device")]
	public class DeviceCollection : ICollectionFixture<DeviceFixture>
	{
	}

	/// <summary>the sink Falcon advises: keeps every message the EDI hands up</summary>
	public class Sink : ICustomcEmiMessageEvent
	{
		private readonly List<FalconMessage2> _lstMessages = new List<FalconMessage2>();

		public void NewMessage(FalconMessage2 newVal)
		{
			lock (_lstMessages)
			{
				_lstMessages.Add(newVal);
				// Wakes every WaitFor blocked in Monitor.Wait so it checks its condition again.
				Monitor.PulseAll(_lstMessages);
			}
		}

		public List<FalconMessage2> Messages
		{
			// A copy taken under the lock, so callers can enumerate it while messages keep
			// arriving.
			get { lock (_lstMessages) return _lstMessages.ToList(); }
		}

		/// <summary>the cEMI frames (service EIBEMI2Data) received so far</summary>
		public List<byte[]> Frames
		{
			get { return Messages.Where(m => m.eService == FalconService.EIBEMI2Data).Select(Bytes).ToList(); }
		}

		/// <summary>the lifetime states (cData[2] of EDI-internal messages) received so far</summary>
		public List<byte> LifeTimes
		{
			// The lifetime state is byte 2 of the message data; messages of other services are
			// skipped.
			get { return Messages.Where(m => m.eService == FalconService.EIBEdiInternProcessing).Select(m => m.rMessage.cData[2]).ToList(); }
		}

		public static byte[] Bytes(FalconMessage2 msg)
		{
			// Only the first wLength bytes of the fixed buffer belong to the message.
			return msg.rMessage.cData.Take(msg.rMessage.wLength).ToArray();
		}

		/// <summary>waits until the condition on the sink holds, or fails after the timeout</summary>
		public void WaitFor(Func<Sink, bool> condition, int timeoutMs = 3000)
		{
			// One deadline for the whole wait, so repeated wakeups do not extend it.
			DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
			lock (_lstMessages)
			{
				// The condition runs with the lock held; the Frames and Messages it reads take the
				// same lock again, which Monitor allows on the same thread.
				while (!condition(this))
				{
					TimeSpan left = end - DateTime.Now;
					Assert.True(left > TimeSpan.Zero, "timed out waiting on the sink");
					// Wait releases the lock so NewMessage can add, and returns on a pulse or when
					// the time left runs out; the loop then checks again.
					Monitor.Wait(_lstMessages, left);
				}
			}
		}
	}

	public static class Host
	{
		public static readonly byte eUp = (byte)EdiLifeTimeInfo.eUp;
		public static readonly byte eDown = (byte)EdiLifeTimeInfo.eDown;

		/// <summary>advises a new sink the way Falcon does: FindConnectionPoint, Advise</summary>
		public static Sink Advise(object edi, out IConnectionPoint cp, out int nCookie)
		{
			// Finds the ICustomcEmiMessageEvent connection point and advises the sink on it; the
			// cookie is what an Unadvise would need.
			Guid iid = typeof(ICustomcEmiMessageEvent).GUID;
			((IConnectionPointContainer)edi).FindConnectionPoint(ref iid, out cp);
			Sink sink = new Sink();
			cp.Advise(sink, out nCookie);
			return sink;
		}

		public static Sink Advise(object edi)
		{
			IConnectionPoint cp;
			int nCookie;
			// This overload drops the connection point and the cookie, so its caller cannot
			// unadvise the sink.
			return Advise(edi, out cp, out nCookie);
		}

		public static FalconMessage2 Message(string sHex)
		{
			byte[] data = Hex(sHex);
			FalconMessage2 msg = new FalconMessage2();
			// The marshaled size of the whole structure, not of the payload.
			msg.cMessageLength = (ushort)Marshal.SizeOf(typeof(FalconMessage2));
			msg.eService = FalconService.EIBEMI2Data;
			// A 512-byte buffer; more than 512 bytes of hex makes CopyTo throw.
			msg.rMessage.cData = new byte[512];
			// wLength is the payload length, e.g. 11 for GroupWrite.
			msg.rMessage.wLength = (ushort)data.Length;
			data.CopyTo(msg.rMessage.cData, 0);
			return msg;
		}

		public static byte[] Hex(string sHex)
		{
			// Bytes must be separated by single spaces; a double space gives an empty part, which
			// Convert.ToByte rejects.
			return sHex.Split(' ').Select(s => Convert.ToByte(s, 16)).ToArray();
		}

		public static string Hex(byte[] data)
		{
			// BitConverter gives "AB-01"; this makes it "ab 01", the form the tests compare
			// against.
			return BitConverter.ToString(data).Replace("-", " ").ToLower();
		}

		public static uint HResult(Action action)
		{
			// Assert.Throws needs exactly COMException; its signed ErrorCode is cast unchecked to
			// compare with the uint constants, e.g. -2147467259 becomes 0x80004005.
			return unchecked((uint)Assert.Throws<COMException>(action).ErrorCode);
		}

		/// <summary>another client of the device: a link layer tunnel</summary>
		public static CTunnelingConnection Tunnel(int nPort = 3671)
		{
			CTunnelingConnection con = new CTunnelingConnection(
				new DeviceInfo("", new CIpv4Hpai(IPAddress.Loopback, (ushort)nPort), IPAddress.Loopback), false);
			con.TunnelingLayer = TunnelingKnxLayer.TL_LINK;
			con.Connect();
			return con;
		}

		public static void Send(CEibnetIpConnection con, string sHex)
		{
			cEmiData data = new cEmiData();
			// The hex is a whole cEMI frame, message code first.
			data.cEmiTel = new cEmiTelegram(Hex(sHex));
			con.Write(data);
		}

		/// <summary>IEdiDiagnostic.GetMessages as Falcon calls it: the block it gets, read and freed</summary>
		public static EdiDiagnosticcEmiTelegram[] GetMessages(IEdiDiagnostic edi, int nMax)
		{
			// A pointer-sized slot into which the EDI writes the address of the block it
			// allocates.
			IntPtr ppMsgs = Marshal.AllocHGlobal(IntPtr.Size);
			try
			{
				int nCount;
				edi.GetMessages(nMax, out nCount, ppMsgs);
				IntPtr block = Marshal.ReadIntPtr(ppMsgs);
				int nSize = Marshal.SizeOf(typeof(EdiDiagnosticcEmiTelegram));
				EdiDiagnosticcEmiTelegram[] result = new EdiDiagnosticcEmiTelegram[nCount];
				for (int i = 0; i < nCount; i++)
					result[i] = (EdiDiagnosticcEmiTelegram)Marshal.PtrToStructure(new IntPtr(block.ToInt64() + i * nSize), typeof(EdiDiagnosticcEmiTelegram));
				// FreeCoTaskMem matches a block from CoTaskMemAlloc; the slot itself is freed in
				// the finally block.
				Marshal.FreeCoTaskMem(block);
				return result;
			}
			finally
			{
				Marshal.FreeHGlobal(ppMsgs);
			}
		}
	}
}
