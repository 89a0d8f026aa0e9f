/*
 * Binds the page to the injected authentication view model and moves focus to the PIN entry each
 * time the page appears.
 */
using AuthenticationClient.ViewModels;

namespace AuthenticationClient.Views.Authentication;

public partial class AuthenticationPage : ContentPage
{
    public AuthenticationPage(AuthenticationViewModel authenticationViewModel)
    {
        InitializeComponent();
        BindingContext = authenticationViewModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        pinCodeEntryView.SetFocus();
    }
}
