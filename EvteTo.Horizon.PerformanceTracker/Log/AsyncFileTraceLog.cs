using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using EvteTo.Horizon.Common.TraceLog;

namespace EvteTo.Horizon.PerformanceTracker.Log
{
    /// <summary>
    /// Implements a trace listener that writes to a file.
    /// </summary>
    public class AsyncFileTraceLog : TraceLog, IDisposable
    {
        /// <summary>
        /// Guards logQueue between writer threads calling OnWrite and the single worker thread.
        /// </summary>
        private readonly object locker = new object();
        private AutoResetEvent logExitEvent = new AutoResetEvent(false);
        private AutoResetEvent logArrivedEvent = new AutoResetEvent(false);
        private Thread logThread;
        private Queue<string> logQueue = new Queue<string>();
        /// <summary>
        /// Defaults to unlimited; values of zero or less are ignored by the setter.
        /// </summary>
        private long maximumFileSize = long.MaxValue;

        /// <summary>
        /// Gets the application name.
        /// </summary>
        public string ApplicationName { get; private set; }
        /// <summary>
        /// Gets the log file base name.
        /// </summary>
        public string LogFileBaseName { get; private set; }
        /// <summary>
        /// Gets the log directory.
        /// </summary>
        public string LogDirectory { get; private set; }
        /// <summary>
        /// Gets the current log file.
        /// </summary>
        public string CurrentLogFile { get; private set; }

