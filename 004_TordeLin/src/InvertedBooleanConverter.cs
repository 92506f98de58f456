/*
 * Negates a bool in both directions, so it suits two-way bindings. A null value fails the unboxing
 * cast, and so does any non-bool value.
 */
using System;
using System.Windows.Data;

namespace TordeLin
{
    public sealed class InvertedBooleanConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return !(bool)value;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return !(bool)value;
        }

        #endregion
    }
}
