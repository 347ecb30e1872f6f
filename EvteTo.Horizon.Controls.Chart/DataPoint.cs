using System;

namespace EvteTo.Horizon.Controls.Chart
{
   /// <summary>
   /// A value at a point in time; XValue is the time in seconds.
   /// </summary>
   public class DataPoint : IDataPoint
   {
      public DataPoint(DateTime time, double value)
      {
         this.Time = time;
         this.Value = value;
      }

      public DateTime Time { get; private set; }

      public double Value { get; private set; }

      public object X
      {
         get { return Time; }
      }

      public object Y
      {
         get { return Value; }
      }

      public double XValue
      {
         get { return Time.Ticks / (double)TimeSpan.TicksPerSecond; }
      }

      public double YValue
      {
         get { return Value; }
      }
   }
}
