using CommunityToolkit.Mvvm.Input;
using AuthenticationClient.Resources.Styles;

namespace AuthenticationClient.Helpers.Controls;

public partial class PageHeaderView : ContentView
{
    public bool IsBackButtonVisible
    {
        set { SetValue(isBackButtonVisibleProperty, value); }
    }

    public bool IsSettingsButtonVisible
    {
        set { SetValue(isSettingsButtonVisibleProperty, value); }
    }

    public string HeaderText
    {
        set { SetValue(headerTextProperty, value); }
    }

    public IRelayCommand BackButtonTapCommand
    {
        set { SetValue(backButtonCommandProperty, value); }
    }

    public IRelayCommand SettingsButtonTapCommand
    {
        set { SetValue(settingsButtonCommandProperty, value); }
    }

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
    }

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
