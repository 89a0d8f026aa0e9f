/*
 * A PIN input view that wraps an inner Entry named passwordEntry and adds a bindable heading,
 * digit limit, text, error state, two commands and a SecureString holder. Each keystroke copies
 * the entry's new text into SecurePassword.PasswordEntered and then runs PinCodeTextChangedCommand
 * with the same text. On completion, the text stored in the SecureString, not the entry's own
 * text, is passed to PinCodeCompletedCommand if it is not blank. IsPassword changes on the inner
 * entry set SecureString.IsVisible to the opposite value.
 */
using CommunityToolkit.Mvvm.Input;
using Common.Models;
using System.ComponentModel;
using AuthenticationClient.Resources.Styles;
using AuthenticationClient.Helpers.Behaviours;
using AuthenticationClient.Resources.Strings;

namespace AuthenticationClient.Helpers.Controls;

public partial class PinCodeEntryView : ContentView
{
    /// <summary>
    /// The string properties default to an empty string rather than null, so bound labels show
    /// nothing until a value arrives.
    /// </summary>
    public static readonly BindableProperty PinHeadingLabelProperty =
        BindableProperty.Create(nameof(PinHeadingLabel), typeof(string), typeof(PinCodeEntryView), string.Empty, propertyChanged: PinHeadingLabelChanged);
    // Unbound, the entry accepts any length, as a plain Entry does.
    public static readonly BindableProperty PinCodeMaxDigitsProperty =
        BindableProperty.Create(nameof(PinCodeMaxDigits), typeof(int), typeof(PinCodeEntryView), int.MaxValue, propertyChanged: PinCodeMaxDigitsChanged);
    public static readonly BindableProperty PinCodeTextProperty =
        BindableProperty.Create(nameof(PinCodeText), typeof(string), typeof(PinCodeEntryView), string.Empty, propertyChanged: PinCodeTextChanged);
    public static readonly BindableProperty PinErrorTextProperty =
        BindableProperty.Create(nameof(PinErrorText), typeof(string), typeof(PinCodeEntryView), string.Empty, propertyChanged: PinErrorTextChanged);
    public static readonly BindableProperty PinHasErrorsProperty =
        BindableProperty.Create(nameof(PinHasErrors), typeof(bool), typeof(PinCodeEntryView), false, propertyChanged: PinHasErrorsChanged);
    /// <summary>
    /// This has no default, so it is null until bound; the text-changed handler uses a
    /// null-conditional call and skips it in that case.
    /// </summary>
    public static readonly BindableProperty PinCodeTextChangedCommandProperty =
        BindableProperty.Create(nameof(PinCodeTextChangedCommand), typeof(IRelayCommand), typeof(PinCodeEntryView));
    /// <summary>
    /// Receives the PIN text from the completed handler, but only when that text is not null, empty
    /// or whitespace.
    /// </summary>
    public static readonly BindableProperty PinCodeCompletedCommandProperty =
        BindableProperty.Create(nameof(PinCodeCompletedCommand), typeof(IRelayCommand), typeof(PinCodeEntryView));
    // Each view creates its own SecureString, so two entries on one page never share a PIN.
    public static readonly BindableProperty SecurePasswordProperty =
        BindableProperty.Create(nameof(SecurePassword), typeof(SecureString), typeof(PinCodeEntryView), defaultValueCreator: bindable => new SecureString());

    public string PinHeadingLabel
    {
        get { return (string)GetValue(PinHeadingLabelProperty); }
        set { SetValue(PinHeadingLabelProperty, value); }
    }

    public int PinCodeMaxDigits
    {
        get { return (int)GetValue(PinCodeMaxDigitsProperty); }
        set { SetValue(PinCodeMaxDigitsProperty, value); }
    }

    public string PinCodeText
    {
        get { return (string)GetValue(PinCodeTextProperty); }
        set { SetValue(PinCodeTextProperty, value); }
    }

    public string PinErrorText
    {
        get { return (string)GetValue(PinErrorTextProperty); }
        set { SetValue(PinErrorTextProperty, value); }
    }

    public bool PinHasErrors
    {
        get { return (bool)GetValue(PinHasErrorsProperty); }
        set { SetValue(PinHasErrorsProperty, value); }
    }

    public IRelayCommand PinCodeTextChangedCommand
    {
        get { return (IRelayCommand)GetValue(PinCodeTextChangedCommandProperty); }
        set { SetValue(PinCodeTextChangedCommandProperty, value); }
    }

    public IRelayCommand PinCodeCompletedCommand
    {
        get { return (IRelayCommand)GetValue(PinCodeCompletedCommandProperty); }
        set { SetValue(PinCodeCompletedCommandProperty, value); }
    }

    /// <summary>
    /// The handlers fetch the object from the property on every event, so after a new SecureString
    /// is assigned, later keystrokes land in the new object rather than the default one.
    /// </summary>
    public SecureString SecurePassword
    {
        get { return (SecureString)GetValue(SecurePasswordProperty); }
        set { SetValue(SecurePasswordProperty, value); }
    }

    static PinCodeEntryView()
    {
    }

    /// <summary>
    /// Listens to the view's own property changes; the inner entry's events go to the Password
    /// handlers instead.
    /// </summary>
    public PinCodeEntryView()
    {
        InitializeComponent();
        PropertyChanged += PinCodeEntryViewPropertyChanged;
    }

    /// <summary>
    /// Lets a page move focus to the inner entry, because the ContentView itself holds no input.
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
        // The view is not an Entry, so this check compares by property name: any change raised on
        // the view with Entry.IsPassword's name sets IsVisible to true.
        if (e.PropertyName == Entry.IsPasswordProperty.PropertyName)
        {
            ((SecureString)GetValue(SecurePasswordProperty)).IsVisible = true;
        }
    }

    /// <summary>
    /// IsVisible tracks the inverse of the entry's mask: IsPassword true gives IsVisible false, and
    /// turning masking off gives true.
    /// </summary>
    private void PasswordEntryPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == Entry.IsPasswordProperty.PropertyName)
        {
            ((SecureString)GetValue(SecurePasswordProperty)).IsVisible = !passwordEntry.IsPassword;
        }
    }

    // Two-Way binding for the password text in this control to SecurePassword in LoginPinCodeEntry.
    private void PasswordEntryTextChanged(object sender, TextChangedEventArgs eventArguments)
    {
        ((SecureString)GetValue(SecurePasswordProperty)).PasswordEntered = eventArguments.NewTextValue;
        ((IRelayCommand)GetValue(PinCodeTextChangedCommandProperty))?.Execute(eventArguments.NewTextValue);
    }

    /// <summary>
    /// Relies on PasswordEntryTextChanged having stored the text already; for example "1234" is
    /// sent, while "" or "   " sends nothing.
    /// </summary>
    private void PasswordEntryCompleted(object sender, EventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(((SecureString)GetValue(SecurePasswordProperty)).PasswordEntered))
        {
            ((IRelayCommand)GetValue(PinCodeCompletedCommandProperty)).Execute(((SecureString)GetValue(SecurePasswordProperty)).PasswordEntered);
        }
    }
}
