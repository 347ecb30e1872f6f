using System;
using System.Collections.ObjectModel;
using EvteTo.Horizon.Agent.Performance;
using EvteTo.Horizon.Common.MVVM;
using EvteTo.Horizon.Controls.Chart;

namespace EvteTo.Horizon.PerformanceTracker.ViewModels
{
    /// <summary>
    /// View model of the glance performance charts: the latest Performance and a history of the
    /// charted figures, each kept to the last HistorySize collections.
    /// </summary>
    public class GlancePerformanceViewModel : ObservableObject
    {
        /// <summary>
        /// The number of points each series keeps.
        /// </summary>
        public const int HistorySize = 60;

        private PerformanceMonitor perfMon;
        private Performance performance;

        public ObservableCollection<IDataPoint> EncoderCPU { get; } = new ObservableCollection<IDataPoint>();
        public ObservableCollection<IDataPoint> SystemCPU { get; } = new ObservableCollection<IDataPoint>();
        public ObservableCollection<IDataPoint> EstimatedBandwidth { get; } = new ObservableCollection<IDataPoint>();
        public ObservableCollection<IDataPoint> Throughput { get; } = new ObservableCollection<IDataPoint>();
        public ObservableCollection<IDataPoint> FPS { get; } = new ObservableCollection<IDataPoint>();

        /// <summary>
        /// The time the charts show, in seconds: the history at the configured collection frequency.
        /// </summary>
        public double HistorySeconds
        {
            get { return HistorySize * PerformanceConfiguration.Current.DataCollectionFrequency; }
        }

        public PerformanceMonitor PerfMon
        {
            get
            {
                return perfMon;
            }

            // Moves the PerformanceUpdated subscription from the old monitor to the new one.
            set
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

        /// <summary>
        /// Runs on the monitor's timer thread; the view model is changed on the UI thread.
        /// </summary>
        private void OnPerformanceChanged(object sender, Performance newPerf)
        {
            SafeDispatcher.SafeBeginInvoke(null, () =>
            {
                Performance = newPerf;

                var now = DateTime.Now;
                var data = newPerf.Data;
                // CPU usage is collected as a fraction and charted in percent.
                AddPoint(EncoderCPU, now, data.Encoder.CPUUsage * 100);
                AddPoint(SystemCPU, now, data.Encoder.SystemCPUUsage * 100);
                AddPoint(EstimatedBandwidth, now, data.Networking.EstimatedBandwidth);
                AddPoint(Throughput, now, data.Networking.Throughput);
                AddPoint(FPS, now, data.Encoder.FramesPerSecond);
            });
        }

        /// <summary>
        /// A missing reading adds no point; the oldest points go past HistorySize.
        /// </summary>
        private static void AddPoint(ObservableCollection<IDataPoint> series, DateTime time, double? value)
        {
            if (!value.HasValue)
            {
                return;
            }

            series.Add(new DataPoint(time, value.Value));
            while (series.Count > HistorySize)
            {
                series.RemoveAt(0);
            }
        }
    }
}
