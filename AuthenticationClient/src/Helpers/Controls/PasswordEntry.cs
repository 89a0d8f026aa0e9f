using Common.Models;
using System.ComponentModel;
using Microsoft.Maui.Controls;

namespace AuthenticationClient.Helpers.Controls
{
    public partial class PasswordEntry : Entry
    {
        public static readonly BindableProperty SecurePasswordProperty =
            BindableProperty.Create(nameof(SecurePassword), typeof(SecureString), typeof(PasswordEntry));

        // Create a property through which data can be sent.
        public SecureString SecurePassword
        {
            get { return (SecureString)GetValue(SecurePasswordProperty); }
            set { SetValue(SecurePasswordProperty, value); }
        }

        public PasswordEntry()
        {
            // Both handlers read SecurePasswordProperty; SecurePassword must hold an object before
            // typing or IsPassword changes, or the cast result is null and the assignment throws.
            TextChanged += PasswordEntry_TextChanged;
            PropertyChanged += PasswordEntry_PropertyChanged;
        }

        // Two-Way binding for the IsPassword property.
        private void PasswordEntry_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any change of IsPassword marks the password as not visible, whichever way it was
            // toggled.
            if (e.PropertyName == IsPasswordProperty.PropertyName)
            {
                ((SecureString)GetValue(SecurePasswordProperty)).IsVisible = false;
            }
        }

        // Two-Way binding for the password text in this control to SecurePassword in LoginPinCodeEntry.
        private void PasswordEntry_TextChanged(object sender, TextChangedEventArgs eventArguments)
        {
            ((SecureString)GetValue(SecurePasswordProperty)).PasswordEntered = eventArguments.NewTextValue;
        }
    }
}
