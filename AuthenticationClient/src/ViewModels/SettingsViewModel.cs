/*
 * Holds the settings screen's state: the token list and active token received through Shell
 * navigation, plus the app version. Its commands open configured web addresses in the system
 * browser or move to other pages. ApplyQueryAttributes has to run before the page commands, so
 * that the active token and token list are filled. The two page commands pass these same values on
 * as navigation parameters to the next page.
 */
using System.Collections.Generic;
using AuthenticationClient.Models;
using AuthenticationClient.Services;
using Common.Services;
using Tokens.Models;

namespace AuthenticationClient.ViewModels;

public partial class SettingsViewModel : BaseViewModel, IQueryAttributable
{
    [ObservableProperty]
    private TokenInfo? activeTokenInfo;

    [ObservableProperty]
    private List<TokenInfo>? connectedTokens = new();

    [ObservableProperty] 
    private string currentAppVersionNumber = AppInfo.Current.VersionString;

    private readonly ILocalConfigurationService configurationService;


    public SettingsViewModel(ILocalConfigurationService configurationService, IMenuService menuService) : base(menuService)
    {
        this.configurationService = configurationService;
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // An empty query leaves the current values untouched. A non-empty one must contain both
        // keys, because the dictionary indexer throws on a missing key. A value of another type
        // becomes null through the as cast.
        if (query.Count == 0)
            return;

        this.ConnectedTokens = query["connectedTokens"] as List<TokenInfo>;
        this.ActiveTokenInfo = query["activeTokenInfo"] as TokenInfo;
    }
    
    [RelayCommand]
    private async Task GoToTestJalvetorUrlAsync()
    {
        await Browser.OpenAsync(new Uri(configurationService.JalvetorTestUrl));
    }

    [RelayCommand]
    private async Task GoToJalvetorPortalUrlAsync()
    {
        await Browser.OpenAsync(new Uri(configurationService.JalvetorPortalUrl));
    }

    [RelayCommand]
    private async Task GoToMyPagesUrlAsync()
    {
        await Browser.OpenAsync(new Uri(configurationService.JalvetorMyPagesUrl));
    }

    [RelayCommand]
    private async Task GoToAboutSithPageAsync()
    {
        await Shell.Current.GoToAsync("AboutJalvetorPage");
    }
    
    [RelayCommand]
    private async Task GoToChangeAuthenticationCodePageAsync()
        {
        var navigationParameters = new NavigationParameters("activeTokenInfo", this.activeTokenInfo);
        await GotoPage("ChangePin1Page", navigationParameters.GetParameters());
    }
    
    [RelayCommand]
    private async Task GoToActiveJalvetorPageAsync()
    {
        var navigationParameters = new NavigationParameters("activeTokenInfo", this.activeTokenInfo);
        // Unlike the PIN change page, this page also receives the full token list.
        navigationParameters.AddParameter("connectedTokens", this.ConnectedTokens);
        await GotoPage("ActiveJalvetorPage", navigationParameters.GetParameters());
    }
    
}
