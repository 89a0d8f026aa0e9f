/*
 * A MAUI content view that shows the current selection and, when toggled, opens the items of
 * ItemsSource in a modal page placed just above or below the control. ToggleDropdownAsync builds
 * the list, its bordered shadow container and a full-page tap layer, then pushes them as a modal.
 * Picking an item or tapping outside calls CompressDropdown, which restores the chevron and border
 * and pops that modal. SelectedItem and SelectedIndex change callbacks set the displayed text by
 * reading, through reflection, the property named by ItemDisplayBinding's path. ItemDisplayBinding
 * must therefore be a Binding with a path before either selection property is set or the list is
 * opened.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Graphics;
using System.Collections;
using System.Runtime.CompilerServices;

namespace AuthenticationClient.Helpers.Controls;

public partial class DropdownControl : ContentView, System.ComponentModel.INotifyPropertyChanged
{
    #region Constants
    private const string ChevronUpIcon = "chevron_up.png";
    private const string ChevronDownIcon = "chevron_down.png";
    private const string BodyTextStyle = "BodyTextStyle";
    /// <summary>
    /// Used only to estimate the list height as a fixed 55 units per row, since the rows themselves
    /// have uneven heights.
    /// </summary>
    private const int RowItemHeight = 55;
    private const double DropdownListLeftMargin = 0d;
    private const double DropdownListTopMargin = 10d;
    private const double DropdownListRightMargin = 0d;
    private const double DropdownListBottomMargin = 0d;
    private const float DropdownShadowOpacity = 0.3f;
    private const double DropdownShadowXOffset = 0d;
    private const double DropdownShadowYOffset = 2d;
    private const float DropdownShadowRadius = 5f;
    private const double TemplateLabelLeftMargin = 15d;
    private const double TemplateLabelTopMargin = 8d;
    private const double TemplateLabelRightMargin = 20d;
    private const double TemplateLabelBottomMargin = 8d;
    private const double TemplateBorderMargin = 2d;
    private const double TemplateBorderNoMargin = 0d;
    private const double BackgroundLayoutXPosition = 0d;
    private const double BackgroundLayoutYPosition = 0d;
    /// <summary>
    /// With AbsoluteLayoutFlags.All, a width and height of 1 are proportional, so the tap layer
    /// covers the whole popup page.
    /// </summary>
    private const double BackgroundLayoutWidth = 1d;
    private const double BackgroundLayoutHeight = 1d;
    private const string TransparentColorValue = "#01000000";
    /// <summary>
    /// Means no selection; OnSelectedIndexChanged clears the displayed text for this value.
    /// </summary>
    private const int NoneSelectedIndexValue = -1;
    #endregion

    #region BindableProperties
    /// <summary>
    /// Has no change callback; the list is read each time the dropdown opens, and its Count sizes
    /// the popup, so it must be non-null by then.
    /// </summary>
    public static readonly BindableProperty ItemsSourceProperty =
        BindableProperty.Create(nameof(ItemsSource), typeof(IList), typeof(DropdownControl), null);

    /// <summary>
    /// Two-way, so a choice made in the popup list flows back to the bound source.
    /// </summary>
    public static readonly BindableProperty SelectedItemProperty =
        BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(DropdownControl),
            propertyChanged: OnSelectedItemChanged, defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// Changing this only updates the displayed text; it does not set SelectedItem.
    /// </summary>
    public static readonly BindableProperty SelectedIndexProperty =
        BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(DropdownControl), defaultValue: NoneSelectedIndexValue,
            propertyChanged: OnSelectedIndexChanged);

    public static readonly BindableProperty AccentColorProperty =
        BindableProperty.Create(nameof(AccentColor), typeof(Color), typeof(DropdownControl),
            propertyChanged: OnAccentColorChanged);
        
    /// <summary>
    /// Applied to both focusBorder and entryBorder, and written back to focusBorder whenever the
    /// dropdown closes.
    /// </summary>
    public static readonly BindableProperty BorderColorProperty =
        BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(DropdownControl),
            propertyChanged: OnBorderColorChanged);
    #endregion

    #region Constructors
    public DropdownControl() => InitializeComponent();
    #endregion
    
    #region Properties
    /// <summary>
    /// Hides the event inherited from BindableObject, so ToggleImage notifications are raised on
    /// this event only.
    /// </summary>
    public new event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    public Color AccentColor
    {
        get => (Color)GetValue(AccentColorProperty);
        set => SetValue(AccentColorProperty, value);
    }
    
    public Color BorderColor
    {
        get => (Color)GetValue(BorderColorProperty);
        set => SetValue(BorderColorProperty, value);
    }

    public IList ItemsSource
    {
        get => (IList)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public object SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    public int SelectedIndex
    {
        get => (int)GetValue(SelectedIndexProperty);
        set => SetValue(SelectedIndexProperty, value);
    }

    /// <summary>
    /// A plain property, not bindable; it is cast to Binding, and its Path serves both as the row
    /// label's binding path and as the property name read by reflection.
    /// </summary>
    public BindingBase ItemDisplayBinding { get; set; }

    private string toggleImage = ChevronDownIcon;
    /// <summary>
    /// Switches to the up chevron while the popup is open and back to the down chevron when
    /// CompressDropdown runs.
    /// </summary>
    public string ToggleImage
    {
        get => toggleImage;
        set => SetProperty(ref toggleImage, value);
    }
    #endregion

    #region Methods
    /// <summary>
    /// The CommunityToolkit generator exposes this as ToggleDropdownCommand; each call builds a
    /// fresh list and popup page.
    /// </summary>
    [RelayCommand]
    public async Task ToggleDropdownAsync()
    {
        Style bodyTextStyle = null;

        // The style is optional; if the resource is missing, the row labels keep a null Style.
        if (Application.Current.Resources.TryGetValue(BodyTextStyle, out var rawStyle))
            bodyTextStyle = (Style)rawStyle;

        var dropdownListView = new ListView
        {
            Margin = new Thickness(DropdownListLeftMargin, DropdownListTopMargin, DropdownListRightMargin, DropdownListBottomMargin),
            HasUnevenRows = true,
            SeparatorVisibility = SeparatorVisibility.None,
            ItemsSource = ItemsSource,
            ItemTemplate = new DataTemplate(() => 
            {
                // One label per row, bound to the same path that GetItemValue reads, so rows and
                // the closed control show the same text.
                var templateLabel = new Label()
                {
                    Margin = new Thickness(TemplateLabelLeftMargin, TemplateLabelTopMargin, TemplateLabelRightMargin, TemplateLabelBottomMargin),
                    Style = bodyTextStyle
                };

                // Must manually set binding since we're creating the Label in code and not XAML
                templateLabel.SetBinding(Label.TextProperty, ((Binding)ItemDisplayBinding).Path);

                return new ViewCell
                {
                    View = new Grid
                    {
                        Children =
                        {
                            new Border
                            {
                                Margin = TemplateBorderMargin,
                                Stroke = Colors.Transparent,
                                BackgroundColor = BackgroundColor,
                                Content = templateLabel
                            },
                        }
                    }
                };
            })
        };

        // Preselecting here, before ItemSelected is subscribed below, keeps this assignment from
        // closing the popup straight away.
        if (SelectedItem is not null)
            dropdownListView.SelectedItem = SelectedItem;

        // The inner border frames the list with a stroke of 2 in the control's background color.
        var listBackgroundBorder = new Border
        {
            Stroke = BackgroundColor,
            StrokeThickness = TemplateBorderMargin,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.Rectangle(),
            BackgroundColor = BackgroundColor,
            Content = dropdownListView
        };

        // The outer border carries only the shadow, with no stroke, around the inner border.
        var dropdownShadowBorder = new Border
        {
            Stroke = BackgroundColor,
            StrokeThickness = TemplateBorderNoMargin,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.Rectangle(),
            BackgroundColor = BackgroundColor,
            Shadow = new Shadow
            {
                Opacity = DropdownShadowOpacity,
                Offset = new Point(DropdownShadowXOffset, DropdownShadowYOffset),
                Radius = DropdownShadowRadius,
            },
            Content = listBackgroundBorder
        };
        
        // Screen position of the control's grid; the page padding is added below because
        // GetScreenCoords stops at the page's content.
        var dropdownControlPoint = GetScreenCoords(dropdownGrid);
        var dropdownPagePadding = Shell.Current.CurrentPage.Padding;

        // For example, 3 items give 55 * 3 + 10 = 175.
        var dropdownListHeight = RowItemHeight * ItemsSource.Count + DropdownListTopMargin;

        // In the lower half of the page the list opens upward. For example, with Y = 500 on an
        // 800-high page, top padding 20 and height 175, the top is 500 + 20 - 175 = 345; otherwise
        // it starts just below the grid.
        if (dropdownControlPoint.Y > Shell.Current.CurrentPage.Height / 2)
        {
            AbsoluteLayout.SetLayoutBounds(dropdownShadowBorder, new Rect(
                dropdownControlPoint.X + dropdownPagePadding.Left, 
                dropdownControlPoint.Y + dropdownPagePadding.Top - dropdownListHeight, 
                dropdownGrid.Width, 
                dropdownListHeight));
        }
        else
        {
            AbsoluteLayout.SetLayoutBounds(dropdownShadowBorder, new Rect(
                dropdownControlPoint.X + dropdownPagePadding.Left, 
                dropdownControlPoint.Y + dropdownPagePadding.Top + dropdownGrid.Height, 
                dropdownGrid.Width, 
                dropdownListHeight));
        }

        // No proportional flags, so the bounds above are absolute units.
        AbsoluteLayout.SetLayoutFlags(dropdownShadowBorder, AbsoluteLayoutFlags.None);

        // Subscribed after the preselection above so that only a user's pick triggers closing.
        dropdownListView.ItemSelected += DropdownListViewItemSelected;

        // Added first to the layout's children so the list border is drawn above it; taps that
        // miss the list land here and close the dropdown.
        var backgroundLayout = new VerticalStackLayout();
        AbsoluteLayout.SetLayoutBounds(backgroundLayout, new Rect(
            BackgroundLayoutXPosition,
            BackgroundLayoutYPosition,
            BackgroundLayoutWidth,
            BackgroundLayoutHeight));
        AbsoluteLayout.SetLayoutFlags(backgroundLayout, AbsoluteLayoutFlags.All);
        var backgroundTapGestureRecognizer = new TapGestureRecognizer();
        backgroundTapGestureRecognizer.Tapped += BackgroundLayoutRecognizerTapped;
        backgroundLayout.GestureRecognizers.Add(backgroundTapGestureRecognizer);

        // Open-state look; CompressDropdown reverses both changes.
        ToggleImage = ChevronUpIcon;
        focusBorder.Stroke = Colors.Transparent;

        var popupPage = new ContentPage
        {
            Content = new AbsoluteLayout
            {
                Children = { backgroundLayout, dropdownShadowBorder }
            },
            BackgroundColor = Color.FromArgb(TransparentColorValue)
        };

        // Pushed without animation, on the main thread.
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            await Shell.Current.Navigation.PushModalAsync(popupPage, false);
        });
    }

    /// <summary>
    /// Returns false and raises nothing when the value is unchanged.
    /// </summary>
    private bool SetProperty<T>(ref T property, T value, [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(property, value))
            return false;

        property = value;
        RaisePropertyChanged(propertyName);

        return true;
    }

    protected void RaisePropertyChanged(string propertyName) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));

    // This takes a child, walks up the tree until there's no parent, and then adds
    // up the X and Y values to get the absolute screen coordinates.
    Point GetScreenCoords(View view)
    {
        // This will actually be relative to our parent, but we'll use it as an starting point.
        // A Grid's own offset is added in the walk below, so it does not start the point.
        var pointOnScreen = view is Grid ? new Point() : new Point(view.X, view.Y);

        // We'll go up the tree (begin with the immediate parent) until there are none
        while (true)
        {
            // A page is not a View, so the walk stops at the page's content.
            var currentParent = view.Parent as View;

            if (currentParent is null)
                break;

            // For ScrollView & Grid we'll ignore that part since it will throw
            // our calculation off if we include them
            if (!(currentParent is ScrollView) && !(currentParent is Grid))
                pointOnScreen = pointOnScreen.Offset(currentParent.X, currentParent.Y);
            
            // Grid parents are skipped above, so a Grid adds its own offset when it becomes the
            // current view. For example, a label at (10,5) in a Grid at (0,100) inside a stack at
            // (20,0) resolves to (30,105).
            if (view is Grid)
                pointOnScreen = pointOnScreen.Offset(view.X, view.Y);

            view = currentParent;
        }

        return pointOnScreen;
    }

    // Helper method for updating the dropdown's text when the SelectedItem or SelectedIndex is changed
    static string GetItemValue(object item, string propertyName)
    {
        // A null item, a missing property (including a dotted path) or a non-string value all give
        // null.
        var itemType = item?.GetType();
        var itemTypePropertyInfo = itemType?.GetProperty(propertyName);
        var itemValue = itemTypePropertyInfo?.GetValue(item, null);

        return itemValue as string;
    }
    
    // Updates the main dropdown label and pops the modal dropdown page
    void DropdownListViewItemSelected(object sender,
        SelectedItemChangedEventArgs selectedItemChangedEventArgs)
    {
        // The sender is the popup ListView this handler was attached to.
        var dropdownListView = sender as ListView;
        
        // We only need to update the data if we actually changed it
        if (SelectedItem != dropdownListView.SelectedItem)
            SelectedItem = dropdownListView.SelectedItem;
        
        // Closes whether or not SelectedItem actually changed.
        CompressDropdown();
    }

    // If the user clicks outside of the modal it will close
    void BackgroundLayoutRecognizerTapped(object sender, TappedEventArgs tappedEventArgs) => CompressDropdown();

    /// <summary>
    /// Fire-and-forget: callers return at once, and the UI work and pop are marshalled to the main
    /// thread.
    /// </summary>
    void CompressDropdown() => Task.Run(async () =>
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            ToggleImage = ChevronDownIcon;
            focusBorder.Stroke = BorderColor;

            // Pops the topmost modal, which is expected to be the page pushed by
            // ToggleDropdownAsync.
            await Shell.Current.Navigation.PopModalAsync(false);
        });
    });
    #endregion

    #region bindpropertychanged
    static void OnBorderColorChanged(BindableObject bindable, object oldValue, object newValue)
    {
        // Guards against being attached to another bindable type.
        if (bindable is not DropdownControl dropdown)
            return;
        
        dropdown.focusBorder.Stroke = (Color)newValue;
        dropdown.entryBorder.Stroke = (Color)newValue;
    }

    // Helper methods for binding updates
    static void OnAccentColorChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not DropdownControl dropdown)
            return;
        
        // The accent color is applied only to the accent line.
        dropdown.accentLine.BackgroundColor = (Color)newValue;
    }

    // Changed SelectedItem (called from dropdown modal selected event or bound property updated externally)
    static void OnSelectedItemChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not DropdownControl dropdown)
            return;

        // A null selection gives a null value here, so the label is cleared.
        var itemValue = GetItemValue(newValue, ((Binding)dropdown.ItemDisplayBinding).Path);
        dropdown.dropDownDisplayName.Text = itemValue ?? string.Empty;
    }

    // Changed SelectedIndex (externally from bound property)
    static void OnSelectedIndexChanged(BindableObject bindable, object oldValue, object newValue)
    {
        // When ItemsSource is still null, the index change leaves the displayed text as it is.
        if (bindable is not DropdownControl dropdown || dropdown.ItemsSource is null)
            return;

        var index = (int)newValue;

        // Any value other than -1 is used directly as an index, so it must lie within ItemsSource.
        if (index is NoneSelectedIndexValue)
        {
            dropdown.dropDownDisplayName.Text = string.Empty;
            return;
        }

        var item = dropdown.ItemsSource[index];
        // Uses the same reflection lookup as OnSelectedItemChanged, so both paths display
        // identical text for the same item.
        var itemValue = GetItemValue(item, ((Binding)dropdown.ItemDisplayBinding).Path);
        
        dropdown.dropDownDisplayName.Text = itemValue ?? string.Empty;
    }
    #endregion
}
