namespace EvteTo.Horizon.Agent.Performance
{
   /// <summary>
   /// Rates a measurement from Good to Error, with Unknown as the zero default.
   /// </summary>
   public enum PerformanceLevel
   {
      Unknown,
      Good,
      Warning,
      Error,
   }
}
