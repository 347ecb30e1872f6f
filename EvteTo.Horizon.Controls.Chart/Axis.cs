namespace EvteTo.Horizon.Controls.Chart
{
   /// <summary>
   /// What a chart axis shows: its range, its ticks and how its labels are formatted.
   /// </summary>
   public class Axis
   {
      public double Minimum { get; set; }

      public double Maximum { get; set; }

      /// <summary>
      /// The number of intervals between the first and the last tick.
      /// </summary>
      public int Intervals { get; set; } = 4;

      public AxisTickType TickType { get; set; } = AxisTickType.Outside;

      public IDataFormat Format { get; set; }
   }
}
