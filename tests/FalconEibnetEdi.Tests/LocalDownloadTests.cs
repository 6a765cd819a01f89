using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using EIBA.Interop.Falcon;
using Knx.EibnetIp.DeviceManagementImpl;
using Knx.EibnetIp.Types;
using Xunit;

namespace FalconEibnetEdi.Tests
{
	/// <summary>local device management: the local download EDI, and the tunneling EDI's own-address jobs</summary>
	[Collection("device")]
	public class LocalDownloadTests
	{
		/// <summary>
		/// Object 11 of the device: PID 52 holds the address the local download EDI reports as its
		/// own, and PID 53 holds a list of two-byte entries that the tunneling EDI takes its
		/// address from.
		/// </summary>
		private const ushort IpObject = 11;
		private const byte PidIa = 52, PidAdditionalIas = 53;
		/// <summary>
		/// The collection fixture's device is the same instance in every test of the "device"
		/// collection, so any state one test leaves on it reaches the next.
		/// </summary>
		private readonly KnxDevice.Device _device;

		public LocalDownloadTests(DeviceFixture fixture)
		{
			_device = fixture.Device;
		}

		/// <summary>
		/// Opens on LayerLocalTl, which this EDI accepts while IL_DRIVER is refused, and fails the
		/// test unless Open returns EDISuccess.
		/// </summary>
		private static LocalDownloadEibnetEdi OpenLocal()
		{
			LocalDownloadEibnetEdi edi = new LocalDownloadEibnetEdi();
			Assert.Equal(DeviceOpenError.EDISuccess, edi.Open(Layer.LayerLocalTl, DeviceFixture.Params));
			return edi;
		}

		private static DeviceWriteError Write(object edi, string sHex)
		{
			// Goes through IEdicEmi.Write, with the hex made into an EIBEMI2Data message by
			// Host.Message.
			return ((IEdicEmi)edi).Write(Host.Message(sHex));
		}

		/// <summary>the frames the sink got, as hex</summary>
		private static string[] Got(Sink sink, int nCount)
		{
			// Waits until at least nCount frames are there, then returns every frame so far, so a
			// caller comparing the whole array fails if more than nCount have arrived by then.
			sink.WaitFor(s => s.Frames.Count >= nCount);
			return sink.Frames.Select(Host.Hex).ToArray();
		}

		/// <summary>runs the action and sets the IP object's PIDs 52 and 53 back as they were</summary>
		private void KeepingAddresses(Action action)
		{
			// Read before the action so the finally block can write back the exact bytes even when
			// an assertion inside the action throws; OpenReadsTheDevicesAddressAndClose expects
			// the starting address 0x1100.
			byte[] ia = _device.GetProperty(IpObject, PidIa);
			byte[] additional = _device.GetProperty(IpObject, PidAdditionalIas);
			try
			{
				action();
			}
			finally
			{
				_device.SetProperty(IpObject, PidIa, ia);
				_device.SetProperty(IpObject, PidAdditionalIas, additional);
			}
		}

		[Fact]
		public void OpenReadsTheDevicesAddressAndClose()
		{
			LocalDownloadEibnetEdi edi = OpenLocal();
			try
			{
				Sink sink = Host.Advise(edi);
				// Asks the EDI to report its lifetime state; the sink advised just before gets eUp
				// once the EDI is connected.
				edi.RequestAsyncLifeTimeInfo();
				sink.WaitFor(s => s.LifeTimes.Contains(Host.eUp));
				// 0x1100 is PID 52's value as the device starts, 1.1.0.
				Assert.Equal(0x1100, edi.LocalIndividualAddress);
				Assert.Equal(ConnectionState.OpenConnected, edi.State);
				Assert.Equal(1, _device.ConnectionCount);
			}
			finally
			{
				edi.Close();
			}
			// Checked outside the try, so it sees the count after Close has run.
			Assert.Equal(0, _device.ConnectionCount);
		}

