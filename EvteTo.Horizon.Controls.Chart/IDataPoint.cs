namespace EvteTo.Horizon.Controls.Chart
{
   /// <summary>
   /// A generic interface for data points.
   /// </summary>
   public interface IDataPoint
   {
      /// <summary>
      /// Gets the X-coordinate of the value.
      /// </summary>
      object X { get; }

      /// <summary>
      /// Gets the Y-coordinate of the value.
      /// </summary>
      object Y { get; }

      /// <summary>
      /// Gets the X-coordinate of the value.
      /// </summary>
      double XValue { get; }

      /// <summary>
      /// Gets the Y-coordinate of the value.
      /// </summary>
      double YValue { get; }
   }
}
