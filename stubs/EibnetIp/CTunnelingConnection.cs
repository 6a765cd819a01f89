// Small working replacement for the KNXnet/IP client stack (Knx.EibnetIp), not the maker's library:
// a tunneling connection (KNXnet/IP 1.0 over UDP). Only the members that the EDIs in src/ use.
using System;
using System.Net;
using Knx.EibnetIp.Types;

namespace Knx.EibnetIp.CoreImpl
{
	/// <summary>
	/// A KNXnet/IP tunnel: CONNECT_REQUEST with CRI 04 04 layer 00, cEMI frames both ways in TUNNELING_REQUESTs.
	/// </summary>
	public class CTunnelingConnection : CEibnetIpConnection
	{
		private TunnelingKnxLayer _tunnelingLayer = TunnelingKnxLayer.TunnelingLinkLayer;
		private ushort _individualAddress;

		/// <param name="deviceInfo">the server's control endpoint (and the local address asked for)</param>
		/// <param name="natMode">true: HPAIs 0.0.0.0:0</param>
		public CTunnelingConnection(DeviceInfo deviceInfo, bool natMode)
			: base(deviceInfo.ControlEndpoint, deviceInfo.LocalAddress, natMode)
		{
		}

		/// <summary>
		/// A connection without a server, only for CloseBrokenConnection of a channel that an earlier connection
		/// of this process left open: the server is the one that connection used from the given local endpoint.
		/// </summary>
		public CTunnelingConnection()
			: base(null, IPAddress.Loopback, false)
		{
		}

		/// <summary>the KNX layer asked for in CONNECT_REQUEST (Undefined: link layer)</summary>
		public TunnelingKnxLayer TunnelingLayer
		{
			get { return _tunnelingLayer; }
			set { _tunnelingLayer = value; }
		}

		/// <summary>the tunnel's individual address from the CONNECT_RESPONSE</summary>
		public ushort IndividualAddress
		{
			get { return _individualAddress; }
		}

		protected override byte[] GetConnectionRequestInformation()
		{
			byte layer = (byte)_tunnelingLayer;
			if (_tunnelingLayer == TunnelingKnxLayer.Undefined)
				layer = (byte)TunnelingKnxLayer.TunnelingLinkLayer;
			return new byte[] { 0x04, 0x04, layer, 0x00 };
		}

		protected override ushort DataRequestService
		{
			get { return TunnelingRequest; }
		}

		protected override ushort DataAckService
		{
			get { return TunnelingAck; }
		}

		protected override void OnConnected(byte[] crd)
		{
			// CRD 04 04 address
			if (crd.Length >= 4 && crd[1] == 0x04)
				_individualAddress = (ushort)((crd[2] << 8) | crd[3]);
			else
				Log.Error("Connect: CONNECT_RESPONSE without a tunneling CRD");
		}
	}
}
