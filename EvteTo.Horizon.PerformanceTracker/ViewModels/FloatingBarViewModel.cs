using EvteTo.Horizon.Agent.Performance;
using EvteTo.Horizon.Common.MVVM;

namespace EvteTo.Horizon.PerformanceTracker.ViewModels
{
    /// <summary>
    /// View model of the floating bar: the latest Performance, kept current from the monitor.
    /// </summary>
    public class FloatingBarViewModel : ObservableObject
    {
        private Performance performance;

        public FloatingBarViewModel(PerformanceMonitor perfMon)
        {
            // The monitor lives as long as the main view model, which owns this view model too.
            perfMon.PerformanceUpdated += (sender, newPerf) => SafeDispatcher.SafeBeginInvoke(null, () => Performance = newPerf);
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
    }
}
