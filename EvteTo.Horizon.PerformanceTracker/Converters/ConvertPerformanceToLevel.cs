/*
 * Picks a status icon and a comma-separated summary of the affected measurements for a bound
 * Performance object, so the view can show one icon and one caption per reading. Both converters
 * are one-way: they return null when the bound value is not a Performance, and ConvertBack is not
 * supported.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;
using EvteTo.Horizon.Agent.Performance;

namespace EvteTo.Horizon.PerformanceTracker.Converters
{
   [ValueConversion(typeof(Performance), typeof(ImageSource))]
   public class ConvertPerformanceToImageSource : IValueConverter
   {
      public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         var performance = value as Performance;
         if (performance == null)
         {
            return null;
         }
         var imgPath = string.Empty;
         // Unknown and Good share the plain icon, while Warning and Error share the "_on" icon, so
         // the icon tells apart only two states even though there are four levels.
         switch (performance.Level)
         {
            case PerformanceLevel.Unknown:
               imgPath = "pack://application:,,,/EvteTo.Horizon.PerformanceTracker;component/Resources/Horizon_Performance.ico";
               break;
            case PerformanceLevel.Good:
               imgPath = "pack://application:,,,/EvteTo.Horizon.PerformanceTracker;component/Resources/Horizon_Performance.ico";
               break;
            case PerformanceLevel.Warning:
               imgPath = "pack://application:,,,/EvteTo.Horizon.PerformanceTracker;component/Resources/Horizon_Performance_on.ico";
               break;
            case PerformanceLevel.Error:
               imgPath = "pack://application:,,,/EvteTo.Horizon.PerformanceTracker;component/Resources/Horizon_Performance_on.ico";
               break;
         }
         return ImageUtility.GetAppropriateImage(imgPath);
      }
      public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         throw new NotImplementedException();
      }
   }

   [ValueConversion(typeof(Performance), typeof(string))]
   public class ConvertPerformanceToInfo : IValueConverter
   {
      public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         var performance = value as Performance;
         if (performance == null)
         {
            return null;
         }

         var itemBuilder = new System.Text.StringBuilder();
         // Flags are visited in enum declaration order, so the summary always lists items in that
         // order whatever order they were set in.
         foreach (var item in Enum.GetValues(typeof(PerformanceItem)))
         {
            var pItem = (PerformanceItem)item;
            // None is skipped because HasFlag with a zero value always returns true, which would
            // add an entry for every reading.
            if (pItem == PerformanceItem.None)
            {
               continue;
            }
            if (performance.Item.HasFlag(pItem))
            {
               itemBuilder.Append(GetItemInfo(pItem) + ", ");
            }
         }
         // Each entry is appended with a trailing ", ". For example, Bandwidth and RoundTrip give
         // "Bandwidth, RoundTrip, ", and removing the final two characters leaves "Bandwidth,
         // RoundTrip". With no flags set, the builder stays empty and the result is "".
         if (itemBuilder.Length >= 2)
         {
            itemBuilder.Remove(itemBuilder.Length - 2, 2);
         }
         return itemBuilder.ToString();
      }

      /// <summary>
      /// Maps a single flag to its localized label from the resources. Flags not listed in the
      /// switch get an empty string.
      /// </summary>
      private string GetItemInfo(PerformanceItem item)
      {
         var result = string.Empty;
         switch (item)
         {
            case PerformanceItem.Bandwidth:
               result = Properties.Resources.Performance_Item_EstimatedBandwidth;
               break;
            case PerformanceItem.PacketLoss:
               result = Properties.Resources.Performance_Item_PacketLoss;
               break;
            case PerformanceItem.RoundTrip:
               result = Properties.Resources.Performance_Item_RoundTrip;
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
