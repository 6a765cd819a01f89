using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using EIBA.Interop.Falcon;
using Knx.EibnetIp.CoreImpl;
using Xunit;

namespace FalconEibnetEdi.Tests
{
	/// <summary>the routing EDI, driven as Falcon drives it, on the multicast group that the device stand-in routes to</summary>
	[Collection("device")]
	public class RoutingTests : IDisposable
	{
		/// <summary>
		/// Multicast address, port and interface name in Falcon's parameter-string form; lo keeps
		/// the traffic on this machine.
		/// </summary>
		private const string Params = "IpAddr='224.0.23.12' Port='3671' NIC='lo'";
		/// <summary>
		/// An L_Data.req to group 09 01 with source 00 00; the copies that are received show the
		/// source filled in, 11 c9 or ff 01.
		/// </summary>
		private const string GroupWrite = "11 00 bc e0 00 00 09 01 01 00 80";
		/// <summary>
		/// A field initializer runs before the constructor body changes the variable, so this holds
		/// the value from before the test.
		/// </summary>
		private readonly string _sOldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
		/// <summary>
		/// A new name for each test class instance; xUnit makes one instance per test.
		/// </summary>
		private readonly string _sDataHome = Path.Combine(Path.GetTempPath(), "routing-" + Guid.NewGuid().ToString("N"));

		/// <summary>LocalApplicationData of each test is a folder of its own (Mono reads XDG_DATA_HOME on every call)</summary>
		public RoutingTests()
		{
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", _sDataHome);
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", _sOldDataHome);
			// Directory.Delete would throw on a folder that was never created, e.g. in a test that
			// writes no appconfig.
			if (Directory.Exists(_sDataHome))
				Directory.Delete(_sDataHome, true);
		}

		/// <summary>where the EDI keeps its address: the folder is named "KNX\Falcon\" on Linux</summary>
		private string AppConfig
		{
			// Path.Combine treats the backslashes as ordinary characters on Linux and puts / after
			// them, so the appconfig lies in one folder with that name.
			get { return Path.Combine(_sDataHome, @"KNX\Falcon\", "Falcon.appconfig"); }
		}

		private static EibnetRoutingEdi Open(Layer eLayer)
		{
			EibnetRoutingEdi edi = new EibnetRoutingEdi();
			Assert.Equal(DeviceOpenError.EDISuccess, edi.Open(eLayer, Params));
			return edi;
		}

		private static DeviceWriteError Write(EibnetRoutingEdi edi, string sHex)
		{
			return ((IEdicEmi)edi).Write(Host.Message(sHex));
		}

		/// <summary>the sockets of this network namespace that joined 224.0.23.12 (/proc/net/igmp: 0C1700E0)</summary>
		private static int GroupUsers()
		{
			// Only the first line naming the group is used; its second whitespace-separated column
			// is the user count.
			string sLine = File.ReadAllLines("/proc/net/igmp").FirstOrDefault(l => l.Contains("0C1700E0"));
			// No such line means no socket has joined: 0.
			return sLine == null ? 0 : int.Parse(sLine.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)[1]);
		}

		[Fact]
		public void OpenJoinsTheGroupWithTheDefaultAddressAndCloseLeavesIt()
		{
			// Counts are compared with the one taken before Open, so other members of the group do
			// not matter.
			int nUsers = GroupUsers();
			EibnetRoutingEdi edi = Open(Layer.IL_DRIVER);
			try
			{
				Assert.Equal(nUsers + 1, GroupUsers());
				Sink sink = Host.Advise(edi);
				edi.RequestAsyncLifeTimeInfo();
				sink.WaitFor(s => s.LifeTimes.Contains(Host.eUp));
				Assert.Equal(Layer.IL_DRIVER, edi.Layer);
				Assert.Equal(ConnectionState.OpenConnected, edi.State);
				// missing in Falcon.appconfig: 0xFF01, written there
				Assert.Equal(0xFF01, edi.LocalIndividualAddress);
				// 0xFF01 is stored in decimal, 65281.
				Assert.Contains("<value name=\"IAforRoutingEDI\">65281</value>", File.ReadAllText(AppConfig));
			}
			finally
			{
				edi.Close();
			}
			Assert.Equal(nUsers, GroupUsers());
		}

		[Fact]
		public void OpenDriverReadsTheAddressFromAppconfig()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(AppConfig));
			// 4613 is 0x1205, the address OpenDriver must read back.
			File.WriteAllText(AppConfig, "<configuration><userSettings><entry name=\"falcon\">"
				+ "<value name=\"IAforRoutingEDI\">4613</value></entry></userSettings></configuration>");
			EibnetRoutingEdi edi = new EibnetRoutingEdi();
			DeviceOpenError eError = DeviceOpenError.EDISuccess;
			// OpenDriver reports through eError, which is not checked here.
			edi.OpenDriver(Params, ref eError);
			edi.RequestAsyncLifeTimeInfo();
			int nAddress = edi.LocalIndividualAddress;
			ConnectionState eState = edi.State;
			// The values are taken before CloseDriver and checked after it, so a failed assertion
			// cannot leave the driver open.
			edi.CloseDriver();
			Assert.Equal(0x1205, nAddress);
			Assert.Equal(ConnectionState.OpenConnected, eState);
			Assert.Equal(ConnectionState.Unopened, edi.State);
		}

