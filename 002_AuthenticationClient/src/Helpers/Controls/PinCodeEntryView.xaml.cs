using CommunityToolkit.Mvvm.Input;
using Common.Models;
using System.ComponentModel;
using AuthenticationClient.Resources.Styles;
using AuthenticationClient.Helpers.Behaviours;
using AuthenticationClient.Resources.Strings;

namespace AuthenticationClient.Helpers.Controls;

public partial class PinCodeEntryView : ContentView
{
    public string PinHeadingLabel
    {
        set { SetValue(pinHeadingLabelProperty, value); }
    }

    public int PinCodeMaxDigits
    {
        set { SetValue(pinMaxDigitsProperty, value); }
    }

    public string PinCodeText
    {
        set { SetValue(pinCodeTextProperty, value); }
    }

    public string PinErrorText
    {
        set { SetValue(pinErrorTextProperty, value); }
    }

    public bool PinHasErrors
    {
        set { SetValue(pinHasErrorsProperty, value); }
    }

    public IRelayCommand PinCodeTextChangedCommand
    {
        set { SetValue(pinCodeTextChangedCommandProperty, value); }
    }

    public IRelayCommand PinCodeCompletedCommand
    {
        set { SetValue(pinCodeCompletedCommandProperty, value); }
    }

    public SecureString SecurePassword
    {
        set { SetValue(securePasswordProperty, value); }
    }

    /// <summary>
    /// Empty static constructor; it has no effect on initialisation order here.
    /// </summary>
    static PinCodeEntryView()
    {
    }

    public PinCodeEntryView()
    {
        InitializeComponent();
        PropertyChanged += PinCodeEntryViewPropertyChanged;
    }

    /// <summary>
    /// Lets the page put the keyboard on the PIN field, for example after an error or on appearing.
    /// </summary>
    public void SetFocus()
    {
        passwordEntry.Focus();
    }

    // The Property-changed Callback Methods
    // A Page subclass does not need this because it has OnPropertyChanged
    private static void PinHeadingLabelChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var control = (PinCodeEntryView)bindable;
    }

    private static void PinCodeMaxDigitsChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var control = (PinCodeEntryView)bindable;
    }

    private static void PinCodeTextChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var control = (PinCodeEntryView)bindable;
    }

    private static void PinErrorTextChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var control = (PinCodeEntryView)bindable;
    }

    private static void PinHasErrorsChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var control = (PinCodeEntryView)bindable;
    }

    // Two-Way binding for the IsPassword property.
    private void PinCodeEntryViewPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // This handler watches the view itself, not the inner entry, so it only fires if
        // IsPassword is raised on the view.
        if (e.PropertyName == Entry.IsPasswordProperty.PropertyName)
        {
            ((SecureString)GetValue(securePasswordProperty)).IsVisible = true;
        }
    }

    /// <summary>
    /// Mirrors the inner entry's masking state into SecurePassword, so visible is true exactly when
    /// IsPassword is false.
    /// </summary>
    private void PasswordEntryPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == Entry.IsPasswordProperty.PropertyName)
        {
            ((SecureString)GetValue(securePasswordProperty)).IsVisible = passwordEntry.IsPassword;
        }
    }

    // Two-Way binding for the password text in this control to SecurePassword in LoginPinCodeEntry.
    private void PasswordEntryTextChanged(object sender, TextChangedEventArgs eventArguments)
    {
        ((SecureString)GetValue(securePasswordProperty)).PasswordEntered = eventArguments.NewTextValue;
        ((IRelayCommand)GetValue(pinCodeTextChangedCommandProperty)).Execute(eventArguments.NewTextValue);
    }

    private void PasswordEntryCompleted(object sender, EventArgs e)
    {
        // Completing with an empty or whitespace PIN raises no command; the text changed command
        // has already run for every keystroke.
        if (!string.IsNullOrWhiteSpace(((SecureString)GetValue(securePasswordProperty)).PasswordEntered))
        {
            ((IRelayCommand)GetValue(pinCodeCompletedCommandProperty)).Execute(((SecureString)GetValue(securePasswordProperty)).PasswordEntered);
        }
    }
}
