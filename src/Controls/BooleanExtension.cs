using System;
using System.Windows.Markup;

namespace NationalInstruments.Skyline.ServerConfigurator.Controls
{
    /// <summary>
    /// Pass true or false to supply to a XAML binding.
    /// </summary>
    public sealed class BooleanExtension : MarkupExtension
    {
        private readonly object _value;

        public BooleanExtension(bool value)
        {
            _value = value;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _value;
        }
    }
}
