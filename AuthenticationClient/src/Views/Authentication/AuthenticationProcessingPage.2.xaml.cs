/*
 * Binds the page to the injected authentication view model, the same type the PIN entry page uses;
 * appearing adds nothing beyond the base behaviour.
 */
using AuthenticationClient.ViewModels;

namespace AuthenticationClient.Views.Authentication;

public partial class AuthenticationProcessingPage : ContentPage
{
    public AuthenticationProcessingPage(AuthenticationViewModel authenticationViewModel)
    {
        InitializeComponent();
        BindingContext = authenticationViewModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
    }
}
