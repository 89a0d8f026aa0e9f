/*
 * Keeps the injected app configuration and handles taps on two menu items, each by navigating
 * through the Shell to the generic message page with a fixed message naming the tapped item and a
 * Cancel state.
 */
using AuthenticationClient.Configuration;
using Common.Constants;

namespace AuthenticationClient.ViewModels;

public partial class AboutJalvetorViewModel : BaseViewModel
{
    private readonly IAppConfiguration appConfiguration;

    public AboutJalvetorViewModel(IAppConfiguration appConfiguration)
    {
        this.appConfiguration = appConfiguration;
    }
    private async Task BarCommandAction(object param)
    {
        // GoToAsync hands both entries to the target page as navigation parameters under the
        // literal keys Message and State.
        await Shell.Current.GoToAsync(PageModel.GenericMessagePage, new Dictionary<string, object>
        {
            { "Message", "\"Bar\" item was tapped." },
            { "State", PageModeState.Cancel }
        });
    }
    private async Task CuiCommandAction(object param)
    {
        await Shell.Current.GoToAsync(PageModel.GenericMessagePage, new Dictionary<string, object>
        {
            { "Message", "\"Cui\" item was tapped." },
            { "State", PageModeState.Cancel }
        });
    }
}