		[Fact]
		public void OtherLayersAndOpenRawAreRefused()
		{
			LocalDownloadEibnetEdi edi = new LocalDownloadEibnetEdi();
			// A refused Open or OpenRaw comes out as a COMException; Host.HResult turns its
			// ErrorCode into the uint HRESULT compared here.
			Assert.Equal(EibnetLocalDownloadConnector.FALCON_E_REQUESTEDLAYER_NOT_SUPPORTED_BY_EDI,
				Host.HResult(() => edi.Open(Layer.IL_DRIVER, DeviceFixture.Params)));
			Assert.Equal(EibnetLocalDownloadConnector.FALCON_E_REQUESTEDLAYER_NOT_SUPPORTED_BY_EDI,
				Host.HResult(() => edi.OpenRaw(Layer.LayerLocalTl, DeviceFixture.Params)));
			// Neither refused call left a connection on the device.
			Assert.Equal(0, _device.ConnectionCount);
		}

		[Fact]
		public void WriteIsConfirmedAndTheDevicesAnswerReachesTheSink()
		{
			LocalDownloadEibnetEdi edi = OpenLocal();
			try
			{
				Sink sink = Host.Advise(edi);
				// The sink gets the written frame itself first, then the device's answer: the same
				// bytes under message code 8e.
				Assert.Equal(DeviceWriteError.EDISuccess, Write(edi, "41 00 b0 60 00 00 11 00 01 03 00"));
				Assert.Equal(new[] { "41 00 b0 60 00 00 11 00 01 03 00", "8e 00 b0 60 00 00 11 00 01 03 00" }, Got(sink, 2));
				// The diagnostic queue holds the same two messages, and GetMessages removes what
				// it returns, so the second call finds nothing.
				Assert.Equal(2, Host.GetMessages(edi, 10).Length);
				Assert.Empty(Host.GetMessages(edi, 10));

				// an M_PropRead.req of the host's own goes to the device; its M_PropRead.con comes back to the sink
				Write(edi, "fc 00 00 01 38 10 01");
				// Five frames in all, the two above included; the .con is looked for anywhere
				// among them rather than at a fixed index.
				sink.WaitFor(s => s.Frames.Count == 5);
				Assert.Contains("fb 00 00 01 38 10 01 00 f8", sink.Frames.Select(Host.Hex));
			}
			finally
			{
				edi.Close();
			}
		}

		[Fact]
		public void RestartReconnectsWithinFourSeconds()
		{
			LocalDownloadEibnetEdi edi = OpenLocal();
			try
			{
				Sink sink = Host.Advise(edi);
				// The channel id before this write, to compare with the one after.
				int nChannel = edi.get_communicationId(DeviceFixture.Params);
				Stopwatch watch = Stopwatch.StartNew();
				// This write differs from the one in the test above only in its last byte, 80
				// instead of 00; it must return success within 4500 ms.
				Assert.Equal(DeviceWriteError.EDISuccess, Write(edi, "41 00 b0 60 00 00 11 00 01 03 80"));
				Assert.True(watch.ElapsedMilliseconds < 4500);
				Assert.Equal("8e 00 b0 60 00 00 11 00 01 03 80", Got(sink, 2)[1]);
				// A different channel id shows that a new connection replaced the old one, and the
				// count of 1 shows the old one is gone.
				Assert.NotEqual(nChannel, edi.get_communicationId(DeviceFixture.Params));
				Assert.Equal(ConnectionState.OpenConnected, edi.State);
				Assert.Equal(1, _device.ConnectionCount);
			}
			finally
			{
				edi.Close();
			}
		}

		[Fact]
		public void OwnAddressAndSerialNumberByPropertyFrames()
		{
			KeepingAddresses(() =>
			{
				LocalDownloadEibnetEdi edi = OpenLocal();
				try
				{
					Sink sink = Host.Advise(edi);
					// Two property reads in message codes ac/ab; the sink gets each request
					// followed by its answer, the first answer carrying 11 00, the address read at
					// open.
					Write(edi, "ac 00 02 01 17");
					Write(edi, "ac 00 02 00 4e");
					Assert.Equal(new[] { "ac 00 02 01 17", "ab 00 02 01 17 11 00", "ac 00 02 00 4e", "ab 00 02 00 4e 00 c5" }, Got(sink, 4));

					// The last two bytes of the write become PID 52's value and the EDI's
					// LocalIndividualAddress without a reopen: 11 05 gives 0x1105.
					Assert.Equal(DeviceWriteError.EDISuccess, Write(edi, "a6 00 02 01 17 11 05"));
					Assert.Equal("11 05", Host.Hex(_device.GetProperty(IpObject, PidIa)));
					Assert.Equal(0x1105, edi.LocalIndividualAddress);
				}
				finally
				{
					edi.Close();
				}
			});
		}

