/*
 * Collects performance data for one session at regular intervals and passes each evaluated result
 * to subscribers of PerformanceUpdated. Start picks a data provider for the session's protocol,
 * collects once straight away, and starts a timer whose interval comes from the configuration.
 * Each tick collects a sample, evaluates it against that protocol's thresholds and raises the
 * event. When the session reports a protocol change, the monitor restarts with a new provider.
 * Timer ticks and Stop share an AutoResetEvent, so Stop waits up to two seconds for a tick in
 * progress before it closes the provider.
 */
using System;
using System.Timers;
using EvteTo.Horizon.Agent.Performance.Providers;
using EvteTo.Horizon.Common.TraceLog;
using System.Threading;

namespace EvteTo.Horizon.Agent.Performance
{ 
    public class PerformanceMonitor:IDisposable
    {
        private IPerformanceProvider provider = null;
        private PerformanceEvaluation evaluation = null;
        private Session session = null;
        private bool disposed = false;
        System.Timers.Timer timer = new System.Timers.Timer();
        /// <summary>
        /// Starts signaled. A tick takes the signal before collecting and sets it again when done,
        /// so ticks run one at a time. Stop also takes the signal and sets it again at the end.
        /// </summary>
        AutoResetEvent timerElapsedEvent = new AutoResetEvent(true);

        public PerformanceConfiguration Configuration {
            get { return PerformanceConfiguration.Current; }
        }

        public PerformanceEvaluation Evaluation
        {
            get
            {
                // Created on first use and reused, so every tick shares one evaluator.
                if (evaluation == null)
                {
                    evaluation = new PerformanceEvaluation();    
                }
                return evaluation;
            }
        }

        public Session Session
        {
            get { return session; }
            private set {
                // Moves the SessionChanged subscription from the old session to the new one, so
                // only the current session can trigger a restart.
                if (session != value)
                {
                    if(session!=null)
                        session.SessionChanged -= OnSessionChanged;
                    
                    session = value;

                    if (session != null)
                        session.SessionChanged += OnSessionChanged;
                }
            }
        }

        private void OnSessionChanged(object sender, EventArgs e)
        {
            // With no provider yet, provider?.Protocol is null and any known protocol starts
            // monitoring. Once a provider exists, a restart happens only when the protocol differs
            // from that provider's.
            if (this.Session.Protocol != ProtocolTypes.Unknown && Session.Protocol != provider?.Protocol)
            {
                TraceLog.TraceInformation("Protocol has changed from {0} to {1}", provider?.Protocol, this.Session.Protocol);
                this.Start();
            }
        }

        public delegate void PerformanceEventHandler<T>(object sender, T newState);

        /// <summary>
        /// Performance Updated event
        /// </summary>
        private event PerformanceEventHandler<Performance> performanceUpdated;
        public event PerformanceEventHandler<Performance> PerformanceUpdated
        {
            add { performanceUpdated += value; }
            remove { performanceUpdated -= value; }
        }

        public PerformanceMonitor(Session session)
        {
            Session = session;

            timer.Elapsed += (s, e) =>
            {
                // Ticks already queued when the monitor is disposed return here instead of
                // touching a closed event or provider.
                if (disposed)
                {
                    TraceLog.TraceInformation("Timer Elapsed is returned because disposed is {0}", disposed);
                    return;
                }

                try
                {
                    TraceLog.TraceDebug("timer waiting for timerElapsedEvent so can CollectPerformance");
                    // Blocks until no other tick or Stop holds the signal. The finally block
                    // releases it even when collection throws, and exceptions are logged rather
                    // than passed to the timer.
                    if (timerElapsedEvent.WaitOne())
                    {
                        TraceLog.TraceDebug("timer get timerElapsedEvent, start to CollectPerformance");
                        this.CollectPerformance();
                    }
                }
                catch (Exception ed)
                {
                    TraceLog.TraceException(ed);
                }
                finally
                {
                    TraceLog.TraceDebug("timer set timerElapsedEvent");
                    timerElapsedEvent.Set();
                }
            };
            // The configured frequency is in seconds and the timer takes milliseconds: the default
            // 5 gives 5000.
            timer.Interval = Configuration.DataCollectionFrequency * 1000;
            TraceLog.TraceInformation("Performance CollectPerformance Timer is set to {0}", timer.Interval);
        }

        /// <summary>
        /// The finalizer path only marks the monitor disposed; managed cleanup needs Dispose.
        /// </summary>
        ~PerformanceMonitor()
        {
            TraceLog.TraceDebug("PerformanceMonitor is Disposed.");
            Dispose(false);
        }

