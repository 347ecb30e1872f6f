using System;

namespace EvteTo.Horizon.Controls.Chart
{
   /// <summary>
   /// Dedicates the behaviour of the range mode (maximum/minimum value) of the chart axis.
   /// </summary>
   [Flags]
   public enum AxisRangeMode
   {
      /// <summary>
      /// The mode will be handled automatically.
      /// </summary>
      Auto = 0,
      /// <summary>
      /// The backend calculates the value of min/max value.
      /// </summary>
      FixedMinimum = 1,
      /// <summary>
      /// The backend calculates the value of min/max value.
      /// </summary>
      FixedMaximum = 2,
      /// <summary>
      /// Sets the direct mode for the value.
      /// </summary>
      FixedLatest = 4,
      /// <summary>
      /// Use given min and max value.
      /// </summary>
      Fixed = FixedMinimum | FixedMaximum,
   }
}
