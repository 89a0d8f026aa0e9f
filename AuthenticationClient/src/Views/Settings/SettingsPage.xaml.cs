/*
 * Settings page that binds to its injected view model and has it set up the menu service each time
 * the page appears.
 */
using AuthenticationClient.ViewModels;

namespace AuthenticationClient.Views.Settings;

public partial class SettingsPage
{
    public const String ActiveTokenInfoParameter = "activeTokenInfo";
    public const String ConnectedTokensParameter = "connectedTokens";
    public SettingsPage(SettingsViewModel settingsPageViewModel)
    {
        InitializeComponent();
        BindingContext = settingsPageViewModel;
    }
    
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        
        // The page passes itself, so the view model can work against it.
        await ((SettingsViewModel?)BindingContext)?.InitializeMenuServiceAsync(this);
    }
}