        private void CollectPerformance()
        {
            if(provider == null)
            {
                TraceLog.TraceError("provider is {0}, will not do CollectPerformance", provider);
                return;
            }
            TraceLog.TraceDebug("provider Available is {0}", provider?.Available);
            // An unavailable provider gets one Open attempt per call. If that fails, the sample is
            // skipped until the next tick.
            if (provider?.Available == true || (provider?.Open() == true))
            {
                PerformanceRawData curData = new PerformanceRawData();
                if (provider.CollectPerformanceData(ref curData))
                {
                    TraceLog.TraceDebug("Get one perf data: {0}", curData.ToString());

                    // Null when the session protocol has no threshold table; nothing is raised
                    // then.
                    Performance perf = EvaluatePerformance(curData);
                    if (perf != null)
                    {
                        NotifyPerformanceUpdated(perf);
                    }
                }
            }
        }

        private void NotifyPerformanceUpdated(Performance perf)
        {
            if (performanceUpdated != null)
            {
                // Handlers run one at a time on the calling thread; an exception from one stops
                // the rest for this update.
                foreach (var del in performanceUpdated.GetInvocationList())
                {
                    TraceLog.TraceDebug("Notify Performance Data Updated");
                    del.DynamicInvoke(this, perf);
                }
            }
        }

        /// <summary>
        /// Returns null for any protocol without a provider, which makes Start return false.
        /// </summary>
        private static IPerformanceProvider CreatePerformanceProvider(ProtocolTypes protocol)
        {
            IPerformanceProvider provider = null;
            switch (protocol)
            {
                case ProtocolTypes.PCoIP:
                    provider = new PCoIPPerformanceProvider();
                    break;
                case ProtocolTypes.Blast:
                    provider = new BlastPerformanceProvider();
                    break;
                case ProtocolTypes.Mockup:
                    provider = new EmulatePerformanceProvider();
                    break;
                default:
                    break;
            }
            if (provider != null)
                TraceLog.TraceInformation("PerformanceProvider {0} is created successfully", protocol);
            else
                TraceLog.TraceError("Invalid propermance provider: {0}", protocol);

            return provider;
        }

        public bool Start()
        {
            TraceLog.TraceInformation("Perf monitor begin to start");
            // Stop runs first, so a restart halts the timer and closes the previous provider
            // before a new one is created.
            Stop();
            
            TraceLog.TraceInformation("Starting perf monitor: {0} {1}", session.Protocol, Configuration.DataCollectionFrequency);

            provider = CreatePerformanceProvider(session.Protocol);
            if (provider == null)
                return false;

            TraceLog.TraceDebug("Collect performance once");
            // The first sample is taken at once on the caller's thread, not after one timer
            // interval.
            CollectPerformance();

            TraceLog.TraceDebug("Start timer...");
            timer.Start();

            TraceLog.TraceInformation("Perf monitor started");
            return true;
        }

        private Performance EvaluatePerformance(PerformanceRawData data)
        {
            switch(this.Session.Protocol)
            {
                case ProtocolTypes.PCoIP:
                    return Evaluation.Evaluate(data, Configuration.PCoIPThresholdValues);
                case ProtocolTypes.Blast:
                case ProtocolTypes.Mockup:
                    return Evaluation.Evaluate(data, Configuration.BlastThresholdValues);
            }

            return null;
        }

        public void Stop()
        {
            TraceLog.TraceInformation("Perf monitor begin to stop");
            if (timer != null)
            {
                timer.Stop();
                // Waits up to two seconds for a tick that is collecting; after the timeout,
                // shutdown carries on anyway.
                timerElapsedEvent.WaitOne(2000);
            }

            if (provider != null)
            {
                provider.Close();
                TraceLog.TraceInformation("Perf monitor was stoped: {0}", provider.GetType());
                provider = null;
            }
            TraceLog.TraceDebug("timerElapsedEvent is set in PerformanceMonitor Stop.");
            // Restores the signal taken above, so ticks after a later Start can collect.
            timerElapsedEvent.Set();
        }

        public void ChangeCollectionFrequency(double interval)
        {
            if (timer != null)
            {
                // The interval is in milliseconds; zero or a negative value resets it to the
                // configured frequency times 1000.
                timer.Interval = interval > 0 ? interval : Configuration.DataCollectionFrequency * 1000;
                TraceLog.TraceInformation("Change time interval: {0}", interval);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // A monitor disposed without Stop still waits for its collection and closes
                    // its provider.
                    Stop();
                    // The monitor disposes the session it was given, so the caller must not keep
                    // using that session.
                    session?.Dispose();
                    timer?.Close();
                    timerElapsedEvent.Close();
                }
                this.disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
