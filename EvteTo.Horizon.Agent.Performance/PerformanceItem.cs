using System;

namespace EvteTo.Horizon.Agent.Performance
{
   /// <summary>
   /// Bit flags with one bit per measured item, so several items combine with bitwise OR in one
   /// ulong value.
   /// </summary>
   [Flags]
   public enum PerformanceItem : ulong
   {
      None            = 0x00,
      Bandwidth       = 0x01,
      PacketLoss      = 0x02,
      RoundTrip       = 0x04,
      EncoderCPU      = 0x08,
      SystemCPU       = 0x10
   }
}
