/*
 * Writes exception reports to a log file on a background thread, one file per run of the process.
 * Logger's static constructor creates one LogHelper, which starts the worker thread and purges old
 * log files. Logger.Log wraps an exception in an ExceptionEntry and queues it through AddEntry.
 * The worker opens the file, writes system information, then drains the shared static queue under
 * a mutex each time it is signalled. Stop sets the Exit action, wakes the worker, and blocks until
 * the worker has written the remaining entries and closed the file.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Diagnostics;
using Prirelix.GarreRia;

namespace Prirelix.ElriVioing
{
	internal class LogHelper
	{
        /// <summary>
        /// Passed as the fallback to the settings lookup in GetDaysToKeep.
        /// </summary>
        private const int _nDaysToKeep = 5;

        /// <summary>
        /// Set by AddEntry and Stop to wake the worker.
        /// </summary>
        private static AutoResetEvent _evtLog;
        /// <summary>
        /// Set once by the worker after it closes the file; Stop waits on it.
        /// </summary>
        private static AutoResetEvent _evtLogEnd;
        /// <summary>
        /// Guards _entryQueue and the writes to _action.
        /// </summary>
        private static Mutex _qControl;
        
        private Thread _logThread;
        private static ThreadAction _action;
        private static Queue _entryQueue;

        static LogHelper()
        {
            _action  = ThreadAction.None;

            _evtLog = new AutoResetEvent(false);
            _evtLogEnd = new AutoResetEvent(false);
            _qControl = new Mutex();

            _entryQueue = new Queue();
        }

        public LogHelper()
        {
            // Each instance starts its own worker, but all workers share the static queue and
            // events; Logger creates exactly one.
            _logThread = new Thread(new ThreadStart(Log));
            // Not marked as background, so this thread keeps the process alive until Stop lets it
            // finish.
            _logThread.Priority = System.Threading.ThreadPriority.BelowNormal;

            _logThread.Start();
        }

        public void Stop()
        {
            _qControl.WaitOne();
            _action = ThreadAction.Exit;
            _qControl.ReleaseMutex();
            _evtLog.Set();

            // Returns only after the worker has written every queued entry and closed the file.
            _evtLogEnd.WaitOne();
        }

        public static void AddEntry(QueueEntry entry)
        {
            _qControl.WaitOne();
            _entryQueue.Enqueue(entry);
            // The action is a shared static written under the mutex; once Stop has set Exit, an
            // entry added later leaves it, so the worker still ends.
            if (_action != ThreadAction.Exit)
                _action = ThreadAction.ProcessEntry;
            _qControl.ReleaseMutex();

            // Signalled after the mutex is released, so the woken worker can take the lock at
            // once.
            _evtLog.Set();
        }

        /// <summary>
        /// Writes a separator line, then each item through its ToString. A null list writes nothing
        /// at all, not even the separator.
        /// </summary>
        private static void WriteEntries2Log(ArrayList logEntries, StreamWriter write)
        {
            if (logEntries == null)
            {
                return;
            }

            write.WriteLine("**********");
            for (int i = 0; i < logEntries.Count; i ++)
            {
                write.WriteLine(logEntries[i]);
            }
            // Flushing after each block puts entries on disk even if the process ends before Stop.
            write.Flush();
        }

        private static ArrayList GetSysInfoLogEntries()
        {
            ArrayList sysInfoLogEntries = new ArrayList();

            sysInfoLogEntries.Add("System information:");

            // OS
            OperatingSystem osInfo = Environment.OSVersion;
            sysInfoLogEntries.Add("Platform: " + osInfo.Platform.ToString());
            sysInfoLogEntries.Add("Version: " + osInfo.Version.ToString());

            // Current directory
            sysInfoLogEntries.Add("Current directory: " + Environment.CurrentDirectory);

            // Network connection
            sysInfoLogEntries.Add("Network connection: " + (SystemInformation.Network ? "Yes" : "No"));

            // Printers
            sysInfoLogEntries.Add("\nPrinters:");
            PrinterSettings.StringCollection printers = PrinterSettings.InstalledPrinters;
            sysInfoLogEntries.Add("\n" + printers.Count.ToString() + " printers installed:");
            foreach (object printer in printers)
            {
                sysInfoLogEntries.Add("\t" + printer.ToString() );
            }
            
            // The printer in use and whether it is the default are reported separately from the
            // installed list above.
            PrinterSettings setting = new PrinterSettings();
            sysInfoLogEntries.Add("Printer in use: " + setting.PrinterName + ", " + 
                (setting.IsDefaultPrinter ? "Default" : "Not default") );

            return sysInfoLogEntries;
        }

        private static string GetLogDirectory()
        {
            string logDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			// Under the machine-wide application data folder, so every user of the machine writes
			// to the same directory.
			logDir = Path.Combine(logDir, @"Prirelix\Log");

            return logDir;
        }

        private int GetDaysToKeep()
        {
            // The cast requires the lookup to return a boxed int.
            return ((int)GarreRia.GarreRia.GetValue("Log", "DaysToKeep", _nDaysToKeep));
        }

        /// <summary>
        /// Deletes .log files created before now minus the retention period. With 5 days, running
        /// at noon removes files created before noon five days earlier. Logger calls this right
        /// after the worker starts, possibly before the worker has created the directory. Any
        /// exception, such as that missing directory, is swallowed.
        /// </summary>
        public void PurgeOldFiles()
        {
            try
            {
                int iDaysToKeep = GetDaysToKeep();
                // Zero turns purging off.
                if ( iDaysToKeep == 0 )
                    return;

                DateTime dtOldFiles = DateTime.Now.AddDays(-1 * iDaysToKeep);

                string logDir = GetLogDirectory();
                string[] logFiles = Directory.GetFiles(logDir, "*.log");
                for (int i = logFiles.GetLowerBound(0); i <= logFiles.GetUpperBound(0); i ++)
                {
                    DateTime dtCreated = File.GetCreationTime(logFiles[i]);
                    if ( dtCreated < dtOldFiles )
                        File.Delete(logFiles[i]);
                }
            }
            catch (Exception)
            {}
        }

        /// <summary>
        /// Worker thread body. It creates the log directory if needed and holds one StreamWriter
        /// for its whole life.
        /// </summary>
        private static void Log()
        {
            Process currentProcess = Process.GetCurrentProcess();
            ProcessModule processModule = currentProcess.MainModule;
            string logDir = GetLogDirectory();

            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }

            string processName = Path.GetFileNameWithoutExtension(processModule.ModuleName);
            // Parts are not zero-padded: a start at 9:05:07.042 gives the time part "9_5_7_42".
            // The millisecond part keeps names distinct between runs started within the same
            // second.
            string date =  DateTime.Now.Year.ToString() + "_" + 
                DateTime.Now.Month.ToString() + "_" + DateTime.Now.Day.ToString();
            string time = DateTime.Now.Hour.ToString() + "_" + DateTime.Now.Minute.ToString() +
                "_" + DateTime.Now.Second.ToString() + "_" + DateTime.Now.Millisecond.ToString();
            string fileName = processName + " " + date + " " + time + ".log";

            string logFile = Path.Combine(logDir, fileName);

            // The file is held open until Exit.
            StreamWriter write = new StreamWriter(logFile);

            // Without system information (a print spooler that fails, say) the log goes on.
            ArrayList sysInfoLogEntries = null;
            try
            {
                sysInfoLogEntries = GetSysInfoLogEntries();
            }
            catch (Exception)
            {}
            WriteEntries2Log(sysInfoLogEntries, write);

            // Nothing is processed until the first AddEntry or Stop signal.
            _evtLog.WaitOne();
            
            while (true)
            {
                // _action is read here without the mutex. Stop sets it before signalling, so the
                // worker sees Exit after waking.
                if (_action == ThreadAction.Exit)
                {
                    break;
                }

                switch ( _action )
                {
                    case ThreadAction.ProcessEntry:
                        // The lock is held only around each Count check and Dequeue. Formatting
                        // and writing happen between ReleaseMutex and the next WaitOne, so
                        // AddEntry is never blocked on disk I/O.
                        _qControl.WaitOne();
                        while (_entryQueue.Count > 0)
                        {
                            QueueEntry entry = (QueueEntry)_entryQueue.Dequeue();
                            _qControl.ReleaseMutex();

                            ArrayList logEntries = entry.GetLogEntries();

                            WriteEntries2Log(logEntries, write);
                            _qControl.WaitOne();
                        }
                        _qControl.ReleaseMutex();
                        break;
                    default:
                        break;
                };

                // AutoResetEvent does not count signals: several AddEntry calls before this wait
                // collapse into one wake-up, so each pass writes every entry queued by then.
                _evtLog.WaitOne();
            }

            // Procesar todas las entradas.
            _qControl.WaitOne();
            // Entries queued before Stop but not yet written are drained here, so none are lost at
            // shutdown.
            while (_entryQueue.Count > 0)
            {
                QueueEntry entry = (QueueEntry)_entryQueue.Dequeue();
                ArrayList logEntries = entry.GetLogEntries();
                WriteEntries2Log(logEntries, write);
            }
            _qControl.ReleaseMutex();
                
            // Closing happens before _evtLogEnd is set, so the file is complete once Stop returns.
            write.Close();

            _evtLogEnd.Set();
        }
    }

    public class Logger
    {
        static private LogHelper hlp;

        static Logger()
        {
            // Runs on first use of Logger. It starts the worker and then purges files older than
            // the retention period.
            hlp = new LogHelper();
            hlp.PurgeOldFiles();
        }

        public static void Log(Prirelix.BriviRix.BriviRix ex) 
        {
            ExceptionEntry excEntry = new ExceptionEntry(ex, ThreadAction.ProcessEntry);
            LogHelper.AddEntry(excEntry);
        }

        public static void Stop()
        {
            hlp.Stop();
        }
    }

    enum ThreadAction
    {
        None,
        ProcessEntry,
        Exit
    }

    /// <summary>
    /// Base type for queued items; the worker only ever calls GetLogEntries on them.
    /// </summary>
    internal abstract class QueueEntry
    {
        protected ThreadAction _action;

        public QueueEntry(ThreadAction action)
        {
            _action = action;
        }

        abstract public ArrayList GetLogEntries();
    }

    internal class ExceptionEntry : QueueEntry
    {
        private Prirelix.BriviRix.BriviRix _ex;

        public ExceptionEntry(Prirelix.BriviRix.BriviRix ex, ThreadAction action)
            : base(action)
        {
            _ex = ex;
        }

        /// <summary>
        /// Returns an empty list, never null, when data is null.
        /// </summary>
        private static ArrayList GetExceptionDataLogEntries(Prirelix.BriviRix.BriviRixData data)
        {
            ArrayList exceptionDataLogEntries = new ArrayList();

            if (data != null)
            {
                exceptionDataLogEntries.Add("\nCustomer ID: " + data.CustomerId.ToString());
                exceptionDataLogEntries.Add("SKU: " + data.SKU);
                exceptionDataLogEntries.Add("MatrixSKU: " + data.MatrixSKU);
                exceptionDataLogEntries.Add("Transaction number: " + data.TransactionNumber.ToString());
            }

            return exceptionDataLogEntries;
        }

        /// <summary>
        /// Recursive over the InnerException chain; the null check ends the recursion. For an
        /// exception with one inner exception, the result is the outer's lines followed by the
        /// inner's lines.
        /// </summary>
        private static ArrayList GetLogEntries(Exception ex)
        {
            if (ex == null)
            {
                return null;
            }

            ArrayList exceptionLogEntries = new ArrayList();

            // Exception data
            Prirelix.BriviRix.BriviRix briviRix = ex as Prirelix.BriviRix.BriviRix;
            // Only a BriviRix contributes the data lines, and they come before the type line.
            if (briviRix != null)
            {
                Prirelix.BriviRix.BriviRixData briviRixData = briviRix.ExceptionData;
                ArrayList exceptionDataLogEntries = GetExceptionDataLogEntries(briviRixData);
                if (exceptionDataLogEntries != null)
                {
                    exceptionLogEntries.AddRange(exceptionDataLogEntries);
                }
            }

            exceptionLogEntries.Add("Type: " + ex.GetType().ToString());
            exceptionLogEntries.Add("Error message: " + ex.Message);
            // StackTrace is null for an exception that was never thrown. The null item then prints
            // as an empty line.
            exceptionLogEntries.Add(ex.StackTrace);
            exceptionLogEntries.Add("Source: " + ex.Source);

            // Get inner exceptions
            ArrayList innerExceptionLogEntries = GetLogEntries(ex.InnerException);
            if (innerExceptionLogEntries != null)
            {
                exceptionLogEntries.AddRange(innerExceptionLogEntries);
            }

            return exceptionLogEntries;
        }

        public override ArrayList GetLogEntries()
        {
            ArrayList logEntries = new ArrayList();
            // The "G" format follows the current culture, so the timestamp layout varies between
            // machines.
            logEntries.Add("Exception detected at " + DateTime.Now.ToString("G"));
            
            ArrayList exceptionLogEntries = GetLogEntries(_ex);
            if (exceptionLogEntries != null)
            {
                logEntries.AddRange(exceptionLogEntries);
            }
            return logEntries;
        }
    }

}
