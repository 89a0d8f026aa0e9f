using AuthenticationClient.Services;
using AuthenticationClient.Models;
using Common.Helpers.Result;
using Common.Services.Credential;
using Common.Services.Token;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Tokens.Models;
using AuthenticationClient.Helpers;

namespace AuthenticationClient.ViewModels;

public partial class ActiveJalvetorViewModel : BaseViewModel, IQueryAttributable
{
    private readonly ITokenService tokenService;
    private readonly ICredentialService credentialService;
    private readonly ICredentialFactory credentialFactory;

    // INotifyPropertyChanged related Properties and Methods
    [ObservableProperty]
    public List<TokenInfo> connectedTokens;

    // INotifyPropertyChanged related Properties and Methods
    [ObservableProperty]
    public TokenInfo activeTokenInfo;

    // INotifyPropertyChanged related Properties and Methods
    [ObservableProperty]
    public List<CredentialInfo> tokenContent;

    // Command-related Properties
    public ICommand CertificateDetailsCommand { get; }
    public ICommand TokenInfoCommand { get; }
    public ICommand DisplayPinCommand { get; }
    public ICommand AboutJalvetorCommand { get; }

    public ActiveJalvetorViewModel(ITokenService tokenService, ICredentialService credentialService, ICredentialFactory credentialFactory)
    {
        this.tokenService = tokenService;
        this.credentialService = credentialService;
        this.credentialFactory = credentialFactory;

        // Initialise instance of Commands
        CertificateDetailsCommand = new AsyncRelayCommand(CertificateDetailsCommandAction);
        TokenInfoCommand = new AsyncRelayCommand(TokenInfoCommandAction);
        DisplayPinCommand = new AsyncRelayCommand(DisplayPinCommandAction);
        AboutJalvetorCommand = new AsyncRelayCommand(AboutJalvetorCommandAction);

        // Initialise the Token Information components
        ConnectedTokens = tokenService.GetConnectedTokens();
        // With no connected card, a default TokenInfo stands in, so later code never sees a null
        // ActiveTokenInfo.
        ActiveTokenInfo = ConnectedTokens.FirstOrDefault() ?? TokenInfo.CreateDefaultTokenInfo();
        // Runs the credential lookup inside the constructor, so a failing lookup can schedule
        // navigation to the error page before this page is shown.
        TokenContent = GetCredentialInfoList(ActiveTokenInfo.HasTokenSlotId(), ActiveTokenInfo.HasPinCode());
    }

    /// <summary>
    /// Callback method when the Selected Item on the Picker is Changed
    /// </summary>
    private void ProcessTokenChanged(TokenInfo selectedToken)
    {
        // ActiveTokenInfo must be set first, because GetCredentialInfoList reads manufacturer,
        // slot and PIN from it rather than from its arguments.
        ActiveTokenInfo = selectedToken;

        TokenContent = GetCredentialInfoList(ActiveTokenInfo.HasTokenSlotId(), ActiveTokenInfo.HasPinCode());
    }

    /// <summary>
    /// Applies the navigation parameters passed to this view model
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // Only a TokenInfo value under KeyModel.TokenInfo triggers a reload; a missing key or
        // another type leaves the current token and content unchanged.
        if (query.TryGetValue(KeyModel.TokenInfo, out var value) && value is TokenInfo tokenInfo)
        {
            ProcessTokenChanged(tokenInfo);
        }
    }

    /// <summary>
    /// Method when the user wants to view the Signing and Encrypting Certificate Details
    /// </summary>
    private async Task CertificateDetailsCommandAction()
    {
        await Shell.Current.GoToAsync(PageModel.CertificateDetailsPage, new Dictionary<string, object>
        {
            { KeyModel.TokenInfo, ActiveTokenInfo },
        });
    }

    /// <summary>
    /// Method when the user wants to view the Token Information Details
    /// </summary>
    private async Task TokenInfoCommandAction()
    {
        await Shell.Current.GoToAsync(PageModel.TokenInfoPage, new Dictionary<string, object>
        {
            { KeyModel.TokenInfo, ActiveTokenInfo },
        });
    }

    /// <summary>
    /// Method when the user wants to display the PIN Code of the selected token
    /// </summary>
    private async Task DisplayPinCommandAction()
    {
        await Shell.Current.GoToAsync(PageModel.DisplayPinPage, new Dictionary<string, object>
        {
            { KeyModel.TokenInfo, ActiveTokenInfo },
        });
    }

    /// <summary>
    /// Method when the user wants to display the About JALVETOR modal window
    /// </summary>
    private async Task AboutJalvetorCommandAction()
    {
        await Shell.Current.GoToAsync(PageModel.AboutJalvetorPage, new Dictionary<string, object>
        {
        });
    }

    /// <summary>
    /// Creates a List of Credentials for Signing, Encryption and Unknown functions
    /// </summary>
    /// <param name="hasSlotId"></param>
    /// <param name="hasPinCode"></param>
    private List<CredentialInfo> GetCredentialInfoList(bool hasSlotId, bool hasPinCode)
    {
        var credentialInfoList = new List<CredentialInfo>();

        // Without a PIN the list holds one placeholder entry, so the view always has at least one
        // row.
        if (hasPinCode)
        {
            if (hasSlotId)
            {
                // Requires a slot id and a PIN together; the PIN is passed to the credential
                // service for this lookup.
                Result<List<ICredential>> credentialListResult = credentialService.GetCredentials(ActiveTokenInfo.Manufacturer, ActiveTokenInfo.SlotId, ActiveTokenInfo.PinCode);

                if (credentialListResult.IsSuccess())
                {
                    foreach (ICredential credential in credentialListResult.Model)
                    {
                        credentialInfoList.Add(credentialFactory.CreateCredentialInfo(credential));
                    }
                }
                else
                {
                    // Navigation is queued on the UI scheduler and not awaited, so this method
                    // still returns the empty list at once and the error page opens afterwards.
                    Task.Factory.StartNew(() => Shell.Current.GoToAsync(PageModel.ErrorPage, new Dictionary<string, object>
                    {
                        { KeyModel.ErrorMessage, credentialListResult.Message }
                    }), CancellationToken.None, TaskCreationOptions.None, Infrastructure.Scheduler.MainUI);
                }
            }
            else
            {
                // A PIN without a slot id sends the user to pick a device; the returned list stays
                // empty.
                Task.Factory.StartNew(() => Shell.Current.GoToAsync(PageModel.GenericMessagePage, new Dictionary<string, object>
                {
                    { KeyModel.MessageState, GenericMessageState.NoSlotId },
                    { KeyModel.Message, NoticeModel.SelectAnActiveDevice},
                }), CancellationToken.None, TaskCreationOptions.None, Infrastructure.Scheduler.MainUI);
            }
        }
        else
        {
            credentialInfoList.Add(CredentialInfo.CreateNullTokenInfo());
        }

        return credentialInfoList;
    }
}
