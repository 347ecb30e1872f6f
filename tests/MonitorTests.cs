/*
 * Checks PerformanceConfiguration values, including how loss thresholds are parsed under another
 * culture. It also checks the monitor's timing: a Mockup monitor raises one rated update on Start
 * and more on its timer until Stop, and a protocol with no provider does not start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using EvteTo.Horizon.Agent.Performance;
using Xunit;

namespace EvteTo.Horizon.Tests
{
   [Collection("Policies")]
   public class MonitorTests
   {
      [Fact]
      public void PoliciesFromTheRegistryReplaceTheDefaults()
      {
         var config = PerformanceConfiguration.Current;

         Assert.Equal(1, config.DataCollectionFrequency);
         Assert.Equal(30, config.NotificationInterval);
         Assert.Equal(10000, config.NotificationsAutoHideTime);
         Assert.Equal(40, config.BlastThresholdValues[PerformanceLevel.Warning][PerformanceItem.RoundTrip]);
         Assert.Equal(80, config.BlastThresholdValues[PerformanceLevel.Error][PerformanceItem.RoundTrip]);
         Assert.Equal(0.02, config.BlastThresholdValues[PerformanceLevel.Warning][PerformanceItem.PacketLoss], 10);
         Assert.Equal(1500000, config.BlastThresholdValues[PerformanceLevel.Warning][PerformanceItem.Bandwidth]);
         Assert.True(config.IsNotificationEnabled);
         Assert.Equal(100, config.PCoIPThresholdValues[PerformanceLevel.Warning][PerformanceItem.RoundTrip]);
         Assert.Equal(0.005, config.PCoIPThresholdValues[PerformanceLevel.Warning][PerformanceItem.PacketLoss], 10);

         // A locale with a decimal comma reads the loss default "0.5" and the registry's "1.5" alike.
         var culture = CultureInfo.CurrentCulture;
         CultureInfo.CurrentCulture = new CultureInfo("de-DE");
         try
         {
            // Current is already built, so the non-public constructor, reached through
            // CreateInstance with nonPublic true, builds a new configuration under de-DE.
            var commaConfig = (PerformanceConfiguration)Activator.CreateInstance(typeof(PerformanceConfiguration), true);
            Assert.Equal(0.005, commaConfig.PCoIPThresholdValues[PerformanceLevel.Warning][PerformanceItem.PacketLoss], 10);
            // The strings are percents: "0.5" gives 0.005 and "1.5" gives 0.015, read the same way
            // under a comma locale.
            Assert.Equal(0.015, commaConfig.PCoIPThresholdValues[PerformanceLevel.Error][PerformanceItem.PacketLoss], 10);
         }
         finally
         {
            // Restored in the finally block so later tests do not run under de-DE.
            CultureInfo.CurrentCulture = culture;
         }
      }

      [Fact]
      public void MockupMonitorRaisesEvaluatedUpdatesUntilStopped()
      {
         var updates = new List<Performance>();
         var session = new Session { Protocol = ProtocolTypes.Mockup };
         using (var monitor = new PerformanceMonitor(session))
         {
            monitor.PerformanceUpdated += (s, perf) => { lock (updates) updates.Add(perf); };

            Assert.True(monitor.Start());
            // Start raises its first update before returning.
            Assert.Single(updates);
            Thread.Sleep(2500);
            monitor.Stop();
            int count;
            lock (updates) count = updates.Count;
            // At one collection per second, 2.5 s gives the first update plus about two ticks, and
            // the range absorbs timer jitter.
            Assert.InRange(count, 2, 4);
            Thread.Sleep(1500);
            // 1.5 s after Stop, no further update has arrived.
            Assert.Equal(count, updates.Count);

            var first = updates[0];
            Assert.NotNull(first.Data.Networking.RoundTrip);
            Assert.Equal("NVIDIA H264", first.Data.Encoder.Encoder);
            // Mockup data is rated with the Blast thresholds, so the expected result is recomputed
            // from the same data.
            var expected = new PerformanceEvaluation().Evaluate(first.Data, monitor.Configuration.BlastThresholdValues);
            // Unknown is the level of an unrated Performance, so this shows the update was
            // evaluated.
            Assert.NotEqual(PerformanceLevel.Unknown, first.Level);
            Assert.Equal(expected.Level, first.Level);
            Assert.Equal(expected.Item, first.Item);
         }
      }

      [Fact]
      public void MonitorWithoutProviderForTheProtocolDoesNotStart()
      {
         var updates = 0;
         using (var monitor = new PerformanceMonitor(new Session { Protocol = ProtocolTypes.None }))
         {
            monitor.PerformanceUpdated += (s, perf) => updates++;
            // With no provider for ProtocolTypes.None, Start returns false and no update is
            // raised, even by disposal.
            Assert.False(monitor.Start());
         }
         Assert.Equal(0, updates);
      }
   }
}
