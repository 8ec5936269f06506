/*
 * Turns a bound boolean into a check mark for true and a cross for false, and shows a dash for
 * null or any non-boolean value; it converts one way only, since ConvertBack throws.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;

namespace WPFPasterEditor
{
    public class BoolToEmojiConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool isInstalled)
            {
                return isInstalled ? "✓" : "✗";
            }
            // Any value that is not a bool, including null, falls through to this dash.
            return "—"; // fallback，表示未知状态
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
