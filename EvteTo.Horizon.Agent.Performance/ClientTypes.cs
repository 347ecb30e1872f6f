/*
 * Lists the client platforms a session can report; every value has a display name from
 * Description, and eight of the twelve also carry a text key.
 */
using System.ComponentModel;

using EvteTo.Horizon.Agent.Performance.Utility;

namespace EvteTo.Horizon.Agent.Performance
{
   /// <summary>
   /// EnumKey gives the case-insensitive text used to match each value; None has no key and serves
   /// as the fallback.
   /// </summary>
   public enum ClientTypes
   {
      [Description("Unknown")]
      None,
      [Description("Windows")]
      [EnumKey("Windows", IgnoreCase = true)]
      Windows,
      /// <summary>
      /// The key is "Mac", shorter than the value name and its description.
      /// </summary>
      [Description("Macos")]
      [EnumKey("Mac", IgnoreCase = true)]
      Macos,
      [Description("Linux")]
      [EnumKey("Linux", IgnoreCase = true)]
      Linux,
      [Description("Android")]
      [EnumKey("Android", IgnoreCase = true)]
      Android,
      [Description("iOS")]
      [EnumKey("iOS", IgnoreCase = true)]
      iOS,
      /// <summary>
      /// The key "htmlaccess" has no space, unlike the description "HTML Access".
      /// </summary>
      [Description("HTML Access")]
      [EnumKey("htmlaccess", IgnoreCase = true)]
      HtmlAccess,
      [Description("Chrome ARC++")]
      [EnumKey("Chrome ARC++", IgnoreCase = true)]
      ChromeARC,
      [Description("Chrome Native")]
      [EnumKey("Chrome Native", IgnoreCase = true)]
      ChromeNative,
      /// <summary>
      /// The three Wyse values carry only a display name and no EnumKey.
      /// </summary>
      [Description("Wyse Cloud")]
      WyseCloud,
      [Description("Wyse Tera")]
      WyseTera,
      [Description("Wyse Thin")]
      WyseThin,
   }
}
