using System;
using System.Globalization;
using System.Windows.Data;

namespace EvteTo.Horizon.PerformanceTracker.Converters
{
    [ValueConversion(typeof(object), typeof(Type))]
    public class ObjectToTypeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // converts an object to it's type
            return value?.GetType();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new InvalidOperationException();
        }
    }

    [ValueConversion(typeof(object), typeof(bool))]
    public class ObjectTypeToBoolConverter : IValueConverter
    {
        /// <summary>
        /// Compares exact types, so a derived type does not match; a null value matches only when
        /// the parameter is not a Type.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // is the object of type specified in the converter parameter?
            return value?.GetType() == parameter as Type;
        }

        /// <summary>
        /// Both converters are one-way; binding back throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new InvalidOperationException();
        }
    }
}
