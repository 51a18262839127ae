/*
 * Converts a bool into a selection index for WPF bindings: true gives 1, and false or any non-bool
 * value gives 0.
 */
using System;
using System.Windows.Data;

namespace SimHubProGauge
{
    public class BoolToIndexConverter : IValueConverter
    {
        public static readonly BoolToIndexConverter Instance = new BoolToIndexConverter ();

        public object Convert (object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value is bool isEnabled && isEnabled ? 1 : 0;
        }

        public object ConvertBack (object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Going back, only the int 1 gives true, so any other value or a non-int gives false.
            return value is int index && index == 1;
        }
    }
}
