/*
 * Defines the containers for one raw performance sample: network readings and encoder readings,
 * where null marks a value the provider did not report. PerformanceRawData creates each group on
 * first access. It also formats the whole sample as text for logging by reflecting over its
 * groups' properties.
 */
using System;
using System.Text;
using System.Reflection;

namespace EvteTo.Horizon.Agent.Performance
{
    public class NetworkingStatus
    {
        public double? EstimatedBandwidth { get; set; }
        public double? Throughput { get; set; }
        public double? PacketLoss { get; set; }
        public double? RoundTrip { get; set; }
        public TransportTypes PrimaryTransportType { get; set; }
        public TransportTypes SecondaryTransportType { get; set; }
        public TransportTypes BrokerConnectionType { get; set; }

        /// <summary>
        ///   <para>EstimatedBandwidth * BandwidthUsage = Throughput</para>
        /// </summary>
        public double? BandwidthUsage
        {
            get
            {
                // Null unless both readings exist and the estimate is non-zero. With Throughput
                // 750 and EstimatedBandwidth 1000 the result is 0.75.
                if (EstimatedBandwidth != null && Throughput != null && EstimatedBandwidth != 0)
                    return Throughput / EstimatedBandwidth;
                else
                    return null;
            }
        }
    }

    public class EncoderStatus
    {
        public string Encoder { get; set; }
        public float? CPUUsage { get; set; }
        public float? RAMUsage { get; set; }
        public float? SystemCPUUsage { get; set; }
        public double? Bandwidth { get; set; }
        public bool? AudioStarted { get; set; }  // indicates audio has started but might be muted
        public bool? AudioOn { get; set; }       // indicates audio has started and is on (not muted)
        public double? FramesPerSecond { get; set; }
    }

    /// <summary>
    /// This class encapsulates all raw performance data,
    /// </summary>
    public class PerformanceRawData
    {
        private NetworkingStatus networking = null;
        private EncoderStatus encoder = null;

        public NetworkingStatus Networking
        {
            // Never returns null: a missing group, including one cleared through the internal
            // setter, is recreated empty when read.
            get
            {
                if (networking == null)
                    networking = new NetworkingStatus();
                return networking;
            }
            internal set { networking = value; }
        }
        public EncoderStatus Encoder
        {
            get
            {
                if (encoder == null)
                    encoder = new EncoderStatus();
                return encoder;
            }
            internal set { encoder = value; }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder("");

            // Reading each group through its getter creates it if missing, so both groups always
            // appear in the text. Computed properties such as BandwidthUsage are listed too.
            PropertyInfo[] classInfo = this.GetType().GetProperties();
            foreach (PropertyInfo info in classInfo)
            {
                object obj = info.GetValue(this, null);

                if (obj != null)
                {
                    foreach (var prop in obj.GetType().GetProperties())
                    {
                        try
                        {
                            object grpobj = prop.GetValue(obj, null);
                            // A boxed nullable that has a value tests as its underlying type. So
                            // set doubles and floats print with up to two decimals (12.3456 prints
                            // as 12.35), while unset ones print N/A.
                            if (grpobj is double || grpobj is float)
                            {
                                sb.Append(string.Format("{0}:{1:0.##} ", prop.Name, grpobj));
                            }
                            else
                            {
                                sb.Append(string.Format("{0}:{1} ", prop.Name, grpobj ?? "N/A"));   // optional fields
                            }
                        }
                        catch (Exception e)
                        {
                            throw e;
                        }
                    }
                }
            }

            return sb.ToString();
        }
    }
}
