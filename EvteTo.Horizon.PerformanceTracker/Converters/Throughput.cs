/*
 * Scales a bit rate to a readable unit, counting steps of 1000.
 */
using System;
using EvteTo.Horizon.PerformanceTracker.Properties;

namespace EvteTo.Horizon.PerformanceTracker.Converters
{
   public class Throughput
   {
      public enum Unit
      {
         Auto = -1,
         bps = 0,
         Kbps,
         Mbps,
         Gbps,
         Tbps
      }

      internal static Unit GetBestUnit(double value)
      {
         var unit = Unit.bps;
         // The rounding decides the unit: 1,500,000 gives Mbps, and 999,600 divides to 999.6,
         // which stays at Kbps.
         while (Math.Round(value) >= 1000)
         {
            value /= 1000;
            ++unit;
         }
         return unit;
      }

      internal static double Convert(double value, Unit toUnit)
      {
         // Divides by 1000 once per unit step: 1,500,000 converted to Mbps gives 1.5.
         return value * Math.Pow(0.001, (int)toUnit);
      }
   }
}
