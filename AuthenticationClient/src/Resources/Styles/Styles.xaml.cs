namespace AuthenticationClient.Resources.Styles;

/// <summary>
/// The app's styles, merged into App.Resources by App.xaml.
/// </summary>
public partial class Styles : ResourceDictionary
{
    public Styles()
    {
        InitializeComponent();
    }
}