		[Fact]
		public void OwnAddressWriteInUseNotFoundOrAdditional()
		{
			KeepingAddresses(() =>
			{
				LocalDownloadEibnetEdi edi = OpenLocal();
				try
				{
					// A refused address write comes out as a COMException from Write, not as a
					// DeviceWriteError.
					Assert.Equal(EibnetLocalDownloadConnector.FALCON_E_DEVICE_HAS_SAME_IA, Host.HResult(() => Write(edi, "a6 00 02 01 17 11 ca")));
					// the device's address changes under the EDI: its own (1.1.0) is nowhere
					_device.SetProperty(IpObject, PidIa, Host.Hex("11 01"));
					Assert.Equal(EibnetLocalDownloadConnector.FALCON_E_DEVICE_CURRENT_IA_NOT_FOUND, Host.HResult(() => Write(edi, "a6 00 02 01 17 11 05")));
					// now it is an additional address: that entry takes the new one
					_device.SetProperty(IpObject, PidAdditionalIas, Host.Hex("11 c9 11 00 11 cb 11 cc"));
					Write(edi, "a6 00 02 01 17 11 05");
					// Only the entry equal to the EDI's address 11 00 is replaced; the other three
					// entries keep their places.
					Assert.Equal("11 c9 11 05 11 cb 11 cc", Host.Hex(_device.GetProperty(IpObject, PidAdditionalIas)));
				}
				finally
				{
					edi.Close();
				}
			});
		}

		[Fact]
		public void MaxApduLengthIsReadFromTheDevice()
		{
			LocalDownloadEibnetEdi local = OpenLocal();
			// A tunneling EDI on the same device, open at the same time as the local one; unlike
			// OpenLocal, its Open result is not checked.
			EibnetEdi tunneling = new EibnetEdi();
			tunneling.Open(Layer.IL_DRIVER, DeviceFixture.Params);
			try
			{
				Assert.Equal(248, local.MaxAPDULengthSupported);
				Assert.Equal(248, tunneling.MaxAPDULengthSupported);
				Assert.Equal(2, _device.ConnectionCount);
			}
			finally
			{
				tunneling.Close();
				local.Close();
			}
		}

		[Fact]
		public void MaxApduLengthOfAClosedLocalDownloadEdiIsNoConnection()
		{
			LocalDownloadEibnetEdi edi = OpenLocal();
			edi.Close();
			// A property read alone is not a statement in C#, so ToString makes the lambda an
			// Action; the getter throws before ToString runs.
			Assert.Equal(EibnetLocalDownloadConnector.FALCON_E_NOCONNECTION, Host.HResult(() => edi.MaxAPDULengthSupported.ToString()));
		}

		[Fact]
		public void TunnelingEdiSetsItsOwnAddressByDeviceManagement()
		{
			KeepingAddresses(() =>
			{
				EibnetEdi edi = new EibnetEdi();
				edi.Open(Layer.IL_DRIVER, DeviceFixture.Params);
				try
				{
					Sink sink = Host.Advise(edi);
					// The tunneling EDI answers the same property reads with codes fc/fb, and its
					// address, 11 c9, differs from the device's 11 00.
					Write(edi, "fc 00 02 01 17");
					Write(edi, "fc 00 02 00 4e");
					Assert.Equal(new[] { "fc 00 02 01 17", "fb 00 02 01 17 11 c9", "fc 00 02 00 4e", "fb 00 02 00 4e 09 1a" }, Got(sink, 4));

					// The write replaces the first entry of PID 53, the EDI's own, and leaves the
					// rest; the count of 1 shows that no second connection was opened.
					Assert.Equal(DeviceWriteError.EDISuccess, Write(edi, "f6 00 02 01 17 11 d0"));
					Assert.Equal("11 d0 11 ca 11 cb 11 cc", Host.Hex(_device.GetProperty(IpObject, PidAdditionalIas)));
					Assert.Equal(0x11D0, edi.LocalIndividualAddress);
					Assert.Equal(1, _device.ConnectionCount);
				}
				finally
				{
					edi.Close();
				}
			});
		}

