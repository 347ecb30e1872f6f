using System.ComponentModel;

using EvteTo.Horizon.Agent.Performance.Utility;

namespace EvteTo.Horizon.Agent.Performance
{
   /// <summary>
   /// Lists the transports a session can use, with TCPUDP for both at once; None is the zero value,
   /// and its Description is Unknown.
   /// </summary>
   public enum TransportTypes
   {
      [Description("Unknown")]
      None,
      [Description("TCP")]
      [EnumKey("TCP", IgnoreCase = true)]
      TCP,
      [Description("UDP")]
      [EnumKey("UDP", IgnoreCase = true)]
      UDP,
      [Description("TCP + UDP")]
      [EnumKey("TCPUDP", IgnoreCase = true)]
      TCPUDP,
   }
}
