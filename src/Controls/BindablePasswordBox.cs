/*
 * Exposes a WPF PasswordBox's password through bindable attached properties. Setting Enabled to
 * true on a PasswordBox subscribes OnPasswordChanged to its PasswordChanged event. From then on,
 * each edit copies SecurePassword into the Password attached property, and copies the plain text
 * into InsecurePassword only while that property has a binding. Data moves one way, from the box
 * to the attached properties: nothing here pushes a value set on Password or InsecurePassword back
 * into the box. Validation is only stored and read back.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace NationalInstruments.Skyline.ServerConfigurator.Controls
{
    public static class BindablePasswordBox
    {
        /// <summary>
        /// Defaults to false. WPF calls OnEnabledChanged only when the value actually changes, so
        /// setting true twice subscribes the handler once.
        /// </summary>
        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(BindablePasswordBox), new PropertyMetadata(false, OnEnabledChanged));

        public static readonly DependencyProperty PasswordProperty =
            DependencyProperty.RegisterAttached("Password", typeof(SecureString), typeof(BindablePasswordBox));

        /// <summary>
        /// Defaults to an empty string, so a box whose InsecurePassword is unbound reads back ""
        /// rather than null.
        /// </summary>
        public static readonly DependencyProperty InsecurePasswordProperty =
            DependencyProperty.RegisterAttached("InsecurePassword", typeof(string), typeof(BindablePasswordBox), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty ValidationProperty =
            DependencyProperty.RegisterAttached("Validation", typeof(object), typeof(BindablePasswordBox));

        [SuppressMessage("Naming", "CA1720:Identifier contains type name", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public static bool GetEnabled(DependencyObject obj)
        {
            return (bool)obj.GetValue(EnabledProperty);
        }

        [SuppressMessage("Naming", "CA1720:Identifier contains type name", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public static void SetEnabled(DependencyObject obj, bool value)
        {
            obj.SetValue(EnabledProperty, value);
        }

        [SuppressMessage("Naming", "CA1720:Identifier contains type name", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public static SecureString GetPassword(DependencyObject obj)
        {
            return (SecureString)obj.GetValue(PasswordProperty);
        }

        [SuppressMessage("Naming", "CA1720:Identifier contains type name", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public static void SetPassword(DependencyObject obj, SecureString value)
        {
            obj.SetValue(PasswordProperty, value);
        }

        [SuppressMessage("Naming", "CA1720:Identifier contains type name", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public static string GetInsecurePassword(DependencyObject obj)
        {
            return (string)obj.GetValue(InsecurePasswordProperty);
        }

        [SuppressMessage("Naming", "CA1720:Identifier contains type name", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public static void SetInsecurePassword(DependencyObject obj, string value)
        {
            obj.SetValue(InsecurePasswordProperty, value);
        }

        [SuppressMessage("Naming", "CA1720:Identifier contains type name", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public static object GetValidation(DependencyObject obj)
        {
            return obj.GetValue(ValidationProperty);
        }

        [SuppressMessage("Naming", "CA1720:Identifier contains type name", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public static void SetValidation(DependencyObject obj, object value)
        {
            obj.SetValue(ValidationProperty, value);
        }

        private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The callback runs only on a real change, so setting Enabled to false on another
            // element type never reaches this check; setting it to true there throws.
            if (!(d is PasswordBox passwordBox))
            {
                throw new ArgumentException("BindablePasswordBox.Enabled can only be set on a PasswordBox", nameof(d));
            }

            // True subscribes and false unsubscribes. Because the callback fires only on changes,
            // the two branches alternate and the handler is never added twice.
            if ((bool)e.NewValue)
            {
                passwordBox.PasswordChanged += OnPasswordChanged;
            }
            else
            {
                passwordBox.PasswordChanged -= OnPasswordChanged;
            }
        }

        private static void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            // The cast assumes the routed event's source is the PasswordBox itself.
            PasswordBox passwordBox = (PasswordBox)e.Source;
            SetPassword(passwordBox, passwordBox.SecurePassword);

            // The plain-text copy is written only when a binding targets InsecurePassword, so
            // boxes bound just to Password never hold the text in a dependency property.
            if (BindingOperations.IsDataBound(passwordBox, InsecurePasswordProperty))
            {
                SetInsecurePassword(passwordBox, passwordBox.Password);
            }
        }
    }
}
