/*
 * A templated content control with a Caption, a GroupName and a two-way IsChecked property, plus a
 * bubbling Checked routed event. A change callback on IsChecked raises Checked each time the value
 * becomes true; turning it false raises nothing. The static constructor registers all of these and
 * redirects the default style key to this type, so WPF takes its template from a theme style keyed
 * by ExpandingRadioButton.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace NationalInstruments.Skyline.ServerConfigurator.Controls
{
    public class ExpandingRadioButton : ContentControl
    {
        public static readonly DependencyProperty CaptionProperty;

        public static readonly DependencyProperty GroupNameProperty;

        public static readonly DependencyProperty IsCheckedProperty;

        public static readonly RoutedEvent CheckedEvent;

        [SuppressMessage("Microsoft.Performance", "CA1810:InitializeReferenceTypeStaticFieldsInline", Justification = "Required")]
        static ExpandingRadioButton()
        {
            CaptionProperty = DependencyProperty.Register("Caption", typeof(object), typeof(ExpandingRadioButton), new PropertyMetadata(null));
            GroupNameProperty = DependencyProperty.Register("GroupName", typeof(string), typeof(ExpandingRadioButton), new PropertyMetadata(null));
            // BindsTwoWayByDefault makes a plain binding on IsChecked write back to its source
            // without Mode=TwoWay.
            IsCheckedProperty = DependencyProperty.Register(
                "IsChecked",
                typeof(bool),
                typeof(ExpandingRadioButton),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnCheckedChanged));
            CheckedEvent = EventManager.RegisterRoutedEvent("Checked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ExpandingRadioButton));
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ExpandingRadioButton), new FrameworkPropertyMetadata(typeof(ExpandingRadioButton)));
        }

        public object Caption
        {
            get { return GetValue(CaptionProperty); }
            set { SetValue(CaptionProperty, value); }
        }

        public string GroupName
        {
            get { return (string)GetValue(GroupNameProperty); }
            set { SetValue(GroupNameProperty, value); }
        }

        public bool IsChecked
        {
            get { return (bool)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        public event RoutedEventHandler Checked
        {
            add
            {
                AddHandler(CheckedEvent, value);
            }

            remove
            {
                RemoveHandler(CheckedEvent, value);
            }
        }

        private static void OnCheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Setting IsChecked to true when it is already true is not a change, so Checked fires
            // once per transition from false to true.
            if (e.NewValue is bool && (bool)e.NewValue == true)
            {
                ((ExpandingRadioButton)d).RaiseEvent(new RoutedEventArgs(CheckedEvent));
            }
        }
    }
}