		[Fact]
		public void FrameOfADeviceTunnelArrivesAsLDataInd()
		{
			EibnetRoutingEdi edi = Open(Layer.IL_DRIVER);
			CTunnelingConnection other = null;
			try
			{
				other = Host.Tunnel();
				Sink sink = Host.Advise(edi);
				Host.Send(other, GroupWrite);
				sink.WaitFor(s => s.Frames.Count == 1);
				// The frame arrives with message code 29 instead of 11 and the tunnel's address 11
				// c9 as source.
				Assert.Equal("29 00 bc e0 11 c9 09 01 01 00 80", Host.Hex(sink.Frames[0]));
			}
			finally
			{
				// other stays null when Host.Tunnel throws, and the EDI is closed either way.
				if (other != null)
					other.Disconnect();
				edi.Close();
			}
		}

		[Fact]
		public void BusmonitorGetsEachFrameWithInfoAndCheckByteThenTheAck()
		{
			EibnetRoutingEdi edi = Open(Layer.IL_SYSTEM);
			CTunnelingConnection other = null;
			try
			{
				other = Host.Tunnel();
				Assert.Equal(Layer.IL_SYSTEM, edi.Layer);
				Sink sink = Host.Advise(edi);
				Host.Send(other, GroupWrite);
				// Two messages: the frame, then its acknowledgement.
				sink.WaitFor(s => s.Frames.Count == 2);
				// L_Busmon.ind, info: timestamp 04 02 tt tt, status 03 01 <sequence>; the frame; its check byte
				byte[] frame = sink.Frames[0];
				byte[] ack = sink.Frames[1];
				Assert.Equal("2b 07 04 02", Host.Hex(frame.Take(4).ToArray()));
				// Skip(6) passes over the two varying timestamp bytes; the status sequence byte is
				// 00 for the frame and 01 for the ack, and the frame ends with its check byte.
				Assert.Equal("03 01 00 bc e0 11 c9 09 01 01 00 80 f2", Host.Hex(frame.Skip(6).ToArray()));
				Assert.Equal("2b 07 04 02", Host.Hex(ack.Take(4).ToArray()));
				Assert.Equal("03 01 01 cc", Host.Hex(ack.Skip(6).ToArray()));
			}
			finally
			{
				if (other != null)
					other.Disconnect();
				edi.Close();
			}
		}

