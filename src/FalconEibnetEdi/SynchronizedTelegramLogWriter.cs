/*
 * Appends telegram text lines to one file per wrapped COM object. The file is guarded by a named
 * system mutex built from the file path, so writers in any process that use the same path take
 * turns. The constructor fixes the path and the mutex once. Append then locks, writes one line and
 * unlocks, and drops the line on timeout or on any error.
 */
using System;
using System.Threading;
using EIBA.Interop.Falcon;

namespace FalconEibnetEdi
{

	public class SynchronizedTelegramLogWriter
	{
		private Mutex _mutex;
		private string _filename = @"C:\";

		public SynchronizedTelegramLogWriter(IEdiCustom2 theThis)
		{
			IntPtr theThisPointer = IntPtr.Zero;
			try {
				//// nach HKEY_LOCAL_MACHINE\Software\Eiba s.c.\EibaLog
				try {
					Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Eiba s.c.\EibaLog");
					this._filename = (string)key.GetValue("LogfileDir");
					this._filename += @"\";
					key.Close();
				} catch (Exception){
					// irgendeine Exception, kann ignoriert werden, wenn nicht, erfolgt der Log ins root-directory
				}
				theThisPointer = System.Runtime.InteropServices.Marshal.GetIUnknownForObject(theThis);
				// The IUnknown pointer is written as hex, so pointer 0x1A2B3C gives
				// Telegrams_001a2b3c.hlg.
				this._filename += System.String.Format("Telegrams_{0}.hlg", theThisPointer.ToInt64().ToString("x8"));

				// A backslash in a mutex name separates a namespace prefix, so it is replaced by a
				// slash.
				string slashed_filename = this._filename.Replace("\\", "/");	// nötig!
				string mutex_name = System.String.Format("EIBA-fsync-{0}", slashed_filename);
		
				this._mutex = new Mutex(false, mutex_name);

			} finally {
				if (theThisPointer != IntPtr.Zero) {
					System.Runtime.InteropServices.Marshal.Release(theThisPointer);
				}
			}			
		}

		public void Append(string text)
		{
			try {
				bool bOwned;
				try {
					// Waits at most one second, after which this line is not written.
					bOwned = this._mutex.WaitOne(1000, true);
				} catch (AbandonedMutexException) {
					bOwned = true; // the mutex is ours, its last owner ended without releasing it
				}
				if (bOwned) {
					System.IO.StreamWriter stream = null;

					try {
						stream = new System.IO.StreamWriter(new System.IO.FileStream(this._filename, System.IO.FileMode.OpenOrCreate));
						stream.BaseStream.Seek(0, System.IO.SeekOrigin.End);
						stream.WriteLine(text);
					} finally {
						if (stream != null) {
							stream.Close();
						}
						// Sits in the same finally as the stream close, so a failed open or write
						// still frees the mutex.
						this._mutex.ReleaseMutex();
					}
				}
			} catch (Exception) {
				// irgendeine Exception, kann ignoriert werden
			}
		}

	}

}