		[Fact]
		public void TunnelingEdiOwnAddressWriteInUseOrNotFound()
		{
			KeepingAddresses(() =>
			{
				EibnetEdi edi = new EibnetEdi();
				edi.Open(Layer.IL_DRIVER, DeviceFixture.Params);
				try
				{
					// 11 00 is the device's own address in PID 52, so the tunneling EDI may not
					// take it either.
					Assert.Equal(EibnetTunnelingConnector.FALCON_E_DEVICE_HAS_SAME_IA, Host.HResult(() => Write(edi, "f6 00 02 01 17 11 00")));
					// With 11 c9 gone from PID 53, the EDI's current address is in no entry.
					_device.SetProperty(IpObject, PidAdditionalIas, Host.Hex("11 d1 11 ca 11 cb 11 cc"));
					Assert.Equal(EibnetTunnelingConnector.FALCON_E_DEVICE_CURRENT_IA_NOT_FOUND, Host.HResult(() => Write(edi, "f6 00 02 01 17 11 d0")));
				}
				finally
				{
					edi.Close();
				}
			});
		}

		#region the host's network-management object: a native COM object (NetworkManagement.c)

		/// <summary>
		/// Callbacks the native object calls; Cdecl matches its C functions.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate void ReadCallback(int nAddress, int nTimeout, int nParameterType, int nDataLength);

		/// <summary>
		/// Nonzero means the pinged address answered; see bAnswer.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int PingCallback(uint nAddress);

		/// <summary>
		/// Takes the interface ids of the two managed interface types and the two callbacks, and
		/// returns an IUnknown pointer.
		/// </summary>
		[DllImport("libnetworkmanagement.so")]
		private static extern IntPtr nm_create(ref Guid iidCustom, ref Guid iidInternal, ReadCallback read, PingCallback ping);

		/// <summary>the network-management object as the host hands it in (a __ComObject); the ping is answered when bAnswer</summary>
		private sealed class NetworkManagement
		{
			/// <summary>what ReadNetworkParameter got: address, timeout, parameter type, data length</summary>
			public string _sRead = "";
			/// <summary>
			/// The last address the native object pinged; it stays 0 until a ping, which the tests
			/// use to see that none was sent.
			/// </summary>
			public uint _nPinged;
			/// <summary>
			/// Kept in fields for the object's lifetime, so the garbage collector cannot collect
			/// the delegates while native code holds function pointers to them.
			/// </summary>
			private readonly ReadCallback _read;
			private readonly PingCallback _ping;
			public readonly object _object;

			public NetworkManagement(bool bAnswer)
			{
				// Records ReadNetworkParameter's four values as one string, e.g. "0 3000 0 1" for
				// address 0, timeout 3000, parameter type 0, length 1.
				_read = (a, t, p, n) => _sRead = a + " " + t + " " + p + " " + n;
				// Records the pinged address and answers 1 or 0 according to bAnswer.
				_ping = a => { _nPinged = a; return bAnswer ? 1 : 0; };
				Guid custom = typeof(INetworkManagementCustom).GUID, intern = typeof(INetworkManagementInternal).GUID;
				IntPtr unknown = nm_create(ref custom, ref intern, _read, _ping);
				// GetObjectForIUnknown makes a runtime callable wrapper with its own reference;
				// Release then drops the reference nm_create returned, which leaves the wrapper as
				// owner.
				_object = Marshal.GetObjectForIUnknown(unknown);
				Marshal.Release(unknown);
			}
		}

