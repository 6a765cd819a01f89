// Small working replacement for the EibaLog logger (Eiba.Interop.EibaLog).
// Stand-in, not the maker's library: reads LogfileDir from HKLM\Software\Eiba s.c.\EibaLog; set, Log and ErrorLog
// append a timestamped line to <LogfileDir>/<name given to Initialize>.log; not set, IsLogOn is 0 and nothing is written.
using System;
using System.Globalization;
using System.IO;
using Microsoft.Win32;

namespace Eiba.Interop.EibaLog
{
	public interface ILog
	{
		void Initialize(int nFlags, string sName);
		int IsLogOn { get; }
		void Log(string sText);
		void ErrorLog(string sText);
	}

	public class EibaLog : ILog
	{
		private const string RegistryKeyPath = @"Software\Eiba s.c.\EibaLog";
		private const string RegistryValueName = "LogfileDir";

		private static readonly object _lockFiles = new object();
		private string _sFileName;

		public void Initialize(int nFlags, string sName)
		{
			_sFileName = null;
			string sDir = ReadLogfileDir();
			if (!string.IsNullOrEmpty(sDir))
			{
				_sFileName = Path.Combine(sDir, sName + ".log");
			}
		}

		public int IsLogOn
		{
			get { return _sFileName != null ? 1 : 0; }
		}

		public void Log(string sText)
		{
			Append("INFO ", sText);
		}

		public void ErrorLog(string sText)
		{
			Append("ERROR", sText);
		}

		private void Append(string sKind, string sText)
		{
			string sFileName = _sFileName;
			if (sFileName == null)
			{
				return;
			}
			string sLine = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
				+ " " + sKind + " " + sText + Environment.NewLine;
			lock (_lockFiles)
			{
				try
				{
					File.AppendAllText(sFileName, sLine);
				}
				catch (Exception)
				{
					// a log that cannot be written is no reason to fail
				}
			}
		}

		private static string ReadLogfileDir()
		{
			try
			{
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath))
				{
					return key == null ? null : key.GetValue(RegistryValueName) as string;
				}
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
