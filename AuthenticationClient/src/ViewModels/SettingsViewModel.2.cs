/*
 * Holds the settings page state, namely the app version text, the active token and the list of
 * connected tokens, each exposed through toolkit-generated properties that raise change
 * notifications.
 */
using System.Collections.Generic;
using AuthenticationClient.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Tokens.Models;

namespace AuthenticationClient.ViewModels;

public partial class SettingsViewModel : BaseViewModel, IQueryAttributable
{
    [ObservableProperty]
    private string currentAppVersionNumber;

    [ObservableProperty]
    private TokenInfo activeTokenInfo;

    [ObservableProperty]
    private List<TokenInfo> connectedTokens;
        
    /// <summary>
    /// Shell calls this method with the navigation query parameters when it navigates to the page.
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
    }
}