		[Fact]
		public void SetLocalAddressInTheSameLineWritesWithoutAskingTheBus()
		{
			KeepingAddresses(() =>
			{
				EibnetEdi edi = new EibnetEdi();
				edi.Open(Layer.IL_DRIVER, DeviceFixture.Params);
				try
				{
					NetworkManagement nm = new NetworkManagement(true);
					edi.SetLocalAddress(0x11D1, nm._object);
					Assert.Equal("11 d1 11 ca 11 cb 11 cc", Host.Hex(_device.GetProperty(IpObject, PidAdditionalIas)));
					Assert.Equal(0x11D1, edi.LocalIndividualAddress);
					Assert.Equal("", nm._sRead);
					Assert.Equal(0u, nm._nPinged);
				}
				finally
				{
					edi.Close();
				}
			});
		}

		[Fact]
		public void SetLocalAddressInAnotherLinePingsTheAddressFirst()
		{
			KeepingAddresses(() =>
			{
				EibnetEdi edi = new EibnetEdi();
				edi.Open(Layer.IL_DRIVER, DeviceFixture.Params);
				try
				{
					// Nobody answers this ping, so the address counts as free and the write goes
					// ahead.
					NetworkManagement silent = new NetworkManagement(false);
					edi.SetLocalAddress(0x1201, silent._object);
					// Before pinging, the EDI reads a network parameter with these values.
					Assert.Equal("0 3000 0 1", silent._sRead);
					Assert.Equal(0x1201u, silent._nPinged);
					Assert.Equal("12 01 11 ca 11 cb 11 cc", Host.Hex(_device.GetProperty(IpObject, PidAdditionalIas)));

					NetworkManagement answering = new NetworkManagement(true);
					// An answered ping means the address is used: the call throws, and the EDI
					// keeps 0x1201.
					Assert.Equal(EibnetTunnelingConnector.FALCON_E_ADDRESSUSED, Host.HResult(() => edi.SetLocalAddress(0x1302, answering._object)));
					Assert.Equal(0x1302u, answering._nPinged);
					Assert.Equal(0x1201, edi.LocalIndividualAddress);
				}
				finally
				{
					edi.Close();
				}
			});
		}

		#endregion

		[Fact]
		public void StatusOfTheLocalDownloadEdi()
		{
			LocalDownloadEibnetEdi edi = new LocalDownloadEibnetEdi();
			// no connection open: a temporary one
			Assert.Equal(CommunicationFlags.Normal, edi.CheckCommunication(DeviceFixture.Params));
			// The temporary connection CheckCommunication makes is closed again before it returns.
			Assert.Equal(0, _device.ConnectionCount);

			edi.Open(Layer.LayerLocalTl, DeviceFixture.Params);
			// A second device-management client on the device, for CloseBrokenConnection to end.
			CDeviceManagementConnection other = new CDeviceManagementConnection(new CIpv4Hpai(IPAddress.Loopback, 3671), false);
			other.Connect();
			try
			{
				Assert.Equal(CommunicationFlags.Normal, edi.CheckCommunication(DeviceFixture.Params));
				Assert.NotEqual(0, edi.get_communicationId(DeviceFixture.Params));
				Assert.Equal(2, _device.ConnectionCount);
				// Closes the connection with the other client's channel id; the EDI's own stays,
				// and the count drops from 2 to 1.
				edi.CloseBrokenConnection(DeviceFixture.Params, other.CommunicationChannelId);
				Assert.Equal(1, _device.ConnectionCount);
			}
			finally
			{
				// The other client's Disconnect still runs after the device has closed its
				// connection.
				other.Disconnect();
				edi.Close();
			}
			Assert.Equal(ConnectionState.Unopened, edi.State);
		}

		[Fact]
		public void ReconnectsWhenTheDeviceDropsTheConnection()
		{
			LocalDownloadEibnetEdi edi = OpenLocal();
			try
			{
				Sink sink = Host.Advise(edi);
				// The device drops every connection it holds, the EDI's included.
				_device.DropConnections();
				// SequenceEqual needs exactly eDown and then eUp with no other lifetime message;
				// the wait is 8000 ms instead of WaitFor's default 3000.
				sink.WaitFor(s => s.LifeTimes.SequenceEqual(new[] { Host.eDown, Host.eUp }), 8000);
				Assert.Equal(ConnectionState.OpenConnected, edi.State);
				Assert.Equal(1, _device.ConnectionCount);
			}
			finally
			{
				edi.Close();
			}
		}
	}
}
