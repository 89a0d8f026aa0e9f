/*
 * Page bound to the view model passed to its constructor; each time it appears, it awaits the view
 * model's menu setup, passing itself, then focuses the PIN entry.
 */
using AuthenticationClient.ViewModels;

namespace AuthenticationClient.Views.Authentication;

public partial class AuthenticationPage : ContentPage
{
    public const string ActiveTokenInfoParameter = "activeTokenInfo";
    public const string OrderedCertificateParameter = "OrderedCertificate";

    public AuthenticationPage(AuthenticationViewModel authenticationViewModel)
    {
        InitializeComponent();
        BindingContext = authenticationViewModel;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        await ((AuthenticationViewModel)BindingContext)?.InitializeMenuServiceAsync(this)!;

        // Runs only after the awaited setup finishes.
        pinCodeEntryView.SetFocus();
    }
}
