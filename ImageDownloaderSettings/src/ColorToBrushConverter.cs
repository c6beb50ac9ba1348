/*
 * Binding converter that wraps a Color in a SolidColorBrush for one-way bindings; null stays null,
 * and converting back throws NotSupportedException.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace ImageDownloaderSettings
{
    public class ColorToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A non-null value must be a boxed Color for the cast to succeed.
            if (value != null)
                return new SolidColorBrush((Color)value);
            else
                return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
