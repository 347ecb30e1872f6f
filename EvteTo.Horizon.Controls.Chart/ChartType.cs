namespace EvteTo.Horizon.Controls.Chart
{
   /// <summary>
   /// Indicates the type that will be displayed.
   /// </summary>
   public enum ChartType
   {
      /// <summary>
      /// Chart line plot.
      /// </summary>
      Line,
   }
}
