using System.ComponentModel;

using EvteTo.Horizon.Agent.Performance.Utility;

namespace EvteTo.Horizon.Agent.Performance
{
   /// <summary>
   /// Lists session kinds, with None described as Unknown; Remote has a Description but, unlike
   /// Desktop and Application, no EnumKey attribute.
   /// </summary>
   public enum SessionTypes
   {
      [Description("Unknown")]
      None,
      [Description("Desktop")]
      [EnumKey("DESKTOP", IgnoreCase = true)]
      Desktop,
      [Description("Application")]
      [EnumKey("APPLICATION", IgnoreCase = true)]
      Application,
      [Description("Remote")]
      Remote,
   }
}
