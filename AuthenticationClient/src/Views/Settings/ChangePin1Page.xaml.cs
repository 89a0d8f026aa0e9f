/*
 * Hosts the first PIN-change step, using the injected view model as binding context; each time the
 * page appears it awaits the view model's menu-service setup.
 */
#nullable enable
using AuthenticationClient.ViewModels;

namespace AuthenticationClient.Views.Settings;

public partial class ChangePin1Page : ContentPage
{
    #region Constants

    public const string ActiveTokenInfoParameter = "activeTokenInfo";

    #endregion

    #region Constructor

    public ChangePin1Page(ChangePin1ViewModel changePin1ViewModel) : base()
    {
        InitializeComponent();
        BindingContext = changePin1ViewModel;
    }

    #endregion

    #region Overriden Methods

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await (BindingContext as ChangePin1ViewModel)?.InitializeMenuServiceAsync(this)!;

        // Focus moves to the current-PIN entry only after that setup completes, so input starts
        // there.
        currentPinCodeEntryView.SetFocus();
    }

    #endregion
}
