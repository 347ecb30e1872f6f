/*
 * Collects PCoIP session metrics from a PCoIPPipe, plus CPU and memory counters for a process in
 * the current session. Open resets state through Close, creates the counters and marks the
 * provider available. CollectPerformanceData then fills the networking and encoder parts of the
 * caller's PerformanceRawData. An exception during collection closes the provider, so later calls
 * return false until Open runs again; a pipe query that only returns false leaves it available.
 * GetInstanceName finds this session's instance in the PCoIP general statistics category.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using EvteTo.Horizon.Agent.Performance.Utility;
using EvteTo.Horizon.Common.TraceLog;

namespace EvteTo.Horizon.Agent.Performance.Providers
{
    public class PCoIPPerformanceProvider : IPerformanceProvider
    {
        const string NetworkCategory = @"PCoIP Session Network Statistics";
        const string ImagingCategory = @"PCoIP Session Imaging Statistics";
        const string GeneralCategory = @"PCoIP Session General Statistics";

        /// <summary>
        /// Created once with the provider and reused by every collection; Open and Close never
        /// replace it.
        /// </summary>
        PCoIPPipe pcoipPipe = new PCoIPPipe();

        PerformanceCounter CPUUsage { get; set; }
        PerformanceCounter RAMUsage { get; set; }
        PerformanceCounter SystemCPUUsage { get; set; }

        string processName = "pcoip_server_win32";
        protected string ProcessName
        {
            get { return processName; }
            set { processName = value; }
        }

        #region IPerformanceProvider Members
        public ProtocolTypes Protocol { get { return ProtocolTypes.PCoIP; } }

        public bool Available { get; private set; }

        public void Close()
        {
            // The pipe is kept; the counters are released so Open creates them afresh.
            CPUUsage?.Dispose();
            RAMUsage?.Dispose();
            SystemCPUUsage?.Dispose();
            CPUUsage = RAMUsage = SystemCPUUsage = null;
            Available = false;

            TraceLog.TraceInformation("PCoIP performance provider was closed successfully.");
        }

        public bool CollectPerformanceData(ref PerformanceRawData rawData)
        {
            if (!Available)
            {
                TraceLog.TraceError("PCoIP provider does not collect data because NOT Available.");
                return false;
            }

            try
            {
                // A failed pipe query returns false without closing, so the next call retries with
                // Available still true.
                if (!pcoipPipe.CollectSessionPerfData())
                {
                    return false;
                }

                // Fill the raw data structure
                rawData.Networking.EstimatedBandwidth = pcoipPipe.EstimatedBandwidth * 1000;
                rawData.Networking.PacketLoss = pcoipPipe.PacketLoss * 0.01;
                rawData.Networking.RoundTrip = pcoipPipe.RoundTrip;
                rawData.Networking.Throughput = (pcoipPipe.RX + pcoipPipe.TX) * 1000;

                rawData.Encoder.FramesPerSecond = pcoipPipe.FramesPerSecond;

                // PCoIP transports are fixed values here rather than queried.
                rawData.Networking.BrokerConnectionType = TransportTypes.TCP;
                rawData.Networking.PrimaryTransportType = TransportTypes.TCPUDP;
                rawData.Networking.SecondaryTransportType = TransportTypes.TCPUDP;

                rawData.Encoder.Encoder = "PCoIP";

                // Uses the same scaling as the Blast provider: process CPU is divided by the core
                // count, and a null counter gives a null value.
                rawData.Encoder.CPUUsage = CPUUsage?.NextValue() / Environment.ProcessorCount * 0.01f;
                rawData.Encoder.RAMUsage = RAMUsage?.NextValue() * 0.01f;
                rawData.Encoder.SystemCPUUsage = SystemCPUUsage?.NextValue() * 0.01f;

                return true;
            }
            catch (Exception ex)
            {
                TraceLog.TraceException(ex);

                // Close sets Available to false, so later collections stop early until Open is
                // called.
                Close();
            }

            return false;
        }

        public bool Open()
        {
            Close();

            try
            {
                string instanceName = null;
                if (PerformanceProviderExtension.GetInstanceNameForCurrentSession(ProcessName, out instanceName))
                {
                    CPUUsage = this.CreateCounter("Process", "% Processor Time", instanceName);
                    RAMUsage = this.CreateCounter("Process", "Working Set - Private", instanceName);
                    SystemCPUUsage = this.CreateCounter("processor", "% Processor Time", "_Total");
                }
                else
                {
                    TraceLog.TraceError("Failed get CPU & memory usage of {0} from Windows perfmon", ProcessName);
                }
            }
            catch (Exception e)
            {
                TraceLog.TraceError("Exception occurs to query CPU & memory from Windows perfmon");
                TraceLog.TraceException(e);
            }

            // Set even when the counters are missing, so collection still returns pipe data with
            // null CPU and memory values.
            Available = true;

            TraceLog.TraceInformation("PCoIP performance provider was opened successfully.");

            return true;
        }

        #endregion

        /// <summary>
        /// Returns the general statistics instance whose embedded session number equals this
        /// process's session; for session 3, "PCoIP Session 3 user1" matches. Returns null if
        /// nothing matches or the lookup throws.
        /// </summary>
        string GetInstanceName()
        {
            try
            {
                int sessionId = Process.GetCurrentProcess().SessionId;

                PerformanceCounterCategory category = new PerformanceCounterCategory(GeneralCategory);
                // The pattern is unanchored and ignores case, so it can also match inside a longer
                // name; sid captures the digits after "PCoIP Session ".
                Regex matchRegex = new Regex(@"PCoIP Session (?<sid>\d+) (?<user>.+)", RegexOptions.IgnoreCase);

                return category.GetInstanceNames().FirstOrDefault(name =>
                {
                    Match matchPerfmon = matchRegex.Match(name);
                    if (matchPerfmon.Success)
                    {
                        int sid = -1;
                        // TryParse turns a digit run too long for int into a non-match instead of
                        // an exception.
                        if (int.TryParse(matchPerfmon.Result("${sid}"), out sid) &&
                            sid == sessionId)
                        {
                            return true;
                        }
                    }

                    return false;
                });
            }
            catch (Exception ex)
            {
                TraceLog.TraceException(ex);
            }

            return null;
        }
    }
}
