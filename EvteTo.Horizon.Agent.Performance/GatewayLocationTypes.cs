/*
 * Enumerates where a gateway sits, internal or external, with None as the zero default that has no
 * Description.
 */
using System.ComponentModel;

using EvteTo.Horizon.Agent.Performance.Utility;

namespace EvteTo.Horizon.Agent.Performance
{
   public enum GatewayLocationTypes
   {
      None,
      [Description("Internal")]
      [EnumKey("Internal", IgnoreCase = true)]
      Internal,
      [Description("External")]
      [EnumKey("External", IgnoreCase = true)]
      External,
   }
}
