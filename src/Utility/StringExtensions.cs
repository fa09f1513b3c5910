/*
 * String helpers that parse without throwing and return a fallback value when the text cannot be
 * read.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
    internal static class StringExtensions
    {
        [SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId="System.Boolean.TryParse(System.String,System.Boolean@)", Justification="Expecting false on parse failure")]
        public static bool ParseBoolOrDefault(this string value)
        {
            // On failure TryParse leaves result false, so null, empty or "yes" all return false.
            Boolean.TryParse(value, out var result);
            return result;
        }

        public static bool GenericTryParse<T>(this string input, out T value)
        {
            var converter = System.ComponentModel.TypeDescriptor.GetConverter(typeof(T));

            // IsValid screens the input first, so for int the input "12x" returns false with value
            // 0 instead of throwing.
            if (converter != null && converter.IsValid(input))
            {
                value = (T)converter.ConvertFromString(input);
                return true;
            }

            value = default(T);
            return false;
        }
    }
}
