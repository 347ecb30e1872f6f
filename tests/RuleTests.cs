/*
 * Checks the rating rules without a monitor. It covers PerformanceEvaluation against fixed
 * thresholds, how a Performance derives its level and items from its categories, BandwidthUsage,
 * and ToEnumValue's lookup of enum values. The Evaluate helper fills in only the three networking
 * readings and leaves the rest of PerformanceRawData at its defaults.
 */
using System;
using System.Collections.Generic;
using EvteTo.Horizon.Agent.Performance;
using EvteTo.Horizon.Agent.Performance.Utility;
using Xunit;

namespace EvteTo.Horizon.Tests
{
   public class RuleTests
   {
      /// <summary>
      /// Bandwidth is bad when low, while loss and round trip are bad when high. Below 1,500,000
      /// bandwidth is a warning and below 512,000 an error; loss past 0.02 or 0.1 and round trip
      /// past 100 or 300 ms rate likewise.
      /// </summary>
      private static readonly Dictionary<PerformanceLevel, PerformanceThreshold> Thresholds = new Dictionary<PerformanceLevel, PerformanceThreshold>
      {
         { PerformanceLevel.Warning, new PerformanceThreshold { { PerformanceItem.RoundTrip, 100 }, { PerformanceItem.PacketLoss, 0.02 }, { PerformanceItem.Bandwidth, 1500000 } } },
         { PerformanceLevel.Error, new PerformanceThreshold { { PerformanceItem.RoundTrip, 300 }, { PerformanceItem.PacketLoss, 0.1 }, { PerformanceItem.Bandwidth, 512000 } } },
      };

      private static Performance Evaluate(double? bandwidth, double? loss, double? roundTrip)
      {
         var data = new PerformanceRawData();
         data.Networking.EstimatedBandwidth = bandwidth;
         data.Networking.PacketLoss = loss;
         data.Networking.RoundTrip = roundTrip;
         return new PerformanceEvaluation().Evaluate(data, Thresholds);
      }

      [Fact]
      public void EvaluationRatesByTheWorstItemAndIgnoresMissingReadings()
      {
         // 2,000,000, 0.01 and 50 ms all clear the warning thresholds, so the result is Good with
         // no item.
         var good = Evaluate(2000000, 0.01, 50);
         Assert.Equal(PerformanceLevel.Good, good.Level);
         Assert.Equal(PerformanceItem.None, good.Item);

         var warning = Evaluate(1000000, 0.05, 50);
         Assert.Equal(PerformanceLevel.Warning, warning.Level);
         // 1,000,000 and 0.05 both fall between warning and error, so Item combines both flags.
         Assert.Equal(PerformanceItem.Bandwidth | PerformanceItem.PacketLoss, warning.Item);

         var error = Evaluate(400000, null, 150);
         Assert.Equal(PerformanceLevel.Error, error.Level);
         // 400,000 is past the 512,000 error threshold, while 150 ms is only a warning. Item names
         // just the worst level's item, and the networking category still records RoundTrip under
         // Warning.
         Assert.Equal(PerformanceItem.Bandwidth, error.Item);
         Assert.Equal(PerformanceItem.RoundTrip, error.GetCategory(PerformanceCategories.Networking).GetItem(PerformanceLevel.Warning));

         var missing = Evaluate(null, null, null);
         // Missing readings are skipped, so all-null readings rate Good, not Unknown.
         Assert.Equal(PerformanceLevel.Good, missing.Level);
         Assert.Equal(PerformanceItem.None, missing.Item);
      }

      [Fact]
      public void PerformanceLevelAndItemComeFromTheWorstCategory()
      {
         var perf = new Performance();
         Assert.Equal(PerformanceLevel.Unknown, perf.Level);
         Assert.Equal(PerformanceItem.None, perf.Item);

         var networking = perf.GetCategory(PerformanceCategories.Networking);
         networking.Level = PerformanceLevel.Warning;
         networking.AddItem(PerformanceLevel.Warning, PerformanceItem.RoundTrip);
         Assert.Equal(PerformanceItem.RoundTrip, perf.Item);

         var encoder = perf.GetCategory(PerformanceCategories.EncoderCPU);
         encoder.Level = PerformanceLevel.Error;
         encoder.AddItem(PerformanceLevel.Error, PerformanceItem.EncoderCPU);
         encoder.AddItem(PerformanceLevel.Error, PerformanceItem.SystemCPU);
         networking.AddItem(PerformanceLevel.Error, PerformanceItem.PacketLoss);

         Assert.Equal(PerformanceLevel.Error, perf.Level);
         // Once any category is at Error, Item unions the Error items of all categories and drops
         // the Warning-level RoundTrip.
         Assert.Equal(PerformanceItem.EncoderCPU | PerformanceItem.SystemCPU | PerformanceItem.PacketLoss, perf.Item);

         encoder.ClearItem(PerformanceLevel.Error);
         // Clearing the encoder's Error items leaves only networking's PacketLoss.
         Assert.Equal(PerformanceItem.PacketLoss, perf.Item);
      }

      [Fact]
      public void BandwidthUsageIsThroughputOverEstimatedBandwidth()
      {
         Assert.Equal(0.5, new NetworkingStatus { EstimatedBandwidth = 1500, Throughput = 750 }.BandwidthUsage);
         // 750 / 1500 gives 0.5, but a zero bandwidth gives null instead of a division, as does
         // either reading missing.
         Assert.Null(new NetworkingStatus { EstimatedBandwidth = 0, Throughput = 750 }.BandwidthUsage);
         Assert.Null(new NetworkingStatus { Throughput = 750 }.BandwidthUsage);
         Assert.Null(new NetworkingStatus { EstimatedBandwidth = 1500 }.BandwidthUsage);
      }

      [Fact]
      public void EnumValuesMatchTheirKeyThenTheirName()
      {
         // Lookup ignores case and accepts a key ("Mac") as well as the member name ("macos").
         Assert.Equal(ClientTypes.Macos, "Mac".ToEnumValue<ClientTypes>());
         Assert.Equal(ClientTypes.HtmlAccess, "HTMLACCESS".ToEnumValue<ClientTypes>());
         Assert.Equal(TransportTypes.TCPUDP, "tcpudp".ToEnumValue<TransportTypes>());
         Assert.Equal(ProtocolTypes.Mockup, "mockup".ToEnumValue<ProtocolTypes>());
         Assert.Equal(ClientTypes.Macos, "macos".ToEnumValue<ClientTypes>());
         // An unknown string throws ArgumentException, and a target type that is not an enum
         // throws InvalidOperationException.
         Assert.Throws<ArgumentException>(() => "Amiga".ToEnumValue<ClientTypes>());
         Assert.Throws<InvalidOperationException>(() => "x".ToEnumValue(typeof(string)));
      }
   }
}
