/*
 * Turns a bool, a string or any other object into a Visibility. True, non-empty strings and
 * non-null objects count as shown.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace NationalInstruments.Skyline.ServerConfigurator.Converters
{
    public class VisibilityConverter : IValueConverter
    {
        public bool Hide { get; set; }

        public bool Invert { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool show = false;
            if (value is bool)
            {
                show = (bool)value;
            }
            else if (value is string)
            {
                show = !string.IsNullOrEmpty((string)value);
            }
            else
            {
                // Default to visible if the value is not null
                show = value != null;
            }

            // Either the Invert property or a case-insensitive "Invert" parameter flips the
            // result. Both together still flip it only once, so with either one an empty string
            // becomes Visible.
            if (Invert || string.Equals(parameter as string, "Invert", StringComparison.OrdinalIgnoreCase))
            {
                show = !show;
            }

            // Hide chooses Hidden, which keeps the element's layout space, instead of Collapsed
            // for the not-shown case.
            return show ? System.Windows.Visibility.Visible
                : Hide ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