		[Fact]
		public void WriteGoesToTheGroupFromTheLocalAddressAndIsConfirmed()
		{
			EibnetRoutingEdi edi = Open(Layer.IL_DRIVER);
			CTunnelingConnection other = null;
			try
			{
				other = Host.Tunnel();
				List<string> lstReceived = new List<string>();
				// The tunnel's receive event fills this list; the event and the count check below
				// share the same lock.
				other.OnReceiveData += (con, tel) => { lock (lstReceived) lstReceived.Add(Host.Hex(tel.Data.Take(tel.Length).ToArray())); };
				Sink sink = Host.Advise(edi);

				// sends are at least 20 ms apart (counted by GetTickCount in whole milliseconds): 4 writes take 3 gaps
				Stopwatch watch = Stopwatch.StartNew();
				for (int i = 1; i <= 4; i++)
					Assert.Equal(DeviceWriteError.WriteOK, Write(edi, "11 00 bc e0 00 00 09 0" + i + " 01 00 80"));
				Assert.True(watch.ElapsedMilliseconds >= 57, "4 sends in " + watch.ElapsedMilliseconds + " ms");
				// Each write gives the sink its request and then its 2e confirmation: 4 × 2 = 8.
				sink.WaitFor(s => s.Frames.Count == 8);
				Assert.Equal(GroupWrite, Host.Hex(sink.Frames[0]));
				Assert.Equal("2e 00 bc e0 ff 01 09 01 01 00 80", Host.Hex(sink.Frames[1]));
				Assert.True(SpinWait.SpinUntil(() => { lock (lstReceived) return lstReceived.Count == 4; }, 3000));
				// The tunnel gets the frame as code 29, with the EDI's default address ff 01 as
				// source.
				Assert.Equal("29 00 bc e0 ff 01 09 01 01 00 80", lstReceived[0]);
			}
			finally
			{
				if (other != null)
					other.Disconnect();
				edi.Close();
			}
		}

		[Fact]
		public void PropertyServicesSetAndReadTheLocalAddress()
		{
			// the EDI reads and writes the value right after the PID (service information + 3 and + 4)
			EibnetRoutingEdi edi = Open(Layer.IL_DRIVER);
			try
			{
				Sink sink = Host.Advise(edi);
				// 12 05 after the PID becomes the local address, and it is saved as 4613 in the
				// appconfig at once.
				Assert.Equal(DeviceWriteError.WriteOK, Write(edi, "f6 00 02 01 17 12 05"));
				Assert.Equal(0x1205, edi.LocalIndividualAddress);
				Assert.Contains("<value name=\"IAforRoutingEDI\">4613</value>", File.ReadAllText(AppConfig));

				Assert.Equal(DeviceWriteError.WriteOK, Write(edi, "fc 00 02 01 17"));
				Assert.Equal(DeviceWriteError.WriteOK, Write(edi, "fc 00 02 00 4e"));
				// each .req comes back to the sink, a read with its .con
				sink.WaitFor(s => s.Frames.Count == 5);
				Assert.Equal("fb 00 02 01 17 12 05", Host.Hex(sink.Frames[2]));
				Assert.Equal("fb 00 02 00 4e 09 1a", Host.Hex(sink.Frames[4]));
			}
			finally
			{
				edi.Close();
			}

			// the next Open reads it back
			edi = Open(Layer.IL_DRIVER);
			int nAddress = edi.LocalIndividualAddress;
			edi.Close();
			Assert.Equal(0x1205, nAddress);
		}

