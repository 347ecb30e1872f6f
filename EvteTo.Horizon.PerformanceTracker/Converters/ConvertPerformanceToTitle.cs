/*
 * Turns the level of a bound Performance object into a localized title string for display. A value
 * that is not a Performance gives null, and a level outside the four listed cases gives an empty
 * string.
 */
using System;
using System.Windows.Data;
using EvteTo.Horizon.Agent.Performance;

namespace EvteTo.Horizon.PerformanceTracker.Converters
{
   [ValueConversion(typeof(Performance), typeof(string))]
   public class ConvertPerformanceToTitle : IValueConverter
   {
      public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         var performance = value as Performance;
         if (performance == null)
         {
            return null;
         }
         var result = string.Empty;
         // Each level has its own resource string. Unlike the icon converter, which shares one
         // icon between Good and Unknown, this switch keeps all four levels distinct.
         switch (performance.Level)
         {
            case PerformanceLevel.Unknown:
               result = Properties.Resources.Performance_Level_Unknown;
               break;
            case PerformanceLevel.Good:
               result = Properties.Resources.Performance_Level_Good;
               break;
            case PerformanceLevel.Warning:
               result = Properties.Resources.Performance_Level_Warning;
               break;
            case PerformanceLevel.Error:
               result = Properties.Resources.Performance_Level_Error;
               break;
         }
         return result;
      }
      public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         throw new NotImplementedException();
      }
   }
}
