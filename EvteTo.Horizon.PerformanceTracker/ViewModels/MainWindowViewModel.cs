using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Resources;
using System.Windows.Media.Imaging;
using Timer = System.Timers.Timer;

using Common = EvteTo.Horizon.Common;
using EvteTo.Horizon.PerformanceTracker.Converters;
using EvteTo.Horizon.PerformanceTracker.Log;
using EvteTo.Horizon.PerformanceTracker.Views;
using EvteTo.Horizon.Agent.Performance;
using EvteTo.Horizon.Common.MVVM;
using EvteTo.Horizon.Common.TraceLog;
using EvteTo.Horizon.Controls.Notification;

namespace EvteTo.Horizon.PerformanceTracker.ViewModels
{
    /// <summary>
    /// View model behind the tray icon; owns the session, the performance monitor and the overview
    /// and floating-bar windows, and stops and disposes the monitor when the main window closes.
    /// </summary>
    public class MainWindowViewModel : ObservableObject
    {
        private Window overviewWnd;
        private Window floatingBar;
        private PerformanceMonitor perfMon;
        private Session session;   
        private RelayCommand exitApplicationCommand;
        private RelayCommand showOverviewCommand;
        private RelayCommand showFloatingCommand;
        private RelayCommand showBalloonCommand;
        private AttachableBehavior<NotifyIcon> notifyIcon;
        private AttachableBehavior<Window> mainWindow;
        private Performance performance = new Performance();
        private ImageSource notifyIconSource;
        /// <summary>
        /// Starts an hour in the past so the first level change can raise a balloon unless the
        /// configured interval exceeds an hour.
        /// </summary>
        private DateTime lastNotifiedTime = DateTime.Now.AddHours(-1);

        private OverviewViewModel OverviewVM { get; set; }
        private FloatingBarViewModel BarViewModel { get; set; }

        public PerformanceMonitor PerfMon
        {
            get
            {
                return perfMon;
            }

            // Moves the PerformanceUpdated subscription from the old monitor to the new one, so a
            // replaced monitor no longer calls back into this view model.
            private set
            {
                if (perfMon != null)
                {
                    perfMon.PerformanceUpdated -= OnPerformanceChanged;
                }

                perfMon = value;

                if (perfMon != null)
                {
                    perfMon.PerformanceUpdated += OnPerformanceChanged;
                }
            }
        }

        /// <summary>
        /// True while the floating bar window exists; its Closed handler clears the field.
        /// </summary>
        public bool IsFloatingBarShown()
        {
            return floatingBar != null;
        }

        public MainWindowViewModel()
        {
            session = new Session();
            session.Load();
            session.StartWatcher();
            session.SessionChanged += OnSessionChanged;

            // A missing debugMode setting leaves the protocol unchanged; a value Boolean.Parse
            // rejects is logged and also ignored.
            try
            {
                string configValue = ConfigurationManager.AppSettings.Get("debugMode");
                if (configValue != null && Boolean.Parse(configValue))
                {
                    session.Protocol = ProtocolTypes.Mockup;
                }
            }
            catch (Exception e)
            {
                TraceLog.TraceException(e);
            }

            // The monitor is created after the protocol override so it sees the final session
            // settings.
            PerfMon = new PerformanceMonitor(session);

            OverviewVM = new OverviewViewModel(PerfMon);
            OverviewVM.GlancePerformance.Performance = Performance;
            OverviewVM.MainWindowVM = this;

            BarViewModel = new FloatingBarViewModel(PerfMon) { Performance = Performance };
            
            NotifyIconSource = GetNotifyIcon();
            
            // Start runs on a thread-pool thread through the delegate's BeginInvoke, so the
            // constructor returns without waiting for it.
            Action startMonitor = () => PerfMon.Start();
            startMonitor.BeginInvoke(null, null);
        }
        
