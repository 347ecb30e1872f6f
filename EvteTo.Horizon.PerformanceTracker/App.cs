/*
 * A WPF application that keeps one running instance per Windows session through a named mutex, and
 * lets later launches ask that instance to show its overview through a named auto-reset event. The
 * first instance sets the start window, installs a file trace log and starts a background thread
 * that waits on the exit event and the show event. Each show signal runs ShowOverviewCommand on
 * the main window's view model. A later instance signals the event unless -hideUI is given, then
 * shuts down. Unhandled exceptions are logged with a dump file, and the application then shuts
 * down.
 */
namespace EvteTo.Horizon.PerformanceTracker
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using EvteTo.Horizon.Agent.Performance;
    using EvteTo.Horizon.Common.MVVM;
    using EvteTo.Horizon.Common.TraceLog;
    using EvteTo.Horizon.PerformanceTracker.Log;
    using EvteTo.Horizon.PerformanceTracker.ViewModels;

    /// <summary>
    /// Holds the flags read from the command line in ParseCommandArgs.
    /// </summary>
    internal class CommandArgs
    {
        public bool HideGUI { get; set; }
    }

    public partial class App : Application
    {
        private Mutex singleInstance;
        private EventWaitHandle showUIEvent;
        /// <summary>
        /// Signalled in OnExit so the listener thread leaves its wait loop.
        /// </summary>
        private AutoResetEvent exitEvent = new AutoResetEvent(false);
        private CommandArgs commandArgs = new CommandArgs();

        static App()
        {
            ThreadPool.GetMaxThreads(out int workerThreads, out int completionThreads);
            // Caps worker threads at five per processor and keeps the completion-port limit; with
            // 4 processors the cap is 20.
            ThreadPool.SetMaxThreads(Environment.ProcessorCount * 5, completionThreads);
        }

        public App()
        {
            // Both the AppDomain hook and the dispatcher hook go to the same log, dump and
            // shutdown path.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => { RecordUnhandledException(s, e.ExceptionObject as Exception); };
            Application.Current.DispatcherUnhandledException += (s, e) => { RecordUnhandledException(s, e.Exception); };
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            ParseCommandArgs(e);

            bool isFirstInstance = false;
            try
            {
                var currentProcess = Process.GetCurrentProcess();
                // The session id in the name keeps instances in different sessions from sharing
                // one mutex.
                var singleInstanceMutexKey = string.Format(@"Local\PerformanceTracker-Session-{0}-{1}", currentProcess.SessionId, "{7C2F8B77-5920-40BA-86BE-4026E074226E}");
                // isFirstInstance is true only when this call created the mutex.
                singleInstance = new Mutex(true, singleInstanceMutexKey, out isFirstInstance);

                var showUIEventKey = string.Format(@"Local\PerformanceTracker-Session-{0}-{1}", currentProcess.SessionId, "{30C96B2E-C516-47D6-A8E0-C57259EB881D}");
                // Opens the event if another instance already created it, so both processes share
                // it.
                showUIEvent = new EventWaitHandle(false, EventResetMode.AutoReset, showUIEventKey);
            }
            finally
            {
                // Only the instance that created the mutex loads the main window and listens for
                // show requests.
                if (isFirstInstance)
                {
                    this.StartupUri = new Uri(@"Views\MainWindow.xaml", UriKind.Relative);
                    TraceLog.Instance = new AsyncFileTraceLog("PerfTracker") { MaximumFileSize = (10 * 1024 * 1024) };

                    var thread = new Thread(() =>
                    {
                        try
                        {
                            // exitEvent sits at index 0, so a WaitAny result of 0 means the
                            // application is exiting.
                            var handles = new WaitHandle[] { exitEvent, showUIEvent };
                            while (true)
                            {
                                if (WaitHandle.WaitAny(handles) == 0)
                                {
                                    break;
                                }

                                // The main window and its command belong to the UI thread, so the
                                // call is marshalled there.
                                SafeDispatcher.SafeInvoke(null, () =>
                                {
                                    var showOverviewCommand = ((MainWindowViewModel)Application.Current.MainWindow.DataContext).ShowOverviewCommand;
                                    if (showOverviewCommand.CanExecute(this))
                                    {
                                        showOverviewCommand.Execute(this);
                                    }
                                });
                            }
                        }
                        catch
                        {
                        }
                    })
                    {
                        // A background thread does not keep the process alive once the UI has shut
                        // down.
                        IsBackground = true
                    };
                    thread.Start();
                }

                if (!commandArgs.HideGUI)
                {
                    // The first instance signals itself so the overview appears at startup; a
                    // later instance signals the first one. Because the event is auto-reset, a
                    // signal sent before the thread starts waiting is kept.
                    showUIEvent.Set();
                }
                if (!isFirstInstance)
                {
                    this.Shutdown();
                }
            }
        }

        private static void RecordUnhandledException(object sender, Exception ex)
        {
            try
            {
                TraceLog.TraceError("Unhandled Exception:");
                TraceLog.TraceException(ex);
                var process = Process.GetCurrentProcess();
                // For session 1 and process 4321 this gives Dump-1-4321-yyMMddHHmmss.dmp under
                // CommonApplicationData\EvteTo\PerfTracker.
                var dumpFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"EvteTo\PerfTracker", string.Format("Dump-{0}-{1}-{2}.dmp", process.SessionId, process.Id, DateTime.Now.ToString("yyMMddHHmmss")));
                TraceLog.WriteDumpFile(process, dumpFile);
            }
            finally
            {
                // Runs even if logging or writing the dump throws.
                Application.Current.Shutdown();
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Set before the handles are closed so the listener thread can see it and exit.
            exitEvent.Set();
            showUIEvent?.Close();
            singleInstance?.Close();
            exitEvent.Close();
            TraceLog.Exit();
            base.OnExit(e);
        }

        private void ParseCommandArgs(StartupEventArgs e)
        {
            // The match is exact and case-sensitive; other arguments are ignored.
            if (e.Args.Contains("-hideUI"))
            {
                commandArgs.HideGUI = true;
            }
        }
    }
}
