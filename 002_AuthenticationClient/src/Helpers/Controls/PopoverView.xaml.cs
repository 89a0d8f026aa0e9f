using CommunityToolkit.Mvvm.Input;
using AuthenticationClient.Resources.Strings;

namespace AuthenticationClient.Helpers.Controls;

public partial class PopoverView : ContentView
{
    /// <summary>
    /// Text properties are write-only from code; the callbacks below do nothing, so display depends
    /// on bindings in the markup.
    /// </summary>
    public string TitleText
    {
        set { SetValue(titleTextProperty, value); }
    }

    public string BodyText
    {
        set { SetValue(bodyTextProperty, value); }
    }

    public string LinkText
    {
        set { SetValue(linkTextProperty, value); }
    }

    public IRelayCommand CloseButtonTapCommand
    {
        set { SetValue(closeButtonCommandProperty, value); }
    }

    public IRelayCommand LinkTapCommand
    {
        set { SetValue(linkTapCommandProperty, value); }
    }

    public PopoverView()
    {
        InitializeComponent();

        // The close label comes from the string resources rather than a bindable property, so it
        // is fixed at construction.
        popoverCloseButton.Text = CloseTextResources.Close;
    }

    // The Property-changed Callback Methods
    // A Page subclass does not need this because it has OnPropertyChanged
    private static void TitleTextChanged(BindableObject bindable, object oldValue, object newValue)
    {

        var control = (PopoverView)bindable;
    }
    private static void BodyTextChanged(BindableObject bindable, object oldValue, object newValue)
    {

        var control = (PopoverView)bindable;
    }
    private static void LinkTextChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var control = (PopoverView)bindable;
    }
    private static void CloseButtonCommandChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var control = (PopoverView)bindable;
    }
    private static void LinkTapCommandChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var control = (PopoverView)bindable;
    }
}