        /// <summary>
        /// Runs on whatever thread raises PerformanceUpdated; the balloon is marshalled to the tray
        /// icon's dispatcher.
        /// </summary>
        private void OnPerformanceChanged(object sender, Performance newPerf)
        {
            if (PerfMon == null)
            {
                return;
            }

            // The old level has to be read before Performance is replaced, or the comparison would
            // always find them equal.
            var oldLevel = this.Performance.Level;
            var needUpdate = oldLevel != newPerf.Level;

            Performance = newPerf;

            if (needUpdate)
            {
                if (PerfMon.Configuration.IsNotificationEnabled)
                {
                    // If no tray icon is attached yet, a null dispatcher object is passed to
                    // SafeInvoke.
                    SafeDispatcher.SafeInvoke(this.notifyIcon?.AssociatedObject, ShowNotificationBalloon);
                }

                if (PerfMon.Configuration.IsLevelGaugeEnabled)
                {
                    // Trace an overall performance report by the newly acquired performance.
                    TraceLog.TraceInformation("The level of performance state has changed from {0} to {1}", oldLevel, Performance.Level);
                    foreach (var category in Performance.Categories)
                    {
                        TraceLog.TraceInformation("  ->{0}: {1}", category.Key, category.Value.Level);
                        foreach (var subValue in category.Value.Items)
                        {
                            TraceLog.TraceInformation("    ->{0}: {1}", subValue.Value, subValue.Key);
                        }
                    }
                }
                // The raw data is logged on every level change, whether or not the level gauge is
                // enabled.
                TraceLog.TraceInformation("Data:{0}", newPerf.Data.ToString());
            }
        }

        public ICommand ExitApplicationCommand
        {
            get
            {
                // Closes both child windows and disposes the tray icon before closing the main
                // window, whose Closed handler then stops and disposes the monitor.
                return GetPropertyWithInit(ref exitApplicationCommand, () => new RelayCommand(p =>
                {
                    this.overviewWnd?.Close();
                    this.floatingBar?.Close();
                    this.NotifyIcon.GetAssociatedObject<NotifyIcon>()?.Dispose();
                    Application.Current.MainWindow?.Close();
                }));
            }
        }

        public ICommand ShowOverviewCommand
        {
            get
            {
                return GetPropertyWithInit(ref showOverviewCommand, () => new RelayCommand(p => ShowOverview()));
            }
        }

        public RelayCommand ShowFloatingCommand
        {
            get
            {
                return GetPropertyWithInit(ref showFloatingCommand, () => new RelayCommand(p => ShowFloatingWindow()));
            }
        }

        public ICommand ShowBalloonCommand
        {
            get
            {
                return GetPropertyWithInit(ref showBalloonCommand, () => new RelayCommand(p => ShowNotificationBalloon()));
            }
        }

        public IAttachableBehavior NotifyIcon
        {
            get
            {
                return GetPropertyWithInit(ref notifyIcon, () => new AttachableBehavior<NotifyIcon>());
            }
        }

        public IAttachableBehavior MainWindow
        {
            get
            {
                return GetPropertyWithInit(ref mainWindow, () => new AttachableBehavior<Window>()
                {
                    AttachAction = wnd =>
                    {
                        wnd.Closed += (s, e) =>
                        {
                            PerfMon?.Stop();
                            PerfMon?.Dispose();
                        };
                    }
                });
            }
        }

        public Performance Performance
        {
            get
            {
                return this.performance;
            }

            set
            {
                SetProperty(ref this.performance, value, () => this.Performance);
            }
        }

        public ImageSource NotifyIconSource
        {
            get
            {
                return notifyIconSource;
            }

            set
            {
                SetProperty(ref notifyIconSource, value, () => this.NotifyIconSource);
            }
        }

