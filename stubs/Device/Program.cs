// Plain stand-in for a KNXnet/IP interface/router device (not a real one): the program around it.
using System;
using System.Net;
using System.Threading;

namespace KnxDevice
{
	/// <summary>
	/// KnxDevice.exe [ip [port [maxTunnels]]] (default 127.0.0.1 3671 4).
	/// Reads stdin lines: "drop" drops all connections, "quit" stops. At the end of stdin it keeps running until killed.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			IPAddress address = IPAddress.Loopback;
			int port = Device.RoutingPort;
			int maxTunnels = 4;
			try
			{
				if (args.Length > 0)
					address = IPAddress.Parse(args[0]);
				if (args.Length > 1)
					port = int.Parse(args[1]);
				if (args.Length > 2)
					maxTunnels = int.Parse(args[2]);
			}
			catch (FormatException)
			{
				Console.Error.WriteLine("usage: KnxDevice.exe [ip [port [maxTunnels]]]");
				return 2;
			}

			using (Device device = new Device(address, port, maxTunnels))
			{
				device.Start();
				Console.WriteLine("type \"drop\" to drop all connections, \"quit\" to stop");
				while (true)
				{
					string line = Console.In.ReadLine();
					if (line == null)
					{
						// no (more) stdin, as under CI: run until killed
						Thread.Sleep(Timeout.Infinite);
					}
					line = line.Trim();
					if (line == "drop")
						device.DropConnections();
					else if (line == "quit")
						break;
					else if (line.Length > 0)
						Console.WriteLine("unknown command \"" + line + "\" (drop, quit)");
				}
			}
			return 0;
		}
	}
}
