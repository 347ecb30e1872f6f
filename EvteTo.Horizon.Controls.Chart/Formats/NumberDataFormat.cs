using System.Globalization;

namespace EvteTo.Horizon.Controls.Chart.Formats
{
   /// <summary>
   /// Formats a value as a number; the parameter is the numeric format, "0.##" when none is given.
   /// </summary>
   public class NumberDataFormat : IDataFormat
   {
      public string Format(string parameter, double value, double refValue)
      {
         return Format(parameter, value);
      }

      public string Format(string parameter, double value)
      {
         return value.ToString(string.IsNullOrEmpty(parameter) ? "0.##" : parameter, CultureInfo.CurrentCulture);
      }
   }
}
