/*
 * A dropdown view with write-only bindable setters for its colours, items, selection, display
 * binding and toggle image. It collapses itself when an item is picked or the background is
 * tapped. Both paths end in CompressDropdown, which dims and disables the grid, resets the border
 * and accent colours, and then restores it after half a second. The view also declares its own
 * PropertyChanged event, separate from the inherited one.
 */
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace AuthenticationClient.Helpers.Controls;

public partial class DropdownControl : ContentView, INotifyPropertyChanged
{
    public Color AccentColor
    {
        set { SetValue(accentColorProperty, value); }
    }
    public Color BorderColor
    {
        set { SetValue(borderColorProperty, value); }
    }
    public IList ItemsSource
    {
        set { SetValue(itemsSourceProperty, value); }
    }
    public object SelectedItem
    {
        set { SetValue(selectedItemProperty, value); }
    }
    public int SelectedIndex
    {
        set { SetValue(selectedIndexProperty, value); }
    }
    public BindingBase ItemDisplayBinding
    {
        set { SetValue(itemDisplayBindingProperty, value); }
    }
    public string ToggleImage
    {
        set { SetValue(toggleImageProperty, value); }
    }


    /// <summary>
    /// The new modifier hides the inherited PropertyChanged, so handlers attached through a
    /// DropdownControl reference receive only what RaisePropertyChanged sends, while
    /// bindable-property changes still go out on the inherited event.
    /// </summary>
    public new event PropertyChangedEventHandler PropertyChanged;

    protected void RaisePropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public DropdownControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Stores the picked item through the bindable setter before collapsing, so bindings see the
    /// new selection before the dropdown is dimmed.
    /// </summary>
    async void DropdownListViewItemSelected(object sender, SelectedItemChangedEventArgs selectedItemChangedEventArgs)
    {
        SelectedItem = selectedItemChangedEventArgs.SelectedItem;

        CompressDropdown();
    }
    void BackgroundLayoutRecognizerTapped(object sender, TappedEventArgs tappedEventArgs)
    {
        CompressDropdown();
    }
    /// <summary>
    /// Being async void, its callers do not wait for it: every step before the await takes effect
    /// at once, and the restore follows about 500 ms later.
    /// </summary>
    async void CompressDropdown()
    {
        // Disabling the grid for the length of the delay stops further taps from reaching it until
        // it is re-enabled below.
        dropdownGrid.IsEnabled = false;
        Opacity = 0.4;
        dropdownGrid.VerticalOptions = LayoutOptions.Start;
        focusBorder.BackgroundColor = Colors.Transparent;
        entryBorder.Background = borderColor;
        dropDownDisplayName.Background = accentColor;
        accentLine.BackgroundColor = borderColor;

        // wait some milliseconds for the user to observe the click
        await Task.Delay(500);
        Opacity = 1;
        dropdownGrid.IsEnabled = true;
    }

    // The Property-changed Callback Methods
    // A Page subclass does not need this because it has OnPropertyChanged
    static void OnBorderColorChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var control = (DropdownControl)bindable;
    }
    static void OnAccentColorChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var control = (DropdownControl)bindable;
    }
    static void OnSelectedItemChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var control = (DropdownControl)bindable;
    }
    static void OnSelectedIndexChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var control = (DropdownControl)bindable;
    }

}
