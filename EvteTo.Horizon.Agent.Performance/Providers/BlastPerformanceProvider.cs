/*
 * Collects Blast session metrics by combining Windows performance counters for a process in the
 * current session with encoder, transport and session status read through a Wave object. Open
 * resets state through Close, opens the wave, creates the counters and then marks the provider
 * available. CollectPerformanceData fills the caller's PerformanceRawData only while the provider
 * is available. A failed wave status query calls Close, so later collections return false until
 * Open succeeds again. The three counters and the Available flag are the state these methods
 * share.
 */
using System;
using System.Diagnostics;
using EvteTo.Horizon.Agent.Performance.Utility;
using EvteTo.Horizon.Common.TraceLog;
using EvteTo.Horizon.WaveLib.Net;

namespace EvteTo.Horizon.Agent.Performance.Providers
{
    public class BlastPerformanceProvider : IPerformanceProvider
    {
        /// <summary>
        /// Owns the wave connection: Open and Close open and close it, and each status query in
        /// CollectPerformanceData goes through it.
        /// </summary>
        Wave wave = new Wave();

        PerformanceCounter CPUUsage { get; set; }
        PerformanceCounter RAMUsage { get; set; }
        PerformanceCounter SystemCPUUsage { get; set; }

        string processName = "VMBlastW";
        /// <summary>
        /// Protected so a subclass can point the per-process counters at another process; it is
        /// read only when Open creates the counters.
        /// </summary>
        protected string ProcessName
        {
            get { return processName; }
            set { processName = value; }
        }

        #region IPerformanceProvider Members

        public bool Available { get; private set; }
        public ProtocolTypes Protocol { get { return ProtocolTypes.Blast; } }

        public void Close()
        {
            wave.CloseWave();
            // The counters are released so a reopen that finds no process instance leaves them unset.
            CPUUsage?.Dispose();
            RAMUsage?.Dispose();
            SystemCPUUsage?.Dispose();
            CPUUsage = RAMUsage = SystemCPUUsage = null;

            Available = false;

            TraceLog.TraceInformation("Blast performance provider was closed successfully.");
        }

        public bool Open()
        {
            // Close runs first, so a repeated Open disposes the previous counters and closes the
            // wave before making new ones.
            Close();

            if (!wave.OpenWave())
            {
                Trace.TraceError("Failed to open wave.");
                return false;
            }

            try
            {
                string instanceName;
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

            // Set even when the process instance was not found or counter creation threw; the
            // counters then stay null and collection still returns wave data.
            Available = true;

            TraceLog.TraceInformation("Blast performance provider was opened successfully.");

            return true;
        }

        public bool CollectPerformanceData(ref PerformanceRawData rawData)
        {
            if (!Available)
            {
                TraceLog.TraceError("Blast provider does not collect data because NOT Available.");
                return false;
            }

            try
            {
                // Process CPU time is summed over cores, so it is divided by the core count and
                // scaled to a fraction: 200 on a 4-core machine gives 200 / 4 * 0.01 = 0.5. A null
                // counter yields null through ?. instead of throwing.
                rawData.Encoder.CPUUsage = CPUUsage?.NextValue() / Environment.ProcessorCount * 0.01f;
                rawData.Encoder.RAMUsage = RAMUsage?.NextValue() * 0.01f;
                rawData.Encoder.SystemCPUUsage = SystemCPUUsage?.NextValue() * 0.01f;
            }
            catch (Exception ex)
            {
                // Counter errors are only logged, so the wave queries below still run.
                TraceLog.TraceError("Exception occurs when getting CPU & memory data.");
                TraceLog.TraceException(ex);
            }

            // Query the Wave encoder status
            Wave.BlastVNCEncoderStatus encoderStatus = new Wave.BlastVNCEncoderStatus();

            if (!wave.GetEncoderStatus(ref encoderStatus))
            {
                TraceLog.TraceError("Cannot get wave encoder status.");

                // Close sets Available to false, so each later collection returns false early
                // until Open is called again.
                Close();

                return false;
            }

            // Fill the raw data structure
            rawData.Encoder.Encoder = encoderStatus.encoderName;

            // A zero interval is skipped, which leaves FramesPerSecond at whatever value the
            // caller's structure already held.
            if (encoderStatus.frameInterval != 0)
                rawData.Encoder.FramesPerSecond = 1 / encoderStatus.frameInterval;

            // Multiplied by 8, the same byte-to-bit factor applied to the session bandwidth below.
            rawData.Networking.Throughput = encoderStatus.throughput * 8;
            rawData.Encoder.AudioOn = encoderStatus.audioOn != 0;
            rawData.Encoder.AudioStarted = encoderStatus.audioStarted;
            rawData.Encoder.Bandwidth = encoderStatus.bandwidth;

            Wave.BlastTransportStatus transportStatus = new Wave.BlastTransportStatus();

            if (!wave.GetTransportStatus(ref transportStatus))
            {
                TraceLog.TraceError("Cannot get wave transport status.");

                Close();

                return false;
            }

            // A zero protocol value is always reported as TCP instead of being cast as None.
            rawData.Networking.PrimaryTransportType = transportStatus.primaryProtocol == 0 ? TransportTypes.TCP : (TransportTypes)transportStatus.primaryProtocol;
            rawData.Networking.SecondaryTransportType = transportStatus.secondaryProtocol == 0 ? TransportTypes.TCP : (TransportTypes)transportStatus.secondaryProtocol;
            rawData.Networking.BrokerConnectionType = transportStatus.brokerProtocol == 0 ? TransportTypes.TCP : (TransportTypes)transportStatus.brokerProtocol;

            Wave.BlastVNCSessionStatus sessionStatus = new Wave.BlastVNCSessionStatus();

            if (!wave.GetSessionStatus(ref sessionStatus))
            {
                TraceLog.TraceError("Cannot get wave session status.");

                Close();

                return false;
            }

            rawData.Networking.EstimatedBandwidth = sessionStatus.bandwidthBytesPerSecond * 8;
            // Seconds to milliseconds: 0.035 becomes 35.
            rawData.Networking.RoundTrip = sessionStatus.rttSeconds * 1000;

            // Set PacketLoss.
            if (rawData.Networking.PrimaryTransportType.HasFlag(TransportTypes.UDP) ||
                rawData.Networking.SecondaryTransportType.HasFlag(TransportTypes.UDP))
            {
                // Percent to fraction: 2.5 becomes 0.025. If neither transport has the UDP flag,
                // PacketLoss is left untouched.
                rawData.Networking.PacketLoss = sessionStatus.packetLossPercent * 0.01;
            }

            return true;
        }

        #endregion
    }
}
