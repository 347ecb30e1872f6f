/*
 * Chooses a protocol logo for display from a bound ProtocolTypes value. The logo is loaded as a
 * BitmapImage from a relative resource path.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;
using EvteTo.Horizon.Agent.Performance;
using System.Windows.Media.Imaging;

namespace EvteTo.Horizon.PerformanceTracker.Converters
{
   [ValueConversion(typeof(Performance), typeof(ImageSource))]
   public class ConvertProtocolToImageSource : IValueConverter
   {
      public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         // This is a direct unboxing cast, so a null value or a value of another type throws
         // instead of returning null.
         var status = (ProtocolTypes)value;
         var imgPath = string.Empty;
         switch (status)
         {
            case ProtocolTypes.PCoIP:
               imgPath = "/Resources/PCoIP.png";
               break;
            case ProtocolTypes.Unknown:
               return null;
            case ProtocolTypes.Blast:
            // None falls through to the Blast logo, so only Unknown produces no image.
            case ProtocolTypes.None:
               imgPath = "/Resources/Blast.png";
               break;
         }
         return new BitmapImage(new Uri(imgPath, UriKind.Relative));
      }
      public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         throw new NotImplementedException();
      }
   }
}
