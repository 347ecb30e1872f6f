using System;

namespace EvteTo.Horizon.Controls.Chart.AxisAlgorithms
{
   /// <summary>
   /// An algorithm for calculating axis ranges.
   /// </summary>
   public interface IAxisAlgorithm
   {

      /// <summary>
      /// Returns null when no value can be calculated for the given range.
      /// </summary>
      Nullable<double> Calculate(double value, double minimum, double maximum);
   }
}
