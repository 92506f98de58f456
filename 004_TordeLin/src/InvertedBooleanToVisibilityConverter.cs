/*
 * Maps true to Collapsed and everything else to Visible, the opposite of the usual
 * boolean-to-visibility mapping.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace TordeLin
{
    public sealed class InvertedBooleanToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool bValue = false;
            // A boxed bool? with a value boxes as a plain bool and matches here. Null matches
            // neither branch and stays false, giving Visible.
            if (value is bool b) // Handles true, false
                bValue = b;
            else if (value is bool?)
            {
                var tmp = (bool?)value;
                bValue = tmp.HasValue ? tmp.Value : false;
            }

            return (bValue ? Visibility.Collapsed : Visibility.Visible);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Visible maps back to false, Hidden or Collapsed to true.
            if (value is Visibility v)
                return v != Visibility.Visible;

            // Non-Visibility input is treated as hidden.
            return true;
        }
    }
}
