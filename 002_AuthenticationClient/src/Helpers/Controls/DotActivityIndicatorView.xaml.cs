using System.ComponentModel;
using CommunityToolkit.Maui.Animations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AuthenticationClient.Helpers.Controls;

/// <summary>
/// This class has no XAML of its own, so Content must be built in code by BuildActivityIndicator.
/// </summary>
public class DotActivityIndicatorView : ContentView
{
    /// <summary>
    /// Duration and Rate default to 0 as uint, so they cannot be negative and are 0 until set.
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

    /// <summary>
    /// default(Color) is null because Color is a class, so dots have no color until DotColor is
    /// set.
    /// </summary>
    public static readonly BindableProperty DotColorProperty =
        BindableProperty.Create(
            propertyName: nameof(DotColor),
            returnType: typeof(Color),
            declaringType: typeof(DotActivityIndicatorView),
            defaultValue: default(Color));

    public Color DotColor
    {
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
        set => base.SetValue(IsRunningProperty, value);
    }

    public DotActivityIndicatorView()
    {
        // Spacing is read in the constructor, before any XAML or binding value is applied, so it
        // is always the default 0 here; a later Spacing set does not reach this layout.
        this.BuildActivityIndicator(new HorizontalStackLayout { Spacing = (int)base.GetValue(SpacingProperty) });
        // Subscribe after the build so that property changes arriving from XAML or bindings reach
        // the handler, which must apply Spacing, DotColor and IsRunning after construction.
        this.PropertyChanged += this.DotActivityIndicatorPropertyChanged;
    }

    private void BuildActivityIndicator(HorizontalStackLayout container)
    {
    }

    /// <summary>
    /// The handler receives every property change on this view, including inherited ones, so it has
    /// to filter on eventArguments.PropertyName.
    /// </summary>
    private void DotActivityIndicatorPropertyChanged(object sender, PropertyChangedEventArgs eventArguments)
    {
    }
}
