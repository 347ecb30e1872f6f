using System.ComponentModel;

using EvteTo.Horizon.Agent.Performance.Utility;

namespace EvteTo.Horizon.Agent.Performance
{
   public enum ProtocolTypes
   {
      [Description("Not Supported")]
      None,
      [Description("PCoIP")]
      [EnumKey("PCOIP", IgnoreCase = true)]
      PCoIP,
      [Description("Blast")]
      [EnumKey("BLAST", IgnoreCase = true)]
      Blast,
      [Description("RDP")]
      [EnumKey("RDP", IgnoreCase = true)]
      RDP,

      /// <summary>
      /// int.MaxValue keeps this test value away from any real protocol value; it has no EnumKey,
      /// so it is never matched from text.
      /// </summary>
      [Description("Blast Mockup")]
      Mockup = int.MaxValue,

      /// <summary>
      /// A protocol not known yet, apart from None, which is a known one that is not supported.
      /// </summary>
      [Description("Unknown")]
      Unknown = -1,
   }
}
