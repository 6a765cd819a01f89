// Plain stand-in for a KNXnet/IP interface/router device (not a real one): one open tunnel or device management connection.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading;

namespace KnxDevice
{
	internal enum ChannelKind
	{
		LinkLayerTunnel,
		BusmonitorTunnel,
		DeviceManagement
	}

	/// <summary>
	/// A communication channel: its endpoints, the expected receive sequence, and a send queue whose thread
	/// sends each cEMI frame with the channel's send counter and waits for the acknowledge (one resend after 1 s).
	/// </summary>
	internal sealed class Channel
	{
		private const int AckTimeoutMilliseconds = 1000;

		private readonly Device _device;
		private readonly BlockingCollection<byte[]> _queue = new BlockingCollection<byte[]>();
		private readonly AutoResetEvent _ackEvent = new AutoResetEvent(false);
		private readonly Thread _thread;
		private volatile int _awaitedSeq = -1;
		private volatile bool _closed;
		private byte _sendSeq;

		public readonly byte _id;
		public readonly ChannelKind _kind;
		/// <summary>tunnel slot 0..maxTunnels-1 (its address is element slot+1 of PID 53), -1 for device management</summary>
		public readonly int _slot;
		public readonly IPEndPoint _controlEndPoint;
		public readonly IPEndPoint _dataEndPoint;
		/// <summary>the sequence number expected in the next request from the client</summary>
		public byte _receiveSeq;

		public Channel(Device device, byte id, ChannelKind kind, int slot, IPEndPoint controlEndPoint, IPEndPoint dataEndPoint)
		{
			_device = device;
			_id = id;
			_kind = kind;
			_slot = slot;
			_controlEndPoint = controlEndPoint;
			_dataEndPoint = dataEndPoint;
			_thread = new Thread(SendLoop);
			_thread.IsBackground = true;
			_thread.Name = "KnxDevice channel " + id;
			_thread.Start();
		}

		public bool IsTunnel
		{
			get { return _kind != ChannelKind.DeviceManagement; }
		}

		/// <summary>queues a cEMI frame to send to the client</summary>
		public void Enqueue(byte[] cemi)
		{
			try
			{
				if (!_closed)
					_queue.Add(cemi);
			}
			catch (InvalidOperationException)
			{
				// closed meanwhile
			}
		}

		/// <summary>an acknowledge (TUNNELING_ACK / DEVICE_CONFIGURATION_ACK) came from the client</summary>
		public void Acknowledged(byte seq)
		{
			if (_awaitedSeq == seq)
				_ackEvent.Set();
		}

		public void Close()
		{
			_closed = true;
			_queue.CompleteAdding();
			_ackEvent.Set();
		}

		private void SendLoop()
		{
			ushort serviceType = IsTunnel ? Frames.TunnelingRequest : Frames.DeviceConfigurationRequest;
			try
			{
				foreach (byte[] cemi in _queue.GetConsumingEnumerable())
				{
					if (_closed)
						break;

					byte seq = _sendSeq;
					byte[] frame = Frames.Build(serviceType, new byte[] { 0x04, _id, seq, 0x00 }, cemi);
					_ackEvent.Reset();
					_awaitedSeq = seq;
					_device.Send(frame, _dataEndPoint);
					if (!_ackEvent.WaitOne(AckTimeoutMilliseconds) && !_closed)
					{
						_device.Print("channel " + _id + ": no ack for seq " + seq + ", sending again");
						_device.Send(frame, _dataEndPoint);
						if (!_ackEvent.WaitOne(AckTimeoutMilliseconds) && !_closed)
							_device.Print("channel " + _id + ": no ack for seq " + seq + ", going on");
					}
					_awaitedSeq = -1;
					_sendSeq = (byte)(seq + 1);
				}
			}
			catch (Exception ex)
			{
				if (!_closed)
					_device.Print("channel " + _id + ": send loop failed: " + ex.Message);
			}
		}
	}
}
