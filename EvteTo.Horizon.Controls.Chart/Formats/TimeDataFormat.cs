using System;
using System.Globalization;

namespace EvteTo.Horizon.Controls.Chart.Formats
{
   /// <summary>
   /// Formats an X value of a <see cref="DataPoint"/> (seconds) as a time of day; the parameter is
   /// the time format, "HH:mm:ss" when none is given.
   /// </summary>
   public class TimeDataFormat : IDataFormat
   {
      public string Format(string parameter, double value, double refValue)
      {
         return Format(parameter, value);
      }

      public string Format(string parameter, double value)
      {
         var time = new DateTime((long)(value * TimeSpan.TicksPerSecond));
         return time.ToString(string.IsNullOrEmpty(parameter) ? "HH:mm:ss" : parameter, CultureInfo.CurrentCulture);
      }
   }
}
