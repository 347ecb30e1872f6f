using System.Timers;
using System.Windows;
using EvteTo.Horizon.PerformanceTracker.Converters;

using EvteTo.Horizon.Agent.Performance;
using EvteTo.Horizon.Common.MVVM;

namespace EvteTo.Horizon.PerformanceTracker.ViewModels
{
    /// <summary>
    /// View model for the overview window; shares the main view model's PerformanceMonitor through
    /// GlancePerformance.
    /// </summary>
    public class OverviewViewModel : ObservableObject
    {
        private AttachableBehavior<Window> overview;
        private GlancePerformanceViewModel glancePerformance;
        private SessionViewModel sessionData;

        public IAttachableBehavior Overview
        {
            get
            {
                return GetPropertyWithInit(ref overview, () => new AttachableBehavior<Window>()
                {
                    AttachAction = wnd =>
                    {
                        // The window icon is loaded fully on attach, so the icon resource is read
                        // once.
                        wnd.Icon = ImageUtility.GetAppropriateImage("pack://application:,,,/EvteTo.Horizon.PerformanceTracker;component/Resources/Horizon_Performance.ico");
                    }
                });
            }
        }

        public GlancePerformanceViewModel GlancePerformance
        {
            get
            {
                return GetPropertyWithInit(ref glancePerformance, () => new GlancePerformanceViewModel());
            }
        }

        public MainWindowViewModel MainWindowVM { get; set; }

        public SessionViewModel SessionData
        {
            get
            {
                // Created lazily; GlancePerformance.PerfMon must already be set, otherwise reading
                // PerfMon.Session throws.
                return GetPropertyWithInit(ref sessionData, () => new SessionViewModel(GlancePerformance?.PerfMon.Session));
            }
        }
    
        public OverviewViewModel(PerformanceMonitor perfMon)
        {
            // GlancePerformance is created on first access, so this check always passes.
            if (GlancePerformance != null)
            {
                // Since perfMon is created by main view model which should stay alive for all time.
                GlancePerformance.PerfMon = perfMon;
            }
        }
    }
}