        /// <summary>
        /// Returns null when the pack URI scheme is not registered, which is the case until WPF's
        /// application infrastructure has loaded.
        /// </summary>
        private ImageSource GetNotifyIcon()
        {
            if (!UriParser.IsKnownScheme("pack"))
                return null;

            var iconDecoder = BitmapDecoder.Create(
                new Uri( "pack://application:,,,/EvteTo.Horizon.PerformanceTracker;component/Resources/Horizon_Performance.ico"),
                BitmapCreateOptions.DelayCreation,
                BitmapCacheOption.Default);
 
            TraceLog.TraceInformation("GetNotifyIcon: Get icon of client type {0}", session.Client.Type);
            // On remote sessions from the three listed client types the largest frame is used
            // instead of the system small-icon size.
            if (session.Client.SessionType == SessionTypes.Remote)
            {
                if (session.Client.Type == ClientTypes.WyseCloud ||
                    session.Client.Type == ClientTypes.WyseTera ||
                    session.Client.Type == ClientTypes.WyseThin)
                    return iconDecoder.Frames.OrderByDescending(f => f.Width).First();
            }

            // Metric 49 is the value passed to GetSystemMetrics for the small-icon width.
            const int smallIconMetric = 49;
            var smallIconSize = WindowsAPI.GetSystemMetrics(smallIconMetric);

            // SingleOrDefault throws if the icon file has two frames of the same width; with no
            // exact match the smallest frame is used.
            var bestMatch = iconDecoder.Frames.SingleOrDefault(f => f.Width == smallIconSize);
            if (bestMatch == null)
                bestMatch = iconDecoder.Frames.OrderBy(f => f.Width).First();

            return bestMatch;
        }

        /// <summary>
        /// Re-reads the icon on the UI thread because a session change can switch which icon frame
        /// is chosen.
        /// </summary>
        private void OnSessionChanged(object sender, EventArgs e)
        {
            SafeDispatcher.SafeInvoke(null, () =>
            {
                if (sender is Session)
                {
                    NotifyIconSource = GetNotifyIcon();
                }
            });
        }

        /// <summary>
        /// Balloons are throttled: a call less than NotificationInterval seconds after the last
        /// shown one is dropped, and the timestamp is only updated when a balloon is shown.
        /// </summary>
        private void ShowNotificationBalloon()
        {
            var now = DateTime.Now;
            if ((now - lastNotifiedTime).TotalSeconds < PerfMon.Configuration.NotificationInterval)
            {
                return;
            }

            lastNotifiedTime = now;
            notifyIcon?.AssociatedObject?.ShowCustomBalloonTip(PerfMon.Configuration.NotificationsAutoHideTime);
        }

        /// <summary>
        /// Creates the overview window on first use and reuses it until it is closed; always brings
        /// it to the front.
        /// </summary>
        public void ShowOverview()
        {
            SafeDispatcher.SafeBeginInvoke(null, () =>
            {
                if (overviewWnd == null)
                {
                    overviewWnd = new OverviewWindow() { DataContext = OverviewVM };
                    overviewWnd.Closed += (o, e) =>
                    {
                        // DataContext is being leaked on remotes that do not execute the finalizer
                        // quick enough to prevent the OverviewViewModel.PerformanceMonitor reference to
                        // PerfMon from being AV. This leaked reference can cause the GarbageCollector to
                        // report an error during the exit flow.
                        overviewWnd.DataContext = null;
                        // Clearing the field makes the next ShowOverview build a fresh window.
                        overviewWnd = null;
                        GC.Collect();
                    };
                }

                if (overviewWnd.IsVisible)
                {
                    if (overviewWnd.WindowState == WindowState.Minimized)
                    {
                        overviewWnd.WindowState = WindowState.Normal;
                    }
                }
                else
                {
                    overviewWnd.Show();
                }

                overviewWnd.Activate();
                // Setting Topmost on and straight off raises the window above others without
                // leaving it pinned there.
                overviewWnd.Topmost = true;
                overviewWnd.Topmost = false;
                overviewWnd.Focus();
            });
        }

        /// <summary>
        /// Unlike ShowOverview this runs on the caller's thread, so it must be called from the UI
        /// thread.
        /// </summary>
        private void ShowFloatingWindow()
        {
            if (floatingBar == null)
            {
                // The bar stays Topmost for its whole lifetime, and the same BarViewModel is
                // reused for every new window.
                floatingBar = new FloatingBarWindow() { DataContext = BarViewModel, Topmost = true };
                floatingBar.Closed += (o, e) =>
                {
                    floatingBar = null;
                    GC.Collect();
                };
            }

            floatingBar.Show();
            floatingBar.Activate();
            floatingBar.Focus();
        }

        /// <summary>
        /// The finalizer detaches only the session handler; the monitor is disposed by the main
        /// window's Closed handler.
        /// </summary>
        ~MainWindowViewModel()
        {
            session.SessionChanged -= OnSessionChanged;
        }
    }
}
