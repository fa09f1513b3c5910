/*
 * Negates a boolean in both directions. A non-bool value counts as true when it is non-null, so
 * null gives true and any object, such as a string, gives false.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace NationalInstruments.Skyline.ServerConfigurator.Converters
{
    public class InvertedBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Invert(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Invert(value);
        }

        /// <summary>
        /// ConvertBack applies the same rule, so two passes on a bool return the original value.
        /// </summary>
        private bool Invert(object value)
        {
            bool show = false;
            if (value is bool)
            {
                show = (bool)value;
            }
            else
            {
                // Treat a non-null value as true
                show = value != null;
            }
            return !show;
        }
    }
}
