/*
 * Popover panel with title, body and link text plus close and link commands, each exposed as a
 * bindable property. The change callbacks only cast the bindable to PopoverView and use nothing,
 * so setting a property just stores the value for bindings to read. The constructor writes the
 * close button's label once from CloseTextResources, after InitializeComponent has created
 * popoverCloseButton.
 */
using CommunityToolkit.Mvvm.Input;
using AuthenticationClient.Resources.Strings;

namespace AuthenticationClient.Helpers.Controls;

public partial class PopoverView : ContentView
{
    public static readonly BindableProperty TitleTextProperty =
        BindableProperty.Create(nameof(TitleText), typeof(string), typeof(PopoverView), string.Empty, propertyChanged: TitleTextChanged);
    public static readonly BindableProperty BodyTextProperty =
        BindableProperty.Create(nameof(BodyText), typeof(string), typeof(PopoverView), string.Empty, propertyChanged: BodyTextChanged);
    public static readonly BindableProperty LinkTextProperty =
        BindableProperty.Create(nameof(LinkText), typeof(string), typeof(PopoverView), string.Empty, propertyChanged: LinkTextChanged);
    /// <summary>
    /// No default value, so CloseButtonTapCommand and LinkTapCommand are null until the page
    /// assigns them.
    /// </summary>
    public static readonly BindableProperty CloseButtonTapCommandProperty =
        BindableProperty.Create(nameof(CloseButtonTapCommand), typeof(IRelayCommand), typeof(PopoverView), propertyChanged: CloseButtonCommandChanged);
    public static readonly BindableProperty LinkTapCommandProperty =
        BindableProperty.Create(nameof(LinkTapCommand), typeof(IRelayCommand), typeof(PopoverView), propertyChanged: LinkTapCommandChanged);

    /// <summary>
    /// Text properties are set by the page; the callbacks below do nothing, so display depends on
    /// bindings in the markup.
    /// </summary>
    public string TitleText
    {
        get { return (string)GetValue(TitleTextProperty); }
        set { SetValue(TitleTextProperty, value); }
    }

    public string BodyText
    {
        get { return (string)GetValue(BodyTextProperty); }
        set { SetValue(BodyTextProperty, value); }
    }

    public string LinkText
    {
        get { return (string)GetValue(LinkTextProperty); }
        set { SetValue(LinkTextProperty, value); }
    }

    public IRelayCommand CloseButtonTapCommand
    {
        get { return (IRelayCommand)GetValue(CloseButtonTapCommandProperty); }
        set { SetValue(CloseButtonTapCommandProperty, value); }
    }

    public IRelayCommand LinkTapCommand
    {
        get { return (IRelayCommand)GetValue(LinkTapCommandProperty); }
        set { SetValue(LinkTapCommandProperty, value); }
    }

    public PopoverView()
    {
        // Must come before the next statement, because popoverCloseButton exists only after the
        // markup has been loaded.
        InitializeComponent();

        // The close label comes from the string resources rather than a bindable property, so it
        // is fixed at construction.
        popoverCloseButton.Text = CloseTextResources.Close;
    }

    // The Property-changed Callback Methods
    // A Page subclass does not need this because it has OnPropertyChanged
    private static void TitleTextChanged(BindableObject bindable, object oldValue, object newValue)
    {

        // The local is never used, so this callback leaves every inner element untouched; a title
        // change shows only where something binds to TitleText.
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
    /// <summary>
    /// The new command is not copied onto popoverCloseButton; it stays only in
    /// CloseButtonTapCommand, where bindings can read it.
    /// </summary>
    private static void CloseButtonCommandChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var control = (PopoverView)bindable;
    }
    private static void LinkTapCommandChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var control = (PopoverView)bindable;
    }
}
