/*
 * Turns a connection parameter string of quoted tags such as IpAddr='…' Port='…' NAT='on'
 * TestMode='1' into an IPv4 address/port pair plus mode flags, and maps Falcon layers onto
 * tunnelling layers. CheckOpenParams drives the parse: it pulls each tag out with its own
 * extractor and converts the port. It then tries the address as a literal IP and falls back to a
 * DNS lookup. Missing IP or port tags raise ArgumentException, and an unresolvable host surfaces
 * as an HRESULT exception through ThrowHResult.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

using EIBA.Interop.Falcon;
using Eiba.Interop.EibaLog;

using Knx.EibnetIp.Types;
using Knx.EibnetIp.Enumerator;

namespace FalconEibnetEdi
{
	public class CommonEibnetConnector
	{
		/// <summary>
		/// Shared by every call to GetLocalIpAddressFromNicName, which reloads it before each
		/// search.
		/// </summary>
		private static NetworkAdapterEnumerator _networkAdapterEnumerator = new NetworkAdapterEnumerator();

		public const uint FALCON_E_HOST_NOT_FOUND =0xC0042A4C;
		
		/// <summary>
		/// Walks the adapters the enumerator reports and parses the address of the first one whose
		/// name equals NicName exactly (case-sensitive); returns null when the enumeration ends
		/// without a match.
		/// </summary>
		public static IPAddress GetLocalIpAddressFromNicName( string NicName )
		{
			_networkAdapterEnumerator.Load();
			bool success = true;
			do
			{
				string ipAddr, nic;

				success = _networkAdapterEnumerator.FindNext( out ipAddr, out nic );
				if (success)
				{
					if (nic == NicName)
					{
						return IPAddress.Parse( ipAddr );
					}
				}
			} while( success );

			return null;
		}

		public static CIpv4Hpai CheckOpenParams(string sParams, ref bool natMode, ref int testMode)
		{
			natMode = false;
			StaticLog log = new StaticLog();
			log.LogInfo("Parsing ParamString \"" + sParams + "\"");
			try
			{
				string ipAddrOrHostName = GetIpAddressFromConnectionString(sParams);
				log.LogInfo("  IP address or host name: \"" + ipAddrOrHostName + "\"");

				string sPort = GetPortAsStringFromConnectionString(sParams);
				log.LogInfo("  Port: \"" +sPort + "\"");
				
				// Base-10 conversion: "70000" overflows UInt16 and "abc" is not a number, so both
				// land in the general catch below, which logs and rethrows them.
				UInt16 port = Convert.ToUInt16(sPort, 10);
				log.LogInfo("  Port number: " + port);

                natMode = GetNatActiveFromConnectionString(sParams);
                log.LogInfo("NAT mode: " + (natMode?" (on)": " (off)"));

				testMode = GetTestModeFromConnectionString(sParams);

				//try to parse or get ip address
				try
				{
					// A literal address wins; any parse failure is swallowed here so the text can
					// be resolved as a host name instead.
					IPAddress ipAddr = IPAddress.Parse(ipAddrOrHostName);
					log.LogInfo("  IP address: " + ipAddr);
					return new CIpv4Hpai(ipAddr, port);
				}
				catch (System.Exception)
				{
				}


				//if the parsing fails try to get dns entry
				try
				{
					log.LogInfo("  host name: \"" + ipAddrOrHostName + "\"");
					IPHostEntry hostEntry = Dns.GetHostEntry(ipAddrOrHostName);
					// Only the first IPv4 entry is used; if the host has none, First throws and
					// the catch below turns that into the host-not-found HRESULT.
					IPAddress ipAddr = hostEntry.AddressList.First(a => a.AddressFamily == AddressFamily.InterNetwork);
					log.LogInfo("  IP address: " + ipAddr);
					return new CIpv4Hpai(ipAddr, port);
				}
				catch (System.Exception e)
				{
					log.LogError(e);
					// ThrowExceptionForHR throws for this code, so control leaves here; the log
					// and throw after the outer try give the method an ending that throws on every
					// path.
					ThrowHResult(FALCON_E_HOST_NOT_FOUND);
				}
			}
			catch (ArgumentException e)
			{
				log.LogError(e);
				throw e;
			}
			catch (System.Exception e)
			{
				log.LogError(e);
				throw;
			}
			log.LogError("Illegal ParamString: \"" + sParams + "\"");
			throw new ArgumentException();
		}

		/// <summary>
		/// Returns the text between the first "Port='" and the next single quote; Port='' yields
		/// "", which then fails conversion. A missing tag or closing quote throws
		/// ArgumentException.
		/// </summary>
		private static string GetPortAsStringFromConnectionString(string sConnectionString)
		{
			string sStart = "Port='";
			//find opening tag
			int portStartIndex = sConnectionString.IndexOf(sStart);

			if (portStartIndex != -1)
			{
				//move index behind tag
				portStartIndex += sStart.Length;

				//find closing tag
				int portEndIndex = sConnectionString.IndexOf('\'', portStartIndex);

				//check closing tag
				if (portEndIndex != -1)
				{
					//extract port substring
					return sConnectionString.Substring(portStartIndex, portEndIndex - portStartIndex);
				}
			}
			//exception
			throw new ArgumentException("connection string \"" + sConnectionString + "\" does not contain port information");
		}

		/// <summary>
		/// Same extraction for the IpAddr tag; the value may be a literal address or a host name.
		/// </summary>
		private static string GetIpAddressFromConnectionString(string sConnectionString)
		{
			string sStart = "IpAddr='";
			//find opening tag
			int ipAddrStartIndex = sConnectionString.IndexOf(sStart);

			if (ipAddrStartIndex != -1)
			{
				//move index behind tag
				ipAddrStartIndex += sStart.Length;

				//find closing tag
				int ipAddrEndIndex = sConnectionString.IndexOf('\'', ipAddrStartIndex);

				//check closing tag
				if (ipAddrEndIndex != -1)
				{
					//extract IP address substring
					return sConnectionString.Substring(ipAddrStartIndex, ipAddrEndIndex - ipAddrStartIndex);
				}
			}
			//exception
			throw new ArgumentException("connection string \"" + sConnectionString + "\" does not contain IP address information");
		}

		/// <summary>
		/// Unlike the IP and port helpers, a missing NIC tag is not an error and yields an empty
		/// string.
		/// </summary>
		public static string GetNicFromConnectionString(string sConnectionString)
		{
			string sStart = "NIC='";
			//find opening tag
			int nicStartIndex = sConnectionString.IndexOf(sStart);

			if (nicStartIndex != -1)
			{
				//move index behind tag
				nicStartIndex += sStart.Length;

				//find closing tag
				int nicEndIndex = sConnectionString.IndexOf('\'', nicStartIndex);

				//check closing tag
				if (nicEndIndex != -1)
				{
					//extract NIC substring
					return sConnectionString.Substring(nicStartIndex, nicEndIndex - nicStartIndex);
				}
			}
			return "";
		}

        private static bool GetNatActiveFromConnectionString(string sConnectionString)
        {
            string sStart = "NAT='";
            //find opening tag
            int natStartIndex = sConnectionString.IndexOf(sStart);

            if (natStartIndex != -1)
            {
                //move index behind tag
                natStartIndex += sStart.Length;

                //find closing tag
                int natEndIndex = sConnectionString.IndexOf('\'', natStartIndex);

                //check closing tag
                if (natEndIndex != -1)
                {
                    //extract NAT substring
                    string nat = (sConnectionString.Substring(natStartIndex, natEndIndex - natStartIndex));
                    // Case-insensitive, so 'ON' and 'On' also enable NAT; any other value or a
                    // missing tag means off.
                    return (nat.ToLower() == "on");
                }
            }
            return false;
        }


		private static int GetTestModeFromConnectionString(string sConnectionString)
		{
			string sStart = "TestMode='";
			//find opening tag
			int tstStartIndex = sConnectionString.IndexOf(sStart);

			if (tstStartIndex != -1)
			{
				//move index behind tag
				tstStartIndex += sStart.Length;

				//find closing tag
				int tstEndIndex = sConnectionString.IndexOf('\'', tstStartIndex);

				//check closing tag
				if (tstEndIndex != -1)
				{
					//extract test mode substring
					string tstMode = (sConnectionString.Substring(tstStartIndex, tstEndIndex - tstStartIndex));
					// Non-numeric text or values outside Int16 range throw from Convert.ToInt16.
					return Convert.ToInt16(tstMode);
				}
			}
			return 0;
		}


		/// <summary>
		/// IL_SYSTEM selects bus-monitor tunnelling, IL_DRIVER keeps the link-layer default, and
		/// any other layer throws ArgumentException.
		/// </summary>
		public static TunnelingKnxLayer ConvertLayer(Layer FalconLayer)
		{
			TunnelingKnxLayer Out = TunnelingKnxLayer.TL_LINK;
			switch(FalconLayer)
			{
				case Layer.IL_SYSTEM:
					Out = TunnelingKnxLayer.TL_BUSMONITOR;
					break;
				case Layer.IL_DRIVER:
					break;
				default:
					throw new ArgumentException();
			}
			return Out;
		}

        public static void ThrowHResult(uint hr)
        {
            System.Runtime.InteropServices.Marshal.ThrowExceptionForHR((int)hr);
        }
	}
}
