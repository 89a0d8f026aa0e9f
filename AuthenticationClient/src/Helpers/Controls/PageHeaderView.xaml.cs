/*
 * Page header with a title label and optional back and settings image buttons, driven entirely
 * through five bindable properties. Each property's change callback copies the new value straight
 * onto a named inner element, and nothing reads those elements back into the properties. Change
 * callbacks run only when a value actually differs, so until a property first changes, the inner
 * elements keep whatever the markup gives them.
 */
using CommunityToolkit.Mvvm.Input;
using AuthenticationClient.Resources.Styles;

namespace AuthenticationClient.Helpers.Controls;

public partial class PageHeaderView : ContentView
{
    /// <summary>
    /// Default false; assigning false before any true raises no callback, so backImageButton keeps
    /// the visibility declared in the markup.
    /// </summary>
    public static readonly BindableProperty IsBackButtonVisibleProperty =
        BindableProperty.Create(nameof(IsBackButtonVisible), typeof(bool), typeof(PageHeaderView), false, propertyChanged: backButtonVisibilityChanged);
    public static readonly BindableProperty IsSettingsButtonVisibleProperty =
        BindableProperty.Create(nameof(IsSettingsButtonVisible), typeof(bool), typeof(PageHeaderView), false, propertyChanged: settingsButtonVisibilityChanged);
    /// <summary>
    /// Default is an empty string, so the label keeps its markup text until the page sets a header
    /// that differs from it.
    /// </summary>
    public static readonly BindableProperty HeaderTextProperty =
        BindableProperty.Create(nameof(HeaderText), typeof(string), typeof(PageHeaderView), string.Empty, propertyChanged: headerTextChanged);
    /// <summary>
    /// No default value, so the command is null and the back button has none until a page binds
    /// one.
    /// </summary>
    public static readonly BindableProperty BackButtonTapCommandProperty =
        BindableProperty.Create(nameof(BackButtonTapCommand), typeof(IRelayCommand), typeof(PageHeaderView), propertyChanged: backButtonCommandChanged);
    public static readonly BindableProperty SettingsButtonTapCommandProperty =
        BindableProperty.Create(nameof(SettingsButtonTapCommand), typeof(IRelayCommand), typeof(PageHeaderView), propertyChanged: settingsButtonCommandChanged);

    public bool IsBackButtonVisible
    {
        get { return (bool)GetValue(IsBackButtonVisibleProperty); }
        set { SetValue(IsBackButtonVisibleProperty, value); }
    }

    public bool IsSettingsButtonVisible
    {
        get { return (bool)GetValue(IsSettingsButtonVisibleProperty); }
        set { SetValue(IsSettingsButtonVisibleProperty, value); }
    }

    public string HeaderText
    {
        get { return (string)GetValue(HeaderTextProperty); }
        set { SetValue(HeaderTextProperty, value); }
    }

    public IRelayCommand BackButtonTapCommand
    {
        get { return (IRelayCommand)GetValue(BackButtonTapCommandProperty); }
        set { SetValue(BackButtonTapCommandProperty, value); }
    }

    public IRelayCommand SettingsButtonTapCommand
    {
        get { return (IRelayCommand)GetValue(SettingsButtonTapCommandProperty); }
        set { SetValue(SettingsButtonTapCommandProperty, value); }
    }

    /// <summary>
    /// Creates the backImageButton, settingsImageButton and headerText elements that every callback
    /// below writes to; properties the page sets arrive after construction, so those references are
    /// already in place.
    /// </summary>
    public PageHeaderView()
	{
        InitializeComponent();
    }

    private static void backButtonVisibilityChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var control = ((PageHeaderView)bindable);
        // Writing the same value back through SetValue does not raise this callback again, because
        // the bindable property only notifies on an actual change.
        control.IsBackButtonVisible = (bool)newValue;
        // Example: a page binding IsBackButtonVisible to true shows the back button, and switching
        // it back to false hides it again.
        control.backImageButton.IsVisible = (bool)newValue;
    }

    private static void backButtonCommandChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var control = ((PageHeaderView)bindable);
        // Commands are passed straight to the inner image buttons; a null value leaves the button
        // with no command.
        control.backImageButton.Command = (IRelayCommand)newValue;
    }

    private static void settingsButtonVisibilityChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var control = ((PageHeaderView)bindable);
        // Same pattern as the back button: reassigning the new value is a no-op for change
        // notification.
        control.IsSettingsButtonVisible = (bool)newValue;
        control.settingsImageButton.IsVisible = (bool)newValue;
    }

    /// <summary>
    /// Same pass-through as the back button: the latest command replaces the previous one, and null
    /// clears it.
    /// </summary>
    private static void settingsButtonCommandChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var control = ((PageHeaderView)bindable);
        control.settingsImageButton.Command = (IRelayCommand)newValue;
    }

    private static void headerTextChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var control = ((PageHeaderView)bindable);
        // Copies the header text into the label on every change, including null.
        control.headerText.Text = (string)newValue;
    }
}
