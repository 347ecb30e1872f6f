using System;

namespace EvteTo.Horizon.Controls.Chart.AxisAlgorithms
{
   /// <summary>
   /// Rounds a value up to the next 1, 2 or 5 times a power of ten (e.g. 730 gives 1000, 0.3
   /// gives 0.5), kept within minimum and maximum.
   /// </summary>
   public class RoundUpAxisAlgorithm : IAxisAlgorithm
   {
      public double? Calculate(double value, double minimum, double maximum)
      {
         if (double.IsNaN(value) || double.IsInfinity(value) || minimum > maximum)
         {
            return null;
         }

         double rounded = value;
         if (value > 0)
         {
            double power = Math.Pow(10, Math.Floor(Math.Log10(value)));
            double mantissa = value / power;
            rounded = (mantissa <= 1 ? 1 : mantissa <= 2 ? 2 : mantissa <= 5 ? 5 : 10) * power;
         }
         return Math.Min(Math.Max(rounded, minimum), maximum);
      }
   }
}
