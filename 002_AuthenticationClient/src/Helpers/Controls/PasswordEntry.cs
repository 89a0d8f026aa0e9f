using Common.Models;
using System.ComponentModel;
using Microsoft.Maui.Controls;

namespace AuthenticationClient.Helpers.Controls
{
    public partial class PasswordEntry : Entry
    {
        // Create a property through which data can be sent.
        public SecureString SecurePassword
        {
            set { SetValue(securePasswordProperty, value); }
        }

        public PasswordEntry()
        {
            // Both handlers read securePasswordProperty; SecurePassword must hold an object before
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
                ((SecureString)GetValue(securePasswordProperty)).IsVisible = false;
            }
        }

        // Two-Way binding for the password text in this control to SecurePassword in LoginPinCodeEntry.
        private void PasswordEntry_TextChanged(object sender, TextChangedEventArgs eventArguments)
        {
            ((SecureString)GetValue(securePasswordProperty)).PasswordEntered = eventArguments.NewTextValue;
        }
    }
}