		[Fact]
		public void StatusCheckCommunicationAndDiagnostics()
		{
			int nUsers = GroupUsers();
			EibnetRoutingEdi edi = new EibnetRoutingEdi();
			// none open: a temporary connection joins and leaves
			Assert.Equal(CommunicationFlags.OK, edi.CheckCommunication(Params));
			// The temporary connection left the group before CheckCommunication returned.
			Assert.Equal(nUsers, GroupUsers());

			edi.Open(Layer.IL_DRIVER, Params);
			try
			{
				Assert.Equal(CommunicationFlags.OK, edi.CheckCommunication(Params));
				Write(edi, GroupWrite);
				// GetMessages drains the queue: the sent frame with vbReceived 0, then its
				// confirmation, code 2e, with vbReceived -1, the VARIANT_BOOL true.
				EdiDiagnosticcEmiTelegram[] msgs = Host.GetMessages(edi, 10);
				Assert.Equal(2, msgs.Length);
				Assert.Equal(GroupWrite, Host.Hex(msgs[0].msg.cData.Take(msgs[0].msg.wLength).ToArray()));
				Assert.Equal(0, msgs[0].vbReceived);
				Assert.Equal(0x2E, msgs[1].msg.cData[0]);
				Assert.Equal(-1, msgs[1].vbReceived);
				Assert.Empty(Host.GetMessages(edi, 10));
				Write(edi, GroupWrite);
				// ClearMessages empties the queue without reading it.
				edi.ClearMessages();
				Assert.Empty(Host.GetMessages(edi, 10));
			}
			finally
			{
				edi.Close();
			}
			Assert.Equal(ConnectionState.Unopened, edi.State);
		}

		[Fact]
		public void OpenInTheOtherLayerOrBesideOpenRawFails()
		{
			EibnetRoutingEdi second = new EibnetRoutingEdi();
			EibnetRoutingEdi edi = Open(Layer.IL_DRIVER);
			try
			{
				// A second instance may not open in IL_SYSTEM while IL_DRIVER is open, and the
				// failed open leaves UsageCount at 1.
				Assert.Equal(EibnetRoutingConnector.FALCON_E_OPEN_IN_DIFFERENT_LAYER,
					Host.HResult(() => second.Open(Layer.IL_SYSTEM, Params)));
				Assert.Equal(1, edi.UsageCount);
			}
			finally
			{
				edi.Close();
			}

			EibnetRoutingEdi raw = new EibnetRoutingEdi();
			// While an OpenRaw is open, even a normal Open in the same layer is refused.
			Assert.Equal(DeviceOpenError.EDISuccess, raw.OpenRaw(Layer.IL_DRIVER, Params));
			try
			{
				Assert.Equal(EibnetRoutingConnector.FALCON_E_OPEN_IN_DIFFERENT_LAYER,
					Host.HResult(() => second.Open(Layer.IL_DRIVER, Params)));
			}
			finally
			{
				raw.Close();
			}
		}

		[Fact]
		public void LinkLayerDropsIndividualFramesOfOthers()
		{
			EibnetRoutingEdi edi = Open(Layer.IL_DRIVER);
			CTunnelingConnection other = null;
			try
			{
				other = Host.Tunnel();
				Sink sink = Host.Advise(edi);
				// 1.1.201 to 1.1.5, then to the local address 15.15.1: only the second arrives
				Host.Send(other, "11 00 b0 60 00 00 11 05 01 00 80");
				Host.Send(other, "11 00 b0 60 00 00 ff 01 01 00 80");
				sink.WaitFor(s => s.Frames.Count == 1);
				// Had the frame to 1.1.5 arrived, it would be frame 0; frame 0 being the one to ff
				// 01 shows it was dropped.
				Assert.Equal("29 00 b0 60 11 c9 ff 01 01 00 80", Host.Hex(sink.Frames[0]));
			}
			finally
			{
				if (other != null)
					other.Disconnect();
				edi.Close();
			}
		}

		[Fact]
		public void WriteOfAnotherServiceIsNotAvailable()
		{
			EibnetRoutingEdi edi = Open(Layer.IL_DRIVER);
			try
			{
				// Message code 10 instead of the 11 the other writes use: refused through the
				// return value, with no exception.
				Assert.Equal(DeviceWriteError.WriteNotAvailable, Write(edi, "10 00 bc e0 00 00 09 01 01 00 80"));
			}
			finally
			{
				edi.Close();
			}
		}
	}
}
