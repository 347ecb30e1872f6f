/*
 * Mock provider that fills PerformanceRawData with random networking and encoder values, so it
 * works without a real display protocol. Open and Close do nothing, and Open always succeeds.
 */
using System;
using EvteTo.Horizon.Agent.Performance;
using EvteTo.Horizon.Agent.Performance.Utility;

namespace EvteTo.Horizon.Agent.Performance.Providers
{
    class EmulatePerformanceProvider : IPerformanceProvider
    {
        /// <summary>
        /// One generator for all calls: ticks a whole number of seconds apart fall on the same
        /// millisecond, so a generator seeded from it per call repeated the same sample.
        /// </summary>
        private readonly Random random = new Random();

        #region IPerformanceProvider Members

        public ProtocolTypes Protocol { get { return ProtocolTypes.Mockup; } }

        public bool Available { get; set; }

        public void Close()
        {
        }

        public bool CollectPerformanceData(ref PerformanceRawData rawData)
        {
            // New NetworkingStatus and EncoderStatus objects replace the caller's, so earlier
            // values such as RAMUsage or AudioStarted do not survive a call. Each transport cast
            // draws 0, 1 or 2.
            rawData.Networking = new NetworkingStatus
            {
                BrokerConnectionType = (TransportTypes)random.Next(0, 3),
                PrimaryTransportType = (TransportTypes)random.Next(0, 3),
                SecondaryTransportType = (TransportTypes)random.Next(0, 3),
                EstimatedBandwidth = random.Next(0, 5000) * 1024,
                RoundTrip = random.Next(0, 400)
            };

            // Set PacketLoss.
            if (rawData.Networking.PrimaryTransportType.HasFlag(TransportTypes.UDP) ||
                rawData.Networking.SecondaryTransportType.HasFlag(TransportTypes.UDP))
            {
                // Draws 0 to 499 and scales by 0.0001, giving a loss fraction from 0 to 0.0499;
                // without a UDP flag PacketLoss keeps its default.
                rawData.Networking.PacketLoss = random.Next(0, 500) * 0.0001;
            }

            // Throughput never exceeds the estimated bandwidth; when the bandwidth is 0, Next(0,
            // 0) returns 0.
            rawData.Networking.Throughput = random.Next(0, (int)(rawData.Networking.EstimatedBandwidth.Value));

            float cpuUsage = (float)random.NextDouble();

            // CPUUsage is SystemCPUUsage times a value below 1, so process CPU never exceeds
            // system CPU. Frames per second range from 1 to 99.
            rawData.Encoder = new EncoderStatus
            {
                Encoder = "NVIDIA H264",
                SystemCPUUsage = cpuUsage,
                CPUUsage = cpuUsage * (float)random.NextDouble(),
                FramesPerSecond = random.Next(1, 100),
                AudioOn = random.NextDouble() > 0.5
            };

            return true;
        }

        public bool Open()
        {
            return true;
        }

        #endregion
    }
}
