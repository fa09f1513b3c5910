/*
 * A content control that adds an Icon property of any type alongside its content. The static
 * constructor registers Icon with a null default and redirects the default style key, so a theme
 * style keyed by IconLabel supplies the template.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace NationalInstruments.Skyline.ServerConfigurator.Controls
{
    public class IconLabel : ContentControl
    {
        public static readonly DependencyProperty IconProperty;

        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline", Justification = "Required")]
        static IconLabel()
        {
            IconProperty = DependencyProperty.Register(nameof(Icon), typeof(object), typeof(IconLabel), new PropertyMetadata(null));
            DefaultStyleKeyProperty.OverrideMetadata(typeof(IconLabel), new FrameworkPropertyMetadata(typeof(IconLabel)));
        }

        public object Icon
        {
            get { return GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }
    }
}
