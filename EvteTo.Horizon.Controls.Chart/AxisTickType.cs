namespace EvteTo.Horizon.Controls.Chart
{
   /// <summary>
   /// Represents axis tick type.
   /// </summary>
   public enum AxisTickType
   {
      /// <summary>
      /// None tick drawn on chart.
      /// </summary>
      None = 0,
      /// <summary>
      /// Inside tick drawn on chart.
      /// </summary>
      Inside = 1,
      /// <summary>
      /// Outside tick drawn on chart.
      /// </summary>
      Outside = 2,
      /// <summary>
      /// Cross tick drawn on chart.
      /// </summary>
      Cross = 3,
   }
}
