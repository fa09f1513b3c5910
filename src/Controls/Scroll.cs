using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Threading;

namespace NationalInstruments.Skyline.ServerConfigurator.Controls
{
    // From: https://stackoverflow.com/a/13442365
    // Scroll.BringIntoViewProperty can be bound to either TextBoxBase.TextChanged or Selector.SelectedItemChanged,
    // which will cause the content to be scrolled into view. The elements in the scrolling region need NOT
    // be focusable.
    // Note: This assumes this element is registered as a loaded event, so it scrolls into view when it's already
    // registered with the scrollviewer that owns it.
    public static class Scroll
    {
        public static readonly DependencyProperty BringIntoViewProperty =
            DependencyProperty.RegisterAttached("BringIntoView", typeof(bool), typeof(Scroll), new PropertyMetadata(false, BringIntoViewChanged));

        [SuppressMessage("Naming", "CA1720:Identifier contains type name", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public static bool GetBringIntoView(DependencyObject obj)
        {
            return (bool)obj.GetValue(BringIntoViewProperty);
        }

        [SuppressMessage("Naming", "CA1720:Identifier contains type name", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public static void SetBringIntoView(DependencyObject obj, bool value)
        {
            obj.SetValue(BringIntoViewProperty, value);
        }

        private static void BringIntoViewChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                // Invisible elements are skipped, so a true set before the element shows will not
                // scroll later unless the value changes again.
                if (d is FrameworkElement element && element.IsVisible)
                {
                    // Queued at Input priority so layout finishes before the scroll runs.
                    _ = element.Dispatcher.BeginInvoke(new Action(element.BringIntoView), DispatcherPriority.Input);
                }
            }
        }
    }
}
