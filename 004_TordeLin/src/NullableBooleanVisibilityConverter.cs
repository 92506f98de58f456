using System;
using System.Windows;
using System.Windows.Data;

namespace TordeLin
{
    public sealed class NullableBooleanVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only a boxed true shows the element; false, null and other types collapse it. Null
            // behaves the opposite way in the inverted converter.
            if (value is bool b)
                return b ? Visibility.Visible : Visibility.Collapsed;
            else
                return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
