/*
 * Settings page that uses its injected view model as binding context and has it initialize a menu
 * service, given this page, whenever the page appears.
 */
using AuthenticationClient.ViewModels;

namespace AuthenticationClient.Views.Settings;

public partial class ActiveJalvetorPage : ContentPage
{
    public const string ActiveTokenInfoParameter = "activeTokenInfo";
    public const string ConnectedTokensParameter = "connectedTokens";

    public ActiveJalvetorPage(ActiveJalvetorViewModel activeJalvetorViewModel)
	{
		InitializeComponent();
        BindingContext = activeJalvetorViewModel;
    }

    protected async override void OnAppearing()
    {
        base.OnAppearing();
        
        // Runs on every appearance, not just the first.
        await ((ActiveJalvetorViewModel)BindingContext)?.InitializeMenuServiceAsync(this);
    }
}