        /// <summary>
        /// Gets or sets the maximum log file size.
        /// </summary>
        public long MaximumFileSize
        {
            get
            {
                return maximumFileSize;
            }

            set
            {
                if (value > 0)
                {
                    maximumFileSize = value;
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncFileTraceLog"/> class.
        /// </summary>
        /// <param name="appName">Name of the executable.</param>
        public AsyncFileTraceLog(string appName)
        {
            // Backslashes are removed so the application name cannot add a directory level to the
            // file name; e.g. "app", pid 1234 gives "evteto-app-1234".
            this.ApplicationName = appName.Replace(@"\", "");
            var process = Process.GetCurrentProcess();
            this.LogFileBaseName = string.Format("evteto-{0}-{1}", this.ApplicationName, process.Id);

            var logDir = TraceLog.GetEvteToUserTempFolder();
            // Without a usable directory no worker thread starts and LogDirectory stays null.
            if (FileSystemUtility.TryCreateDirectory(logDir))
            {
                this.LogDirectory = logDir;
                var localTime = DateTime.Now;
                var executeAssembly = System.Reflection.Assembly.GetEntryAssembly()?.FullName;

                // Header lines are queued before the worker starts and are written first.
                this.OnWrite(localTime, string.Format(@"Log for {0} pid={1} assembly={2} commandLine={3}", ApplicationName, process.Id, executeAssembly, Environment.CommandLine));
                this.OnWrite(localTime, string.Format(@"OS={0} 64BitOS={1} User={2} Domain={3}", Environment.OSVersion, Environment.Is64BitOperatingSystem, Environment.UserName, Environment.UserDomainName));
                this.OnWrite(localTime, string.Format(@"Log Level: {0} (read from {1}\{2})", TraceLog.LogLevels, TraceLog.perfTrackerKey, TraceLog.logLevelSubKey));

                logThread = new Thread(WriteLog);
                logThread.Start();
            }
        }

        protected override void OnExit()
        {
            this.Dispose();
        }

        /// <summary>
        /// Tracing worker.
        /// </summary>
        private void WriteLog()
        {
            StreamWriter currentLogFile = null;
            var waitHandles = new WaitHandle[] { logExitEvent, logArrivedEvent };

            while (true)
            {
                try
                {
                    // Count is read outside the lock; only this thread dequeues, so a non-zero
                    // count cannot drop to zero before Dequeue.
                    if (logQueue.Count > 0)
                    {
                        string message = null;

                        lock (locker)
                        {
                            message = logQueue.Dequeue();
                        }

                        if (message != null && this.GetCurrentLogFile(ref currentLogFile))
                        {
                            currentLogFile.WriteLine(message);
                        }
                    }
                    else
                    {
                        // Index 0 is the exit event, so shutdown waits until the queue is empty;
                        // any messages still queued are written first.
                        var signalIndex = WaitHandle.WaitAny(waitHandles);
                        if (signalIndex == 0)
                        {
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failed write drops that message and the loop carries on with the next.
                    Trace.WriteLine(e.Message);
                    continue;
                }
            }

            if (currentLogFile != null)
            {
                currentLogFile.Close();
            }

            Trace.WriteLine(@"AsyncFileTraceLog Exit.");
        }

        /// <summary>
        /// Gets the current log file from cache.
        /// create a new file if there's no one storing in the cached file.
        /// create a new file is there's file size limitation caused by "maximum file size".
        /// </summary>
        /// <param name="currentLogFile"></param>
        /// <returns></returns>
        private bool GetCurrentLogFile(ref StreamWriter currentLogFile)
        {
            if (currentLogFile != null)
            {
                // The size check runs before each write, so a file can exceed the limit by up to
                // one message.
                if (currentLogFile.BaseStream.Length > this.MaximumFileSize)
                {
                    currentLogFile.Close();
                    currentLogFile = null;
                }
            }

            if (currentLogFile == null)
            {
                // Append mode continues an existing file; FileShare.ReadWrite lets the log be read
                // while open, and AutoFlush keeps every line on disk.
                currentLogFile = new StreamWriter(new FileStream(this.GetLogFileName(), System.IO.FileMode.Append, System.IO.FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            }

            return currentLogFile != null;
        }

        /// <summary>
        /// Returns a new file number for a file to be added to the log directory.
        /// </summary>
        /// <remarks>
        /// This method should never fail, but if it does, it returns file number zero.
        /// </remarks>
        /// <returns></returns>
        private int GetNewFileNo()
        {
            // With no matching files this returns 0, meaning the unnumbered name.
            int maxNumber = -1;

            // Matches e.g. "base.log" as 0 and "base-3.log" as 3; a number that overflows Int32 is
            // skipped.
            Regex re = new Regex(this.LogFileBaseName + @"[-]?(?<no>\d*).log", RegexOptions.IgnoreCase);
            foreach (string f in Directory.GetFiles(this.LogDirectory, this.LogFileBaseName + "*.log"))
            {
                int fileNumber = 0; // meaning that f is without a number.
                var m = re.Match(new FileInfo(f).Name);
                if (m.Success)
                {
                    var sNumber = m.Groups["no"].Value;
                    if (sNumber != "" && !Int32.TryParse(sNumber, out fileNumber))
                    {
                        continue;
                    }

                    if (maxNumber < fileNumber)
                    {
                        maxNumber = fileNumber;
                    }
                }
            }
            return maxNumber + 1;
        }

        /// <summary>
        /// Gets a new or existing log file if the file size is less than "maximum file size".
        /// </summary>
        /// <returns></returns>
        private string GetLogFileName()
        {
            // A full file is dropped so the next number is chosen, e.g. after "base-2.log" fills
            // up, "base-3.log".
            if (!string.IsNullOrEmpty(CurrentLogFile) && File.Exists(CurrentLogFile) && (new FileInfo(CurrentLogFile).Length > MaximumFileSize))
            {
                CurrentLogFile = null;
            }

            if (string.IsNullOrEmpty(CurrentLogFile))
            {
                int nextFileNumber = this.GetNewFileNo();
                this.CurrentLogFile = Path.Combine(
                    this.LogDirectory,
                    string.Format(
                        "{0}{1}.log",
                        this.LogFileBaseName,
                        nextFileNumber == 0 ? "" : "-" + nextFileNumber.ToString("D")));
            }
            return this.CurrentLogFile;
        }

        protected override void OnWrite(DateTime time, string message)
        {
            // Backslashes are escaped before line breaks and tabs, so each message stays on one
            // line and can be unescaped unambiguously.
            var composedMessage = string.Format("{0} {1}", time.ToString("yyyy/MM/dd HH:mm:ss.fff"), message.Replace(@"\", @"\\").Replace("\r", @"\r").Replace("\n", @"\n").Replace("\t", @"\t"));
            // After disposal, or when no log directory could be had, messages go to Trace instead of
            // being queued, since no worker is there to drain the queue.
            if (this.IsDisposed || this.LogDirectory == null)
            {
                Trace.WriteLine(composedMessage);
                return;
            }

            lock (locker)
            {
                logQueue.Enqueue(composedMessage);
            }

            // Wakes the worker; several sets before it waits collapse into one wake-up, which is
            // enough because it drains until the queue is empty.
            logArrivedEvent.Set();
        }

        #region Dispose
        public bool IsDisposed { get; private set; }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.IsDisposed)
            {
                this.IsDisposed = true;
                if (disposing)
                {
                    logExitEvent?.Set();
                    // Join waits for the worker to flush the queue and close the file before the
                    // events are closed.
                    logThread?.Join();
                    logArrivedEvent?.Close();
                    logExitEvent?.Close();
                }
                logExitEvent = null;
                logArrivedEvent = null;
                logThread = null;
            }
        }

        public void Dispose()
        {
            // 必须为true
            Dispose(true);
            // 通知垃圾回收机制不再调用终结器（析构器）
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
