// Host example: does the part of Falcon (the KNX runtime that loads an EDI) and no more.
// Usage: FalconHost <tunneling|localdownload|routing> "<open parameters>" [--busmon] [--listen seconds] [hex cEMI frame ...]
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using EIBA.Interop.Falcon;
using FalconEibnetEdi;

namespace FalconHost
{
	/// <summary>the sink Falcon advises: prints each message the EDI hands up</summary>
	public class PrintingSink : ICustomcEmiMessageEvent
	{
		/// <summary>
		/// Runs once Main has registered this sink with Advise; prints the service and the first
		/// wLength bytes of the frame.
		/// </summary>
		public void NewMessage(FalconMessage2 newVal)
		{
			Console.WriteLine("<- " + newVal.eService + ": " + Program.ToHex(newVal.rMessage.cData, newVal.rMessage.wLength));
		}
	}

	public class Program
	{
		private const string Usage = "usage: FalconHost <tunneling|localdownload|routing> \"<open parameters>\" [--busmon] [--listen seconds] [hex cEMI frame ...]";

		public static string ToHex(byte[] data, int length)
		{
			// Clamps the length to the array, so a wLength larger than cData prints only what
			// exists; bytes 0x11 0x2B give "11 2B".
			return BitConverter.ToString(data, 0, Math.Min(length, data.Length)).Replace("-", " ");
		}

		public static FalconMessage2 CreateFalconMessage2(string sHexFrame)
		{
			// Spaces are removed, so "11 00 bc e0" and "1100bce0" both give 4 bytes; an odd
			// trailing digit is dropped because the length is halved. A non-hex digit throws
			// FormatException.
			string sHex = sHexFrame.Replace(" ", "");
			FalconMessage2 msg = new FalconMessage2();
			msg.cMessageLength = (ushort)Marshal.SizeOf(typeof(FalconMessage2));
			msg.eService = FalconService.EIBEMI2Data;
			// The buffer holds at most 512 bytes, so a longer frame throws
			// IndexOutOfRangeException while it is filled.
			msg.rMessage.cData = new byte[512];
			msg.rMessage.wLength = (ushort)(sHex.Length / 2);
			for (int i = 0; i < msg.rMessage.wLength; i++)
				msg.rMessage.cData[i] = Convert.ToByte(sHex.Substring(2 * i, 2), 16);
			return msg;
		}

		/// <summary>
		/// Returns 2 for bad arguments, 1 when any exception ends the run (after Unadvise and Close
		/// in finally), and 0 after listening and printing the address and state.
		/// </summary>
		public static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine(Usage);
				return 2;
			}

			IEdiCustom2 edi;
			// The default layer, with LayerLocalTl for localdownload; --busmon is parsed after
			// this switch and overrides either choice.
			Layer eLayer = Layer.IL_DRIVER;
			switch (args[0])
			{
				case "tunneling": edi = new EibnetEdi(); break;
				case "routing": edi = new EibnetRoutingEdi(); break;
				case "localdownload": edi = new LocalDownloadEibnetEdi(); eLayer = Layer.LayerLocalTl; break;
				default: Console.Error.WriteLine("unknown edi " + args[0]); return 2;
			}

			int nListenSeconds = 3;
			System.Collections.Generic.List<string> lstFrames = new System.Collections.Generic.List<string>();
			// args[1] is the open-parameter string, so options start at index 2; any argument that
			// is not an option is taken as a frame and sent in order.
			for (int i = 2; i < args.Length; i++)
			{
				if (args[i] == "--busmon")
					eLayer = Layer.IL_SYSTEM;
				else if (args[i] == "--listen")
				{
					// --listen takes the next argument; a missing or non-integer value exits with
					// the usage text and code 2.
					if (i + 1 >= args.Length || !int.TryParse(args[++i], out nListenSeconds))
					{
						Console.Error.WriteLine(Usage);
						return 2;
					}
				}
				else
					lstFrames.Add(args[i]);
			}

			bool bOpen = false;
			IConnectionPoint cp = null;
			int nCookie = 0;
			try
			{
				Console.WriteLine("Open(" + eLayer + ") = " + edi.Open(eLayer, args[1]));
				// Set only after Open returns, so finally calls Close only on an EDI that opened.
				bOpen = true;

				Guid iid = typeof(ICustomcEmiMessageEvent).GUID;
				((IConnectionPointContainer)edi).FindConnectionPoint(ref iid, out cp);
				cp.Advise(new PrintingSink(), out nCookie);
				Console.WriteLine("Advise: cookie " + nCookie);
				edi.RequestAsyncLifeTimeInfo();

				foreach (string sFrame in lstFrames)
				{
					Console.WriteLine("-> " + sFrame);
					try
					{
						// Only a COMException from one Write is caught here, so the remaining
						// frames are still sent; any other exception ends the run.
						Console.WriteLine("Write = " + ((IEdicEmi)edi).Write(CreateFalconMessage2(sFrame)));
					}
					catch (COMException ex)
					{
						Console.WriteLine("Write: COMException 0x" + ex.ErrorCode.ToString("X8") + ": " + ex.Message);
					}
				}

				Thread.Sleep(nListenSeconds * 1000);

				int nAddress = edi.LocalIndividualAddress;
				// Area is the top 4 bits, line the next 4 and device the low 8; 0x1105 prints as
				// 1.1.5.
				Console.WriteLine("LocalIndividualAddress = " + (nAddress >> 12) + "." + ((nAddress >> 8) & 0x0F) + "." + (nAddress & 0xFF)
					+ " (0x" + nAddress.ToString("X4") + ")");
				Console.WriteLine("State = " + edi.State);
				return 0;
			}
			catch (COMException ex)
			{
				Console.Error.WriteLine("COMException 0x" + ex.ErrorCode.ToString("X8") + ": " + ex.Message);
				return 1;
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(ex.GetType().Name + ": " + ex.Message);
				return 1;
			}
			finally
			{
				// A cookie of 0 means Advise never succeeded, so there is nothing to unadvise; the
				// sink is removed before the EDI closes.
				if (nCookie != 0)
					cp.Unadvise(nCookie);
				if (bOpen)
				{
					edi.Close();
					Console.WriteLine("Closed");
				}
			}
		}
	}
}
