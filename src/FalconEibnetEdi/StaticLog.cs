/*
 * Writes error and info lines to an EibaLog logger that is created on first use, prefixing each
 * line with the managed thread id. Every logging call reads the Log property, so the first call
 * creates the logger. If creation throws, _log stays null, messages are dropped, and the next call
 * tries again.
 */
using System;
using Eiba.Interop.EibaLog;
using System.Threading;

namespace FalconEibnetEdi
{
    public class StaticLog
    {
        //Test- und Logobjekt. Beim Anlegen der DLL (also der ersten Referenzierung von EdiAdapter ist es noch nicht vorhanden
        //und muss nachgeladen werden.
        private ILog _log = null;

        public StaticLog()
        {

        }

        ~StaticLog()
        {
            if (_log != null)
            {
                _log = null;
            }
        }

        public void LogError(string text)
        {
            if (LoggingEnabled)
            {
                Log.ErrorLog(Thread.CurrentThread.ManagedThreadId + " " + text);
            }
        }

        public void LogError(System.Exception ex)
        {
            if (LoggingEnabled)
            {
                Log.ErrorLog(System.Threading.Thread.CurrentThread.ManagedThreadId + " Source(" + ex.Source + ") Message:" + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// True only when the logger exists and its IsLogOn flag is non-zero, so info text can be
        /// silenced while errors still go out.
        /// </summary>
        public bool InfoLogOn
        {
            get { return LoggingEnabled && (Log.IsLogOn != 0); }
        }

        public void LogInfo(string text)
        {
            if (LoggingEnabled && InfoLogOn)
            {
                Log.Log(Thread.CurrentThread.ManagedThreadId + " " + text);
            }
        }

        private bool LoggingEnabled
        {
            get { return Log != null; }
        }

        public ILog Log
        {

            get
            {
                if (_log == null)
                {
                    // Checks _log again inside the lock, so two threads arriving together create
                    // at most one logger.
                    lock (this)
                    {
                        try
                        {
                            if (_log == null)
                            {
                                ILog log = new EibaLog();
                                log.Initialize(0, "FalconEibnetEdi");
                                // Stored only after Initialize returns, so a logger whose
                                // Initialize threw is never kept.
                                _log = log;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                return _log;
            }
        }

    }
}
