/*
 * Root Shell page. It registers twelve navigation routes, each named after its page class, so
 * callers can navigate with GoToAsync(nameof(Page)), as App.DisplayAppInformation does.
 */
using AuthenticationClient.Views;
using AuthenticationClient.Views.RegisterCard;
using AuthenticationClient.Views.Authentication;
using AuthenticationClient.Views.Settings;
using AuthenticationClient.Views.Messages;

namespace AuthenticationClient;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();

        // App's constructor creates this shell before any navigation, so these routes are in place
        // for the first GoToAsync. A route string must stay identical to the nameof that callers
        // pass.
        Routing.RegisterRoute(nameof(RegisterCardPage), typeof(RegisterCardPage));
        Routing.RegisterRoute(nameof(RegisterCardProcessingPage), typeof(RegisterCardProcessingPage));
        Routing.RegisterRoute(nameof(AuthenticationPage), typeof(AuthenticationPage));
        Routing.RegisterRoute(nameof(AuthenticationProcessingPage), typeof(AuthenticationProcessingPage));
        Routing.RegisterRoute(nameof(SettingsPage), typeof(SettingsPage));
        Routing.RegisterRoute(nameof(AboutJalvetorPage), typeof(AboutJalvetorPage));
        Routing.RegisterRoute(nameof(ChangePin1Page), typeof(ChangePin1Page));
        Routing.RegisterRoute(nameof(ChangePin1ConfirmationPage), typeof(ChangePin1ConfirmationPage));
        Routing.RegisterRoute(nameof(UnblockPin1Page), typeof(UnblockPin1Page));
        Routing.RegisterRoute(nameof(ShowMessagesPage), typeof(ShowMessagesPage));
        Routing.RegisterRoute(nameof(ActiveJalvetorPage), typeof(ActiveJalvetorPage));
        Routing.RegisterRoute(nameof(UnblockPin1ConfirmationPage), typeof(UnblockPin1ConfirmationPage));
    }
}
