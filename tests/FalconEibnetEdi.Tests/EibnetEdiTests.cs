/*
 * Tests drive the tunneling EDI and its connectors the way the host would, against a KNXnet/IP
 * test device. Most tests use the device shared through the "device" collection fixture, and a few
 * start their own device on a separate loopback port. A typical test opens an EDI, often opens a
 * second tunnel with Host.Tunnel to put frames on the bus, and advises a Sink to collect received
 * frames and lifetime messages. It then waits for the expected result and closes everything in
 * finally, so the shared device's ConnectionCount is back to 0 for the next test.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using EIBA.Interop.Falcon;
using Knx.EibnetIp.CoreImpl;
using Knx.EibnetIp.Types;
using Microsoft.Win32;
using Xunit;

namespace FalconEibnetEdi.Tests
{
	/// <summary>the tunneling EDI, driven as Falcon drives it, against the device stand-in</summary>
	[Collection("device")]
	public class EibnetEdiTests
	{
		/// <summary>
		/// A cEMI L_Data.req (0x11) with AddIL 0. Ctrl1 bc (bit 7 set: standard frame) and Ctrl2 e0
		/// (bit 7 set: group address) follow, then source 00 00, destination 09 01, length 01 and
		/// TPCI/APCI 00 80. Later asserts show the source 00 00 replaced by the sending tunnel's
		/// individual address.
		/// </summary>
		private const string GroupWrite = "11 00 bc e0 00 00 09 01 01 00 80";
		/// <summary>
		/// Shared by every test in the "device" collection; its Device.ConnectionCount counts the
		/// tunnels currently open on the device.
		/// </summary>
		private readonly DeviceFixture _fixture;

		public EibnetEdiTests(DeviceFixture fixture)
		{
			_fixture = fixture;
		}

		[Fact]
		public void OpenConnectsATunnelWithTheDevicesAddressAndClose()
		{
			EibnetEdi edi = new EibnetEdi();
			// IL_DRIVER asks for a link-layer tunnel.
			Assert.Equal(DeviceOpenError.EDISuccess, edi.Open(Layer.IL_DRIVER, DeviceFixture.Params));
			try
			{
				Sink sink = Host.Advise(edi);
				// The lifetime answer arrives asynchronously through the advised sink, so the test
				// waits for eUp rather than checking at once.
				edi.RequestAsyncLifeTimeInfo();
				sink.WaitFor(s => s.LifeTimes.Contains(Host.eUp));

				// 0x11C9 is the individual address the device hands out in the CONNECT_RESPONSE
				// CRD (bytes 11 C9, read big-endian).
				Assert.Equal(0x11C9, edi.LocalIndividualAddress);
				Assert.Equal(1, _fixture.Device.ConnectionCount);
				Assert.Equal(ConnectionState.OpenConnected, edi.State);
			}
			finally
			{
				edi.Close();
			}
			// Close must disconnect the tunnel on the device, not only drop it locally.
			Assert.Equal(0, _fixture.Device.ConnectionCount);
		}

		[Fact]
		public void OpenInNatModeAndOpenDriver()
		{
			EibnetEdi edi = new EibnetEdi();
			edi.Open(Layer.IL_DRIVER, DeviceFixture.Params + " NAT='on'");
			Assert.Equal(0x11C9, edi.LocalIndividualAddress);
			edi.Close();

			DeviceOpenError eError = DeviceOpenError.EDIErrorUnspecified;
			edi.OpenDriver(DeviceFixture.Params, ref eError);
			Assert.Equal(DeviceOpenError.EDISuccess, eError);
			Assert.Equal(ConnectionState.DriverUnconnected, edi.State);
			// OpenDriver leaves the state DriverUnconnected, yet the device still counts one
			// tunnel for it.
			Assert.Equal(1, _fixture.Device.ConnectionCount);
			edi.CloseDriver();
			Assert.Equal(0, _fixture.Device.ConnectionCount);
		}

		[Fact]
		public void TwoEdisShareOneConnectorAndRawExcludesNormalOpen()
		{
			EibnetEdi edi1 = new EibnetEdi();
			EibnetEdi edi2 = new EibnetEdi();
			edi1.Open(Layer.IL_DRIVER, DeviceFixture.Params);
			edi2.Open(Layer.IL_DRIVER, DeviceFixture.Params);
			// Both EDIs use the same parameters, so they share one connector: usage count 2 but a
			// single tunnel on the device.
			Assert.Equal(2, edi1.UsageCount);
			Assert.Equal(1, _fixture.Device.ConnectionCount);
			edi2.Close();
			edi1.Close();

			EibnetEdi raw = new EibnetEdi();
			raw.OpenRaw(Layer.IL_DRIVER, DeviceFixture.Params);
			try
			{
				// While a raw open holds the connector, a normal open is refused with
				// FALCON_E_OPEN_IN_DIFFERENT_LAYER; Host.HResult captures that code.
				Assert.Equal(EibnetTunnelingConnector.FALCON_E_OPEN_IN_DIFFERENT_LAYER,
					Host.HResult(() => edi1.Open(Layer.IL_DRIVER, DeviceFixture.Params)));
			}
			finally
			{
				raw.Close();
			}
			Assert.Equal(0, _fixture.Device.ConnectionCount);
		}

		[Fact]
		public void AFailedOpenAfterCloseLeavesTheSharedConnectorToItsOtherUser()
		{
			EibnetEdi edi1 = new EibnetEdi();
			EibnetEdi edi2 = new EibnetEdi();
			DeviceOpenError eError = DeviceOpenError.EDISuccess;
			edi1.Open(Layer.IL_DRIVER, DeviceFixture.Params);
			try
			{
				// Each bad open (no IpAddr) comes right after edi2 opened and closed the shared
				// connector, so the ArgumentException must leave edi1's connector and tunnel
				// untouched.
				foreach (Action badOpen in new Action[] { () => edi2.Open(Layer.IL_DRIVER, "Port='3671'"), () => edi2.OpenDriver("Port='3671'", ref eError) })
				{
					edi2.Open(Layer.IL_DRIVER, DeviceFixture.Params);
					edi2.Close();
					Assert.Throws<ArgumentException>(badOpen);
				}
				// the next EDI shares edi1's connector and tunnel
				edi2.Open(Layer.IL_DRIVER, DeviceFixture.Params);
				Assert.Equal(2, edi1.UsageCount);
				Assert.Equal(1, _fixture.Device.ConnectionCount);
				edi2.Close();
			}
			finally
			{
				edi1.Close();
			}
		}

		[Fact]
		public void ConnectorOpenedAgainAfterAFailedConnectDeliversFrames()
		{
			const string sParams = "IpAddr='127.0.0.1' Port='3675'";
			EibnetTunnelingConnector connector = new EibnetTunnelingConnector();
			// No device listens on 3675 yet, so the connect fails; the same connector object is
			// then reused and must work normally.
			Assert.Equal(EibnetTunnelingConnector.FALCON_E_NOCONNECTION, Host.HResult(() => connector.Open(Layer.IL_DRIVER, sParams)));
			using (KnxDevice.Device device = new KnxDevice.Device(IPAddress.Loopback, 3675))
			{
				device.Log = null;
				device.Start();
				// Opening again after the failed connect must set up reception afresh, as the
				// frame from the other tunnel proves.
				connector.Open(Layer.IL_DRIVER, sParams);
				CTunnelingConnection other = Host.Tunnel(3675);
				try
				{
					Sink sink = Host.Advise(connector);
					Host.Send(other, GroupWrite);
					sink.WaitFor(s => s.Frames.Count == 1);
				}
				finally
				{
					other.Disconnect();
					connector.Close();
				}
			}
		}

		[Fact]
		public void OpenErrors()
		{
			EibnetEdi edi = new EibnetEdi();
			// Missing IpAddr is a parameter error, thrown rather than returned as a code.
			Assert.Throws<ArgumentException>(() => edi.Open(Layer.IL_DRIVER, "Port='3671'"));
			// The .invalid domain never resolves, giving FALCON_E_HOST_NOT_FOUND; port 3672, where
			// these tests start no device, gives FALCON_E_NOCONNECTION.
			Assert.Equal(CommonEibnetConnector.FALCON_E_HOST_NOT_FOUND,
				Host.HResult(() => edi.Open(Layer.IL_DRIVER, "IpAddr='no-such-host.invalid' Port='3671'")));
			Assert.Equal(EibnetTunnelingConnector.FALCON_E_NOCONNECTION,
				Host.HResult(() => edi.Open(Layer.IL_DRIVER, "IpAddr='127.0.0.1' Port='3672'")));
		}

		[Fact]
		public void OpenFailsWhenEveryChannelIsTaken()
		{
			using (KnxDevice.Device device = new KnxDevice.Device(IPAddress.Loopback, 3673, 1))
			{
				device.Log = null;
				device.Start();
				// The other tunnel takes a channel first, so the EDI's CONNECT_REQUEST is refused
				// and mapped to FALCON_E_MAX_CONNECTIONS_REACHED.
				CTunnelingConnection other = Host.Tunnel(3673);
				Assert.Equal(EibnetTunnelingConnector.FALCON_E_MAX_CONNECTIONS_REACHED,
					Host.HResult(() => new EibnetEdi().Open(Layer.IL_DRIVER, "IpAddr='127.0.0.1' Port='3673'")));
				other.Disconnect();
			}
		}

		[Fact]
		public void ReceivesFramesOfAnotherTunnelUntilUnadvised()
		{
			EibnetEdi edi = new EibnetEdi();
			edi.Open(Layer.IL_DRIVER, DeviceFixture.Params);
			CTunnelingConnection other = Host.Tunnel();
			try
			{
				IConnectionPoint cp;
				int nCookie;
				Sink sink = Host.Advise(edi, out cp, out nCookie);
				Host.Send(other, GroupWrite);
				sink.WaitFor(s => s.Frames.Count == 1);
				// The device forwards the group write as L_DataInd (0x29), with source 11 ca, the
				// other tunnel's address.
				Assert.Equal("29 00 bc e0 11 ca 09 01 01 00 80", Host.Hex(sink.Frames[0]));

				cp.Unadvise(nCookie);
				Host.Send(other, GroupWrite);
				// Waits long enough for a forwarded frame to arrive; after Unadvise the sink must
				// still hold only the first one.
				Thread.Sleep(500);
				Assert.Single(sink.Frames);
			}
			finally
			{
				other.Disconnect();
				edi.Close();
			}
		}

		[Fact]
		public void BusmonitorTunnelGetsBusmonIndWithBothControlBytes()
		{
			EibnetEdi edi = new EibnetEdi();
			edi.Open(Layer.IL_SYSTEM, DeviceFixture.Params);
			CTunnelingConnection other = Host.Tunnel();
			try
			{
				// Opening with IL_SYSTEM must be reported back as that layer.
				Assert.Equal(Layer.IL_SYSTEM, edi.Layer);
				Sink sink = Host.Advise(edi);
				Host.Send(other, GroupWrite);
				sink.WaitFor(s => s.Frames.Count == 1);
				// the raw frame bc 11 ca 09 01 e1 00 80 <check> gets its second control byte back
				Assert.Equal("2b 00 bc e0 11 ca 09 01 01 00 80", Host.Hex(sink.Frames[0].Take(11).ToArray()));
			}
			finally
			{
				other.Disconnect();
				edi.Close();
			}
		}

		[Fact]
		public void WriteIsConfirmedByTheDevice()
		{
			EibnetEdi edi = new EibnetEdi();
			edi.Open(Layer.IL_DRIVER, DeviceFixture.Params);
			CTunnelingConnection other = Host.Tunnel();
			try
			{
				byte[] received = null;
				// Captures what the device forwards to the other tunnel, so the test can check the
				// written frame really reached the bus.
				other.OnReceiveData += (con, tel) => received = tel.Data.Take(tel.Length).ToArray();
				Sink sink = Host.Advise(edi);

				// Write returns only after the confirmation, so EDISuccess means the device sent a
				// positive L_Data.con.
				Assert.Equal(DeviceWriteError.EDISuccess, ((IEdicEmi)edi).Write(Host.Message(GroupWrite)));
				// Two frames come back: the request as written, then the 0x2E confirmation with
				// source 11 c9 filled in.
				sink.WaitFor(s => s.Frames.Count == 2);
				Assert.Equal(GroupWrite, Host.Hex(sink.Frames[0]));
				Assert.Equal("2e 00 bc e0 11 c9 09 01 01 00 80", Host.Hex(sink.Frames[1]));
				// The other tunnel's receive runs asynchronously, hence the pause before checking
				// received.
				Thread.Sleep(300);
				Assert.Equal("29 00 bc e0 11 c9 09 01 01 00 80", Host.Hex(received));
			}
			finally
			{
				other.Disconnect();
				edi.Close();
			}
		}

		[Fact]
		public void WriteWithoutConfirmIsNegativelyConfirmed()
		{
			EibnetEdi edi = new EibnetEdi();
			edi.Open(Layer.IL_DRIVER, DeviceFixture.Params);
			try
			{
				Sink sink = Host.Advise(edi);
				// the device does not confirm an L_Raw.req
				Assert.Equal(DeviceWriteError.EDIErrorNegConfirm, ((IEdicEmi)edi).Write(Host.Message("10 00 bc e0 00 00 09 01 01 00 80")));
				sink.WaitFor(s => s.Frames.Count == 2);
				Assert.Equal(0x2E, sink.Frames[1][0]);
				// With AddIL 0, byte 2 is Ctrl1, and its bit 0 is the ConfirmFlag (set = error).
				Assert.Equal(0x01, sink.Frames[1][2] & 0x01);
			}
			finally
			{
				edi.Close();
			}
		}

		[Fact]
		public void StatusOfOpenAndClosedEdi()
		{
			EibnetEdi edi = new EibnetEdi();
			// no connection open: a temporary one
			Assert.Equal(CommunicationFlags.Normal, edi.CheckCommunication(DeviceFixture.Params));
			Assert.Equal(0, _fixture.Device.ConnectionCount);
			// No device on 3672: DriverOpen (also named Error).
			Assert.Equal(CommunicationFlags.DriverOpen, edi.CheckCommunication("IpAddr='127.0.0.1' Port='3672'"));

			edi.Open(Layer.IL_DRIVER, DeviceFixture.Params);
			Assert.Equal(CommunicationFlags.Normal, edi.CheckCommunication(DeviceFixture.Params));
			// While open, the EDI reports a nonzero communication channel id.
			Assert.NotEqual(0, edi.get_communicationId(DeviceFixture.Params));
			edi.Close();
			Assert.Equal(ConnectionState.Unopened, edi.State);
		}

		[Fact]
		public void CheckCommunicationOfALostConnectionWhoseDeviceIsGone()
		{
			const string sParams = "IpAddr='127.0.0.1' Port='3674'";
			EibnetEdi edi = new EibnetEdi();
			using (KnxDevice.Device device = new KnxDevice.Device(IPAddress.Loopback, 3674))
			{
				device.Log = null;
				device.Start();
				edi.Open(Layer.IL_DRIVER, sParams);
				// The device drops the tunnel and then stops when disposed, so any reconnect
				// attempt fails.
				device.DropConnections();
			}
			try
			{
				// State turns OpenUnconnected asynchronously; up to 3 s are allowed.
				Assert.True(SpinWait.SpinUntil(() => edi.State == ConnectionState.OpenUnconnected, 3000));
				// FuncTypeDrv (also named NoDevice) is returned for an open connection whose
				// device does not answer.
				Assert.Equal(CommunicationFlags.FuncTypeDrv, edi.CheckCommunication(sParams));
			}
			finally
			{
				edi.Close();
			}
		}

		[Fact]
		public void CloseBrokenConnectionClosesThatChannelOnTheDevice()
		{
			CTunnelingConnection other = Host.Tunnel();
			Assert.Equal(1, _fixture.Device.ConnectionCount);
			// A fresh EDI closes a channel it never opened, found by the channel id and the
			// parameters alone.
			new EibnetEdi().CloseBrokenConnection(DeviceFixture.Params, other.CommunicationChannelId);
			Assert.Equal(0, _fixture.Device.ConnectionCount);
		}

		[Fact]
		public void ReconnectsWhenTheDeviceDropsTheTunnel()
		{
			EibnetEdi edi = new EibnetEdi();
			edi.Open(Layer.IL_DRIVER, DeviceFixture.Params);
			try
			{
				Sink sink = Host.Advise(edi);
				_fixture.Device.DropConnections();
				// The sink must see exactly eDown then eUp, within 8 s, as the EDI reconnects on
				// its own.
				sink.WaitFor(s => s.LifeTimes.SequenceEqual(new[] { Host.eDown, Host.eUp }), 8000);
				Assert.Equal(1, _fixture.Device.ConnectionCount);
				Assert.Equal(ConnectionState.OpenConnected, edi.State);
			}
			finally
			{
				edi.Close();
			}
		}

		[Fact]
		public void DiagnosticsHandBackTheNewestFramesOldestFirst()
		{
			EibnetEdi edi = new EibnetEdi();
			edi.Open(Layer.IL_DRIVER, DeviceFixture.Params);
			try
			{
				edi.ClearMessages();
				((IEdicEmi)edi).Write(Host.Message(GroupWrite));
				Thread.Sleep(200);

				// One write gives two buffered entries, the frame sent and its confirmation,
				// oldest first.
				EdiDiagnosticcEmiTelegram[] msgs = Host.GetMessages(edi, 2);
				Assert.Equal(2, msgs.Length);
				Assert.Equal(GroupWrite, Host.Hex(msgs[0].msg.cData.Take(msgs[0].msg.wLength).ToArray()));
				// vbReceived is 0 for a frame sent and -1 for one received.
				Assert.Equal(0, msgs[0].vbReceived);
				Assert.Equal(0x2E, msgs[1].msg.cData[0]);
				Assert.Equal(-1, msgs[1].vbReceived);
				// handed out: removed from the queue
				Assert.Empty(Host.GetMessages(edi, 1));

				// Lowering BufferSize drops the oldest entries once the buffer holds more than 3.
				edi.BufferSize = 3;
				((IEdicEmi)edi).Write(Host.Message(GroupWrite));
				((IEdicEmi)edi).Write(Host.Message(GroupWrite));
				Thread.Sleep(200);
				// of the 4 frames only 3 are kept: 2 are handed out, then the one left, then none
				Assert.Equal(2, Host.GetMessages(edi, 2).Length);
				Assert.Single(Host.GetMessages(edi, 10));
				Assert.Empty(Host.GetMessages(edi, 10));
				((IEdicEmi)edi).Write(Host.Message(GroupWrite));
				Thread.Sleep(200);
				edi.ClearMessages();
				Assert.Empty(Host.GetMessages(edi, 10));
			}
			finally
			{
				edi.Close();
			}
		}

		[Fact]
		public void TelegramLogIsWrittenOnlyWhenLogfileDirIsSet()
		{
			string sDir = Path.Combine(Path.GetTempPath(), "edilog-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(sDir);
			// Needs write access to HKLM; LogfileDir set there switches both the telegram log and
			// the EDI's text log on.
			RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Eiba s.c.\EibaLog");
			key.SetValue("LogfileDir", sDir);
			try
			{
				EibnetEdi edi = new EibnetEdi();
				edi.Open(Layer.IL_DRIVER, DeviceFixture.Params);
				((IEdicEmi)edi).Write(Host.Message(GroupWrite));
				edi.Close();
			}
			finally
			{
				// Removed in finally so a failing test does not switch logging on for later tests.
				key.DeleteValue("LogfileDir");
			}
			// SynchronizedTelegramLogWriter names LogfileDir + "\Telegrams_<pointer>.hlg"
			string[] telegramLogs = Directory.GetFiles(Path.GetDirectoryName(sDir), Path.GetFileName(sDir) + "\\Telegrams_*.hlg");
			Assert.Single(telegramLogs);
			Assert.Contains("0x11 0x00 0xBC 0xE0", File.ReadAllText(telegramLogs[0]));
			Assert.True(File.Exists(Path.Combine(sDir, "FalconEibnetEdi.log")));
			File.Delete(telegramLogs[0]);

			Directory.Delete(sDir, true);
			Directory.CreateDirectory(sDir);
			EibnetEdi quiet = new EibnetEdi();
			quiet.Open(Layer.IL_DRIVER, DeviceFixture.Params);
			((IEdicEmi)quiet).Write(Host.Message(GroupWrite));
			quiet.Close();
			// With LogfileDir removed, no log file may appear at all.
			Assert.Empty(Directory.GetFiles(sDir));
			Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(sDir), Path.GetFileName(sDir) + "\\*"));
			Directory.Delete(sDir);
		}
	}

	/// <summary>the rules the connectors rest on</summary>
	public class CommonEibnetConnectorTests
	{
		[Fact]
		public void CheckOpenParamsReadsEveryPart()
		{
			bool bNat = false;
			int nTestMode = 0;
			// One string carries every part: IpAddr and Port form the HPAI, while NAT and TestMode
			// come back through the ref arguments.
			CIpv4Hpai hpai = CommonEibnetConnector.CheckOpenParams("IpAddr='127.0.0.1' Port='3671' NAT='on' TestMode='2' NIC='lo'", ref bNat, ref nTestMode);
			Assert.Equal("127.0.0.1:3671", hpai.ToString());
			Assert.True(bNat);
			Assert.Equal(2, nTestMode);
			Assert.Equal("lo", CommonEibnetConnector.GetNicFromConnectionString("IpAddr='127.0.0.1' Port='3671' NIC='lo'"));

			// Parts left out reset the ref values: TestMode is absent here, so nTestMode returns
			// to 0.
			CommonEibnetConnector.CheckOpenParams("IpAddr='127.0.0.1' Port='3671' NAT='off'", ref bNat, ref nTestMode);
			Assert.False(bNat);
			Assert.Equal(0, nTestMode);
			Assert.Equal("", CommonEibnetConnector.GetNicFromConnectionString("IpAddr='127.0.0.1' Port='3671'"));
			// a host name that resolves to ::1 first, then 127.0.0.1 (the test command mounts hosts on /etc/hosts)
			Assert.Equal("127.0.0.1:3671", CommonEibnetConnector.CheckOpenParams("IpAddr='dualhost' Port='3671'", ref bNat, ref nTestMode).ToString());
			// A missing Port and an unbalanced quote are both rejected with ArgumentException.
			Assert.Throws<ArgumentException>(() => CommonEibnetConnector.CheckOpenParams("IpAddr='127.0.0.1'", ref bNat, ref nTestMode));
			Assert.Throws<ArgumentException>(() => CommonEibnetConnector.CheckOpenParams("IpAddr='127.0.0.1 Port='3671", ref bNat, ref nTestMode));
		}

		[Fact]
		public void ConvertLayerMapsFalconLayers()
		{
			// IL_SYSTEM maps to the busmonitor code 0x80 and IL_DRIVER to the link-layer code
			// 0x02; any other layer throws.
			Assert.Equal(TunnelingKnxLayer.TL_BUSMONITOR, CommonEibnetConnector.ConvertLayer(Layer.IL_SYSTEM));
			Assert.Equal(TunnelingKnxLayer.TL_LINK, CommonEibnetConnector.ConvertLayer(Layer.IL_DRIVER));
			Assert.Throws<ArgumentException>(() => CommonEibnetConnector.ConvertLayer(Layer.LayerLocalTl));
		}
	}
}
