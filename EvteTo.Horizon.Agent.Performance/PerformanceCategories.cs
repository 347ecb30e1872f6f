namespace EvteTo.Horizon.Agent.Performance
{
   /// <summary>
   /// Numbers the performance data groups, networking and encoder CPU, with None as zero.
   /// </summary>
   public enum PerformanceCategories
   {
      None = 0x00,
      Networking = 0x01,
      EncoderCPU = 0x02,
   }
}
