/*
 * Turns a solid brush into a vertical gradient for button backgrounds, with a lighter top fading
 * to the original color.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace TordeLin
{
    public sealed class ButtonBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Color.Multiply scales every channel, alpha included, by 1.25 for the top color. The
            // gradient runs from (0,0) to 90% of the height. Targets that cannot take a
            // LinearGradientBrush, and non-solid input, get UnsetValue.
            if (targetType.IsAssignableFrom(typeof(LinearGradientBrush)) && value is SolidColorBrush brush)
                return new LinearGradientBrush(Color.Multiply(brush.Color, 1.25f), brush.Color, new Point(0, 0), new Point(0, 0.9));
            else
                return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
    }
}
