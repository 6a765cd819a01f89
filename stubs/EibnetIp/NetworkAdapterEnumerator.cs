// Small working replacement for the KNXnet/IP client stack (Knx.EibnetIp): the network adapter enumerator.
// Stand-in, not the maker's library: lists this machine's IPv4 addresses with the name of their interface
// (System.Net.NetworkInformation; under Mono on Linux the names are "lo", "eth0" …, so NIC='lo' gives 127.0.0.1).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Knx.EibnetIp.Enumerator
{
	public class NetworkAdapterEnumerator
	{
		private readonly List<KeyValuePair<string, string>> _lstAdapters = new List<KeyValuePair<string, string>>();
		private int _nNext;

		/// <summary>reads the IPv4 addresses of all interfaces and starts the enumeration anew</summary>
		public void Load()
		{
			lock (_lstAdapters)
			{
				_lstAdapters.Clear();
				_nNext = 0;
				NetworkInterface[] aInterfaces;
				try
				{
					aInterfaces = NetworkInterface.GetAllNetworkInterfaces();
				}
				catch (NetworkInformationException)
				{
					return;
				}
				foreach (NetworkInterface nic in aInterfaces)
				{
					IPInterfaceProperties props;
					try
					{
						props = nic.GetIPProperties();
					}
					catch (Exception)
					{
						continue;
					}
					foreach (UnicastIPAddressInformation addrInfo in props.UnicastAddresses)
					{
						if (addrInfo.Address.AddressFamily == AddressFamily.InterNetwork)
						{
							_lstAdapters.Add(new KeyValuePair<string, string>(addrInfo.Address.ToString(), nic.Name));
						}
					}
				}
			}
		}

		/// <summary>the next IPv4 address and its interface's name; false when there is none left</summary>
		public bool FindNext(out string ip, out string nicName)
		{
			lock (_lstAdapters)
			{
				if (_nNext < _lstAdapters.Count)
				{
					ip = _lstAdapters[_nNext].Key;
					nicName = _lstAdapters[_nNext].Value;
					++_nNext;
					return true;
				}
			}
			ip = null;
			nicName = null;
			return false;
		}
	}
}
