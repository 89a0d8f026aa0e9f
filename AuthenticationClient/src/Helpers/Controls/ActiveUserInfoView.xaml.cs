/*
 * Displays user details in eight text fields. Each string bindable property is registered with an
 * empty default and one-way binding. Its static change callback copies the new value into the
 * matching named child element, which InitializeComponent builds from the XAML. The bindable
 * properties hold the values and the children only mirror them, so reading a property returns the
 * bound value even if a child's text was changed elsewhere. Callbacks run only when a value
 * changes, so each child keeps its XAML text until its property is first set to something other
 * than the empty default.
 */
namespace AuthenticationClient.Helpers.Controls;

public partial class ActiveUserInfoView : ContentView
{
    /// <summary>
    /// Registered with a change callback: setting NameText to "abc" stores it in this property and
    /// then runs NameTextChanged, which writes "abc" into the name element.
    /// </summary>
    public static readonly BindableProperty NameTextProperty =
        BindableProperty.Create(nameof(NameText), typeof(string), typeof(ActiveUserInfoView), string.Empty, BindingMode.OneWay, propertyChanged: NameTextChanged);
    /// <summary>
    /// The CLR wrapper only forwards to GetValue and SetValue, so bindings that bypass it still
    /// reach the callback.
    /// </summary>
    public string NameText
    {
        get { return (string)GetValue(NameTextProperty); }
        set { SetValue(NameTextProperty, value); }
    }
    /// <summary>
    /// The callback is static and shared by all instances, so it finds the target view through the
    /// bindable argument; the 'as' cast yields null for any other type, and that case is ignored.
    /// </summary>
    private static void NameTextChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ActiveUserInfoView? activeUserInfoView = bindable as ActiveUserInfoView;
        if (activeUserInfoView == null) return;
        
        // A non-string value becomes null through the 'as' cast, so null is written instead of an
        // exception being thrown.
        activeUserInfoView.name.Text = newValue as string;
    }

    /// <summary>
    /// The same pattern as NameText, mirrored into the identity element; each of the remaining
    /// properties pairs with its own child element.
    /// </summary>
    public static readonly BindableProperty IdentityTextProperty =
        BindableProperty.Create(nameof(IdentityText), typeof(string), typeof(ActiveUserInfoView), string.Empty, BindingMode.OneWay, propertyChanged: IdentityTextChanged);
    public string IdentityText
    {
        get { return (string)GetValue(IdentityTextProperty); }
        set { SetValue(IdentityTextProperty, value); }
    }
    private static void IdentityTextChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ActiveUserInfoView? activeUserInfoView = bindable as ActiveUserInfoView;
        if (activeUserInfoView == null) return;
        
        activeUserInfoView.identity.Text = newValue as string;
    }

    public static readonly BindableProperty IssuerTextProperty =
        BindableProperty.Create(nameof(IssuerText), typeof(string), typeof(ActiveUserInfoView), string.Empty, BindingMode.OneWay, propertyChanged: IssuerTextChanged);
    public string IssuerText
    {
        get { return (string)GetValue(IssuerTextProperty); }
        set { SetValue(IssuerTextProperty, value); }
    }
    private static void IssuerTextChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ActiveUserInfoView? activeUserInfoView = bindable as ActiveUserInfoView;
        if (activeUserInfoView == null) return;
        
        activeUserInfoView.issuer.Text = newValue as string;
    }

    public static readonly BindableProperty IssuerOrganisationTextProperty =
        BindableProperty.Create(nameof(IssuerOrganisationText), typeof(string), typeof(ActiveUserInfoView), string.Empty, BindingMode.OneWay, propertyChanged: IssuerOrganisationTextChanged);
    public string IssuerOrganisationText
    {
        get { return (string)GetValue(IssuerOrganisationTextProperty); }
        set { SetValue(IssuerOrganisationTextProperty, value); }
    }
    private static void IssuerOrganisationTextChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ActiveUserInfoView? activeUserInfoView = bindable as ActiveUserInfoView;
        if (activeUserInfoView == null) return;
        
        activeUserInfoView.issuerOrganisation.Text = newValue as string;
    }

    public static readonly BindableProperty CreatedTextProperty =
        BindableProperty.Create(nameof(CreatedText), typeof(string), typeof(ActiveUserInfoView), string.Empty, BindingMode.OneWay, propertyChanged: CreatedTextChanged);
    public string CreatedText
    {
        get { return (string)GetValue(CreatedTextProperty); }
        set { SetValue(CreatedTextProperty, value); }
    }
    private static void CreatedTextChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ActiveUserInfoView? activeUserInfoView = bindable as ActiveUserInfoView;
        if (activeUserInfoView == null) return;
        
        activeUserInfoView.created.Text = newValue as string;
    }

    public static readonly BindableProperty ExpireTextProperty =
        BindableProperty.Create(nameof(ExpireText), typeof(string), typeof(ActiveUserInfoView), string.Empty, BindingMode.OneWay, propertyChanged: ExpireTextChanged);
    public string ExpireText
    {
        get { return (string)GetValue(ExpireTextProperty); }
        set { SetValue(ExpireTextProperty, value); }
    }
    private static void ExpireTextChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ActiveUserInfoView? activeUserInfoView = bindable as ActiveUserInfoView;
        if (activeUserInfoView == null) return;
        
        activeUserInfoView.expire.Text = newValue as string;
    }

    public static readonly BindableProperty StatusTextProperty =
        BindableProperty.Create(nameof(StatusText), typeof(string), typeof(ActiveUserInfoView), string.Empty, BindingMode.OneWay, propertyChanged: StatusTextChanged);
    public string StatusText
    {
        get { return (string)GetValue(StatusTextProperty); }
        set { SetValue(StatusTextProperty, value); }
    }
    private static void StatusTextChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ActiveUserInfoView? activeUserInfoView = bindable as ActiveUserInfoView;
        if (activeUserInfoView == null) return;
        
        activeUserInfoView.status.Text = newValue as string;
    }

    /// <summary>
    /// This is the last of the eight properties. A new field needs a property, a wrapper and a
    /// callback that points at its own child element, because no shared code updates the children.
    /// </summary>
    public static readonly BindableProperty LevelOfAssuranceTextProperty =
        BindableProperty.Create(nameof(LevelOfAssuranceText), typeof(string), typeof(ActiveUserInfoView), string.Empty, BindingMode.OneWay, propertyChanged: LevelOfAssuranceTextChanged);
    public string LevelOfAssuranceText
    {
        get { return (string)GetValue(LevelOfAssuranceTextProperty); }
        set { SetValue(LevelOfAssuranceTextProperty, value); }
    }
    private static void LevelOfAssuranceTextChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ActiveUserInfoView? activeUserInfoView = bindable as ActiveUserInfoView;
        if (activeUserInfoView == null) return;
        
        activeUserInfoView.levelOfAssurance.Text = newValue as string;
    }

    /// <summary>
    /// InitializeComponent builds the XAML tree and assigns the named child fields that every
    /// change callback writes to.
    /// </summary>
    public ActiveUserInfoView()
    {
        InitializeComponent();
    }
}
