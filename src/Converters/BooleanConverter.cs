/*
 * Maps a value's truth to the configurable TrueValue or FalseValue, and in reverse maps those two
 * objects back to true or false.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace NationalInstruments.Skyline.ServerConfigurator.Converters
{
    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Used by XAML")]
    internal class BooleanConverter : IValueConverter
    {
        public object TrueValue { get; set; }

        public object FalseValue { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool? nullableBool = value as bool?;

            if (nullableBool != null)
            {
                return nullableBool.Value ? TrueValue : FalseValue;
            }

            IConvertible convertible = value as IConvertible;

            if (convertible != null)
            {
                // Non-bool values go through IConvertible.ToBoolean with the binding culture; for
                // example, int 0 gives FalseValue and 5 gives TrueValue.
                return convertible.ToBoolean(culture) ? TrueValue : FalseValue;
            }

            // Null and non-convertible objects yield UnsetValue, so the binding uses its fallback
            // or the property default.
            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // TrueValue is checked first, so if both properties hold equal objects, converting
            // back yields true.
            if (Equals(TrueValue, value))
            {
                return true;
            }

            if (Equals(FalseValue, value))
            {
                return false;
            }

            return DependencyProperty.UnsetValue;
        }
    }
}
