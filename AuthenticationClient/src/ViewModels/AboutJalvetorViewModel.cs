/*
 * Backs an about screen with two commands that open the user guide and the license page in the
 * system browser. Both addresses are read from the local configuration service, and the menu
 * service is passed on to the base view model.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.Input;
using Common.Services;

using System.Threading.Tasks;
using AuthenticationClient.Services;
using App = Microsoft.Maui.Controls.Application;

namespace AuthenticationClient.ViewModels;

public partial class AboutJalvetorViewModel : BaseViewModel
{
    private readonly ILocalConfigurationService configurationService;
    public AboutJalvetorViewModel(ILocalConfigurationService configurationService, IMenuService menuService) : base(menuService)
    {
        this.configurationService = configurationService;
    }

    [RelayCommand]
    private async Task GoToUserManualUrlAsync()
    {
        // The configured string must be an absolute URI, or the Uri constructor throws before the
        // browser is opened.
        await Browser.OpenAsync(new Uri(configurationService.JalvetorUserGuideUrl));
    }

    [RelayCommand]
    private async Task GoToLicenseInformationUrlAsync()
    {
        await Browser.OpenAsync(new Uri(configurationService.JalvetorLicenseUrl));
    }
}
