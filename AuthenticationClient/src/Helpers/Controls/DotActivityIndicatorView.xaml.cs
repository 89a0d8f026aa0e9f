/*
 * Draws a row of three round dots whose colour, spacing and visibility follow bindable properties.
 * The constructor builds the row once and then listens to the view's own PropertyChanged event.
 * The handler reads each changed property back and pushes it onto the row or onto every dot, so
 * layout updates happen only after a value changes.
 */
using System.ComponentModel;
using CommunityToolkit.Maui.Animations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AuthenticationClient.Helpers.Controls;

public class DotActivityIndicatorView : ContentView
{
    /// <summary>
    /// Duration and Rate are stored as unsigned values that default to 0. Their wrappers are
    /// set-only, so code must read them with GetValue.
    /// </summary>
    public static readonly BindableProperty DurationProperty =
        BindableProperty.Create(
            propertyName: nameof(Duration),
            returnType: typeof(uint),
            declaringType: typeof(DotActivityIndicatorView),
            defaultValue: default(uint));

    public uint Duration
    {
        set => base.SetValue(DurationProperty, value);
    }

    public static readonly BindableProperty RateProperty =
        BindableProperty.Create(
            propertyName: nameof(Rate),
            returnType: typeof(uint),
            declaringType: typeof(DotActivityIndicatorView),
            defaultValue: default(uint));

    public uint Rate
    {
        set => base.SetValue(RateProperty, value);
    }

    public static readonly BindableProperty DotColorProperty =
        BindableProperty.Create(
            propertyName: nameof(DotColor),
            returnType: typeof(Color),
            declaringType: typeof(DotActivityIndicatorView),
            defaultValue: default(Color));

    /// <summary>
    /// The default, default(Color), is null because Color is a class, so this view gives the dots
    /// no colour until DotColor is set.
    /// </summary>
    public Color DotColor
    {
        get => (Color)base.GetValue(DotColorProperty);
        set => base.SetValue(DotColorProperty, value);
    }

    public static readonly BindableProperty SpacingProperty =
        BindableProperty.Create(
            propertyName: nameof(Spacing),
            returnType: typeof(int),
            declaringType: typeof(DotActivityIndicatorView),
            defaultValue: default(int));

    public int Spacing
    {
        get => (int)base.GetValue(SpacingProperty);
        set => base.SetValue(SpacingProperty, value);
    }

    public static readonly BindableProperty IsRunningProperty =
        BindableProperty.Create(
            propertyName: nameof(IsRunning),
            returnType: typeof(bool),
            declaringType: typeof(DotActivityIndicatorView),
            defaultValue: default(bool));

    public bool IsRunning
    {
        get => (bool)base.GetValue(IsRunningProperty);
        set => base.SetValue(IsRunningProperty, value);
    }

    public DotActivityIndicatorView()
    {
        // Spacing is read in the constructor, before any XAML or binding value is applied, so it
        // is always the default 0 here; the change handler applies a later Spacing.
        this.BuildActivityIndicator(new HorizontalStackLayout { Spacing = (int)base.GetValue(SpacingProperty) });
        // Subscribing only after the row is built means the handler's cast of Content always finds
        // the HorizontalStackLayout.
        this.PropertyChanged += this.DotActivityIndicatorPropertyChanged;
    }

    private void BuildActivityIndicator(HorizontalStackLayout container)
    {
        // Three round dots; the change handler colours them and shows or hides them with IsRunning.
        for (int i = 0; i < 3; i++)
        {
            // A corner radius of 6, half of the 12-unit size, rounds each square into a circle.
            container.Add(new BoxView { WidthRequest = 12, HeightRequest = 12, CornerRadius = 6, VerticalOptions = LayoutOptions.Center });
        }

        this.Content = container;
    }

    private void DotActivityIndicatorPropertyChanged(object sender, PropertyChangedEventArgs eventArguments)
    {
        // This cast throws InvalidCastException if Content is ever replaced by anything other than
        // a HorizontalStackLayout.
        var container = (HorizontalStackLayout)this.Content;

        // PropertyChanged fires for every property of the view, including Duration, Rate and
        // inherited ones. Names that match none of the branches fall through without effect.
        if (eventArguments.PropertyName == SpacingProperty.PropertyName)
        {
            container.Spacing = this.Spacing;
        }
        else if (eventArguments.PropertyName == DotColorProperty.PropertyName)
        {
            // The typed loop variable casts each child to BoxView, which holds because the row
            // contains only the three BoxViews added at construction.
            foreach (BoxView dot in container.Children)
            {
                dot.Color = this.DotColor;
            }
        }
        else if (eventArguments.PropertyName == IsRunningProperty.PropertyName)
        {
            // IsRunning drives the visibility of the whole row, so all three dots are shown or
            // hidden together.
            container.IsVisible = this.IsRunning;
        }
    }
}
