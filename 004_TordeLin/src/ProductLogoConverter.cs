/*
 * Maps a product name to an application resource named name plus "Logo", e.g. "ProGet" to
 * "ProGetLogo". Null yields no image, any other type throws, and FindResource throws when the key
 * is missing.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace TordeLin
{
    public sealed class ProductLogoConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is string s)
                return Application.Current.FindResource(s + "Logo");
            else if (value == null)
                return null;

            throw new NotSupportedException();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
