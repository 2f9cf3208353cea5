/*
 * Lets a PasswordBox's Password be bound. Setting BindPassword to true hooks the box's
 * PasswordChanged event, typed text is copied into the attached BoundPassword, and a BoundPassword
 * change coming from a binding is written back into the box. The private UpdatingPassword flag is
 * set while the box pushes its own text out, so that change is not written back into the box.
 * During an outside write the handler is detached, so setting Password does not echo back.
 */
using System.Windows;
using System.Windows.Controls;

namespace garmeVex.View.Jam
{
    // PasswordBox con Binding para Password
    public static class PasswordBoxAssistant
    {
        public static readonly DependencyProperty BoundPassword = DependencyProperty.RegisterAttached("BoundPassword", typeof(string), typeof(PasswordBoxAssistant), new PropertyMetadata(string.Empty, OnBoundPasswordChanged));
        /// <summary>
        /// BoundPassword has no effect on a box until BindPassword is true; it defaults to false.
        /// </summary>
        public static readonly DependencyProperty BindPassword = DependencyProperty.RegisterAttached("BindPassword", typeof(bool), typeof(PasswordBoxAssistant), new PropertyMetadata(false, OnBindPasswordChanged));
        private static readonly DependencyProperty UpdatingPassword = DependencyProperty.RegisterAttached("UpdatingPassword", typeof(bool), typeof(PasswordBoxAssistant), new PropertyMetadata(false));

        private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = d as PasswordBox;

            // only handle this event when the property is attached to a PasswordBox
            // and when the BindPassword attached property has been set to true
            if (d == null || !GetBindPassword(d))
            {
                return;
            }

            if (box != null)
            {
                // avoid recursive updating by ignoring the box's changed event
                box.PasswordChanged -= HandlePasswordChanged;
            }
            var newPassword = e.NewValue as string;

            // Writes only when the change came from outside. During HandlePasswordChanged the flag
            // is true, so the box's own text is not set back into it.
            if (!GetUpdatingPassword(box) && box != null)
            {
                box.Password = newPassword;
            }
            if (box != null)
            {
                box.PasswordChanged += HandlePasswordChanged;
            }
        }

        private static void OnBindPasswordChanged(DependencyObject dp, DependencyPropertyChangedEventArgs e)
        {
            // when the BindPassword attached property is set on a PasswordBox,
            // start listening to its PasswordChanged event

            var box = dp as PasswordBox;

            if (box == null)
            {
                return;
            }

            // The callback runs only when the value actually changes. Going from true to false
            // unhooks the handler, and going from false to true hooks it.
            var wasBound = (bool)(e.OldValue);
            var needToBind = (bool)(e.NewValue);

            if (wasBound)
            {
                box.PasswordChanged -= HandlePasswordChanged;
            }

            if (needToBind)
            {
                box.PasswordChanged += HandlePasswordChanged;
            }
        }

        private static void HandlePasswordChanged(object sender, RoutedEventArgs e)
        {
            var box = sender as PasswordBox;

            // set a flag to indicate that we're updating the password
            SetUpdatingPassword(box, true);
            // push the new password into the BoundPassword property

            if (box != null)
            {
                // SetBoundPassword runs OnBoundPasswordChanged synchronously, which sees the flag
                // and skips writing. The flag is cleared only after that.
                SetBoundPassword(box, box.Password);
                SetUpdatingPassword(box, false);
            }
        }

        public static void SetBindPassword(DependencyObject dp, bool value)
        {
            dp.SetValue(BindPassword, value);
        }
        public static bool GetBindPassword(DependencyObject dp)
        {
            return (bool)dp.GetValue(BindPassword);
        }

        public static string GetBoundPassword(DependencyObject dp)
        {
            return (string)dp.GetValue(BoundPassword);
        }

        public static void SetBoundPassword(DependencyObject dp, string value)
        {
            dp.SetValue(BoundPassword, value);
        }

        private static bool GetUpdatingPassword(DependencyObject dp)
        {
            return (bool)dp.GetValue(UpdatingPassword);
        }

        private static void SetUpdatingPassword(DependencyObject dp, bool value)
        {
            dp.SetValue(UpdatingPassword, value);
        }
    }
}
