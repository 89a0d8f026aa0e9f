/*
 * Exposes eight string values about the active user and their token issuer as bindable properties,
 * so markup or a parent page can supply them through data binding. Each value pairs a static
 * BindableProperty, which stores the value and defaults to null, with a CLR property that only
 * writes through SetValue, and with a static callback that MAUI invokes after the stored value
 * changes. The constructor loads the component before any of these values take effect.
 */
using Microsoft.Maui.Controls.Shapes;

namespace AuthenticationClient.Helpers.Controls;

public partial class ActiveUserInfoView : ContentView
{
    /// <summary>
    /// Registration takes its name from the CLR wrapper through nameof, so the registered name and
    /// the wrapper name always match, and a binding to NameText resolves to this field.
    /// </summary>
    public static readonly BindableProperty NameTextProperty =
        BindableProperty.Create(
            propertyName: nameof(NameText),
            returnType: typeof(string),
            declaringType: typeof(ActiveUserInfoView),
            defaultValue: default(string),
            propertyChanged: NameTextChanged);

    /// <summary>
    /// This property is set-only, so C# code cannot read the value back through it; read it with
    /// GetValue(NameTextProperty) instead. XAML and bindings write through NameTextProperty
    /// directly rather than calling this setter.
    /// </summary>
    public string NameText
    {
        set => this.SetValue(NameTextProperty, value);
    }

    /// <summary>
    /// The other seven registrations follow the NameText pattern and differ only in name and
    /// callback. Adding a new value therefore needs all three parts: the static field, the wrapper
    /// and the callback.
    /// </summary>
    public static readonly BindableProperty IdentityTextProperty =
        BindableProperty.Create(
            propertyName: nameof(IdentityText),
            returnType: typeof(string),
            declaringType: typeof(ActiveUserInfoView),
            defaultValue: default(string),
            propertyChanged: IdentityTextChanged);

    public string IdentityText
    {
        set => this.SetValue(IdentityTextProperty, value);
    }

    public static readonly BindableProperty IssuerTextProperty =
        BindableProperty.Create(
            propertyName: nameof(IssuerText),
            returnType: typeof(string),
            declaringType: typeof(ActiveUserInfoView),
            defaultValue: default(string),
            propertyChanged: IssuerTextChanged);

    public string IssuerText
    {
        set => this.SetValue(IssuerTextProperty, value);
    }

    public static readonly BindableProperty IssuerOrganisationTextProperty =
        BindableProperty.Create(
            propertyName: nameof(IssuerOrganisationText),
            returnType: typeof(string),
            declaringType: typeof(ActiveUserInfoView),
            defaultValue: default(string),
            propertyChanged: IssuerOrganisationTextChanged);

    public string IssuerOrganisationText
    {
        set => this.SetValue(IssuerOrganisationTextProperty, value);
    }

    public static readonly BindableProperty CreatedTextProperty =
        BindableProperty.Create(
            propertyName: nameof(CreatedText),
            returnType: typeof(string),
            declaringType: typeof(ActiveUserInfoView),
            defaultValue: default(string),
            propertyChanged: CreatedTextChanged);

    public string CreatedText
    {
        set => this.SetValue(CreatedTextProperty, value);
    }

    public static readonly BindableProperty ExpireTextProperty =
        BindableProperty.Create(
            propertyName: nameof(ExpireText),
            returnType: typeof(string),
            declaringType: typeof(ActiveUserInfoView),
            defaultValue: default(string),
            propertyChanged: ExpireTextChanged);

    public string ExpireText
    {
        set => this.SetValue(ExpireTextProperty, value);
    }

    public static readonly BindableProperty StatusTextProperty =
        BindableProperty.Create(
            propertyName: nameof(StatusText),
            returnType: typeof(string),
            declaringType: typeof(ActiveUserInfoView),
            defaultValue: default(string),
            propertyChanged: StatusTextChanged);

    public string StatusText
    {
        set => this.SetValue(StatusTextProperty, value);
    }

    public static readonly BindableProperty LevelOfAssuranceTextProperty =
        BindableProperty.Create(
            propertyName: nameof(LevelOfAssuranceText),
            returnType: typeof(string),
            declaringType: typeof(ActiveUserInfoView),
            defaultValue: default(string),
            propertyChanged: LevelOfAssuranceTextChanged);

    public string LevelOfAssuranceText
    {
        set => this.SetValue(LevelOfAssuranceTextProperty, value);
    }

    /// <summary>
    /// InitializeComponent is the generated loader for the control's XAML layout, so calling it
    /// here builds the child elements before any bound value is shown.
    /// </summary>
    public ActiveUserInfoView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// MAUI calls this static handler only when the new value differs from the old one. It passes
    /// the view instance as bindable and both values as object, so the handler must cast bindable
    /// to ActiveUserInfoView to reach instance members.
    /// </summary>
    private static void NameTextChanged(BindableObject bindable, object oldValue, object newValue)
    {
    }

    private static void IdentityTextChanged(BindableObject bindable, object oldValue, object newValue)
    {
    }

    private static void IssuerTextChanged(BindableObject bindable, object oldValue, object newValue)
    {
    }

    private static void IssuerOrganisationTextChanged(BindableObject bindable, object oldValue, object newValue)
    {
    }

    private static void CreatedTextChanged(BindableObject bindable, object oldValue, object newValue)
    {
    }

    private static void ExpireTextChanged(BindableObject bindable, object oldValue, object newValue)
    {
    }

    private static void StatusTextChanged(BindableObject bindable, object oldValue, object newValue)
    {
    }

    private static void LevelOfAssuranceTextChanged(BindableObject bindable, object oldValue, object newValue)
    {
    }
}
