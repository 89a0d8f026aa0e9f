/*
 * Drives the PIN-entry step that authenticates or signs a pending request with a token's
 * certificate, then reports the outcome through a message state. Navigation delivers the active
 * token and the ordered certificate to ApplyQueryAttributes, which starts InitializeAsync in the
 * background to load PIN length limits, the environment-switch preference, the session extensions
 * and the transaction id. AuthenticateAsync logs into the token with the entered PIN. A failed
 * login leads either to the unblock page or back to PIN entry. A successful one pushes the
 * processing page, checks connectivity and completes the request through
 * PerformAuthenticationAsync. SetMessageState maps each outcome to the primary button's text and
 * command, and the cancel and finalize paths clear the transaction data, pop to the root page and
 * hide the application.
 */
using System.Security.Cryptography.X509Certificates;
using AuthenticationClient.Helpers;
using AuthenticationClient.Helpers.Controls;
using AuthenticationClient.Models;
using AuthenticationClient.Services;
using AuthenticationClient.Views.Authentication;
using Common.Models;
using Common.Models.Fido2;
using Common.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Networking;
using Tokens.Models;

namespace AuthenticationClient.ViewModels;

public partial class AuthenticationViewModel : BaseViewModel, IQueryAttributable
{
    private readonly IConfigurationService configurationService;
    private readonly IPreferencesService preferencesService;
    private readonly ICertificateService certificateService;
    private readonly IAuthenticationService authenticationService;
    private readonly ITrayService trayService;
    private readonly ILogger logger;

    /// <summary>
    /// Passed to both the login call and the PIN-blocked check, so both refer to the same PIN type.
    /// </summary>
    private readonly PinType pinTypeAuthentication;
    private JalvetorUrl jalvetorUrlParams;
    /// <summary>
    /// Set by AppSwitch from the launching app's URL, and cleared after every authenticate, cancel
    /// or finalize.
    /// </summary>
    private string autoStartToken;
    private OobExtensionRequest[] authExtensions;
    /// <summary>
    /// Loaded in InitializeAsync, and decides which failure state AuthenticateAsync shows when
    /// completion fails.
    /// </summary>
    private bool canSwitchEnvironments;

    /// <summary>
    /// Comes from the navigation query and is used twice: to build the signature helper and as the
    /// certificate passed to CompleteAuthRequestAsync.
    /// </summary>
    private X509Certificate2 orderedCertificate;

    [ObservableProperty]
    private uint minPinLength;

    [ObservableProperty]
    private uint maxPinLength;

    [ObservableProperty]
    private TokenInfo activeTokenInfo;

    [ObservableProperty]
    private string authSignOrganizationHeader;

    [ObservableProperty]
    private string authSignOrganizationText;

    [ObservableProperty]
    private string authSignMessageHeader;

    [ObservableProperty]
    private string authSignMessageText;

    [ObservableProperty]
    private string primaryButtonText;

    [ObservableProperty]
    private IRelayCommand primaryButtonCommand;

    [ObservableProperty]
    private bool isPinCodeEntryEnabled;

    [ObservableProperty]
    private bool pinHasErrors;

    /// <summary>
    /// Every change re-evaluates CanAuthenticate, so the Authenticate command is enabled only while
    /// the PIN length is within limits.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AuthenticateCommand))]
    private bool isPinCodeTextLengthValid;

    /// <summary>
    /// Changes also raise notifications for both visibility properties, so the view switches
    /// between PIN entry and the message view.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMessageViewVisible))]
    [NotifyPropertyChangedFor(nameof(IsMessageViewHidden))]
    private GenericMessageState currentMessageState;

    [ObservableProperty]
    private string currentMessageStateFooterText;

    [ObservableProperty]
    private string processingErrorTitle;

    [ObservableProperty]
    private string processingErrorText;

    [ObservableProperty]
    private string processingErrorFooterText;

    public IAsyncRelayCommand AppSwitchAsyncCommand { get; }

    public bool IsMessageViewVisible => CurrentMessageState != GenericMessageState.None;

    public bool IsMessageViewHidden => IsMessageViewVisible == false;

    /// <summary>
    /// Created once and never replaced, so after one cancellation it stays cancelled; the
    /// IsCancellationRequested check skips a second Cancel call.
    /// </summary>
    private readonly CancellationTokenSource cancellationTokenSource = new();
    [ObservableProperty]
    private string transactionId = string.Empty;
    /// <summary>
    /// Holds the PIN for the login call, while the plain text value below is only used for the
    /// length check.
    /// </summary>
    [ObservableProperty]
    private SecureString pinCodeEntryValue = new();
    [ObservableProperty]
    private string pinCodeEntryTextValue = string.Empty;
    [ObservableProperty]
    private string pinErrorMessage = string.Empty;

    public AuthenticationViewModel(
                                    IConfigurationService configurationService,
                                    IPreferencesService preferencesService,
                                    ICertificateService certificateService,
                                    IAuthenticationService authenticationService,
                                    ITrayService trayService,
                                    ILogger logger,
                                    IMenuService menuService) : base(menuService)
    {
        this.configurationService = configurationService;
        this.preferencesService = preferencesService;
        this.certificateService = certificateService;
        this.authenticationService = authenticationService;
        this.trayService = trayService;
        this.logger = logger;
        AppSwitchAsyncCommand = new AsyncRelayCommand(AppSwitch);
    }

    /// <summary>
    /// An empty query leaves the state untouched. Otherwise both keys must be present, because the
    /// indexer throws when one is missing.
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        if (query.Count != 0)
        {
            ActiveTokenInfo = query["activeTokenInfo"] as TokenInfo;
            orderedCertificate = query["OrderedCertificate"] as X509Certificate2;

            // Initialization runs on a thread-pool task that is not awaited, so its exceptions
            // never reach this caller.
            _ = Task.Run(async () =>
            {
                await InitializeAsync();
            });
        }
    }

    [RelayCommand]
    public async Task PinCodeTextChangedAsync()
    {
        // Bounds are inclusive: with minimum 4 and maximum 8, "123" is invalid, "1234" is valid
        // and nine digits is invalid.
        IsPinCodeTextLengthValid = IsPinCodeValidLength();
    }

    [RelayCommand(CanExecute = nameof(CanAuthenticate))]
    public async Task AuthenticateAsync(object viewObject)
    {
        TokenHelper tokenHelper = new(ActiveTokenInfo.Token, logger);
        try
        {
            var errorMessage = tokenHelper.LoginToToken(pinTypeAuthentication, pinCodeEntryValue);
            PinErrorMessage = string.IsNullOrEmpty(errorMessage) ? string.Empty : errorMessage;
            PinHasErrors = string.IsNullOrEmpty(PinErrorMessage) == false;

            // The PIN is wiped immediately after the login attempt, whatever the outcome; clearing
            // the text also resets the length validation.
            pinCodeEntryValue.Clear();
            PinCodeEntryTextValue = string.Empty;
            // Any non-null message from LoginToToken counts as a failed login.
            if(errorMessage is not null)
            {
                // After a wrong PIN, a token that now reports the PIN as blocked is sent to the
                // unblock flow instead of being retried.
                if(activeTokenInfo.Token.IsPinBlocked(pinTypeAuthentication))
                {
                    // Raise the unblock pin view
                    NavigationParameters navParams = new("activeTokenInfo", activeTokenInfo);
                    await GotoPage("UnblockPin1Page", navParams.GetParameters(), false);
                }
                else
                {
                    if (viewObject is PinCodeEntryView pinCodeEntryView)
                    {
                        try
                        {
                            // Focus errors are swallowed so that a refocus problem does not turn a
                            // wrong-PIN result into an authentication failure.
                            pinCodeEntryView?.SetFocus();
                        }
                        catch
                        { 
                            // do Nothing.
                        }
                    }
                }
            }
            else
            {
                IsBusy = true;
                // The processing page is bound to this view model, so every message state set
                // below appears on that page.
                await Shell.Current.Navigation.PushAsync(new AuthenticationProcessingPage(this));
                // Without internet access the flow stops at GenericNoNetworkConnection, whose
                // button runs RestartFlowCommand.
                if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
                {
                    IsBusy = false;
                    SetMessageState(GenericMessageState.GenericNoNetworkConnection, TransactionId);
                    return;
                }
                bool authenticationResult = await PerformAuthenticationAsync();
                IsBusy = false;
                if (authenticationResult)
                {
                    finalizeAuthentication();
                }
                else
                {
                    SetMessageState(canSwitchEnvironments ? GenericMessageState.AuthOrSignFailedSwitchEnvironment
                                                          : GenericMessageState.AuthOrSignFailed,
                                    TransactionId);
                }
            }
        }
        catch(Exception ex)
        {
            // Any exception from login, navigation or completion ends in the plain failure state,
            // never the environment-switch variant.
            logger.LogError(ex, "Error while performing authentication");
            SetMessageState(GenericMessageState.AuthOrSignFailed, TransactionId);
        }
        finally
        {
            // Runs on every path, including after navigating to the unblock page. Logout always
            // happens, and Authenticate stays disabled until a new PIN is typed.
            IsBusy = false;
            autoStartToken = string.Empty;
            tokenHelper.LogoutFromToken();
            IsPinCodeTextLengthValid = false;
        }
    }

    private bool CanAuthenticate()
    {
        return IsPinCodeTextLengthValid;
    }

    [RelayCommand]
    public async Task CancelProcessingAsync()
    {
        try
        {
            autoStartToken = string.Empty;
            // The cancel result is only logged; the local transaction state is cleared either way.
            var cancelResult = await authenticationService.CancelAuthRequestAsync();
            logger.LogDebug("Transaction cancelled by the user. Cancel operation was {modifier} successful. TransactionId/correlationId: {id}",
                                cancelResult ? "" : "NOT ", TransactionId);
            Common.Api.ApiHandler.CurrentTransactionId = string.Empty;
            TransactionId = string.Empty;

            if (IsBusy && cancellationTokenSource.IsCancellationRequested == false)
            {
                cancellationTokenSource.Cancel();
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Exception occurred during the Cancel transaction. Exception");
        }
        finally
        {
            // Runs even if the cancel call threw, so the view always returns to root and the
            // application is hidden.
            finalizeAuthentication();
        }
    }

    [RelayCommand]
    public async Task ReturnToMain()
    {
        await Shell.Current.Navigation.PopToRootAsync();
    }

    [RelayCommand]
    private async Task RestartFlowAsync()
    {
        // Reinitializing resets the message state to None, which rebinds the primary button to
        // Authenticate, before the processing page is popped.
        await InitializeAsync();
        await Shell.Current.Navigation.PopAsync();
    }

    [RelayCommand]
    public async Task<bool> AppSwitch()
    {
        var app = (App)Application.Current;

        // The switched flag is consumed here and reset, so later calls return false until the app
        // is launched from another app again.
        if (app?.HasBeenSwitchedFromOtherApp ?? false)
        {
            jalvetorUrlParams = app.JalvetorUrl;
            app.HasBeenSwitchedFromOtherApp = false;
            autoStartToken = jalvetorUrlParams.AutoStartToken;

            return true;
        }

        return false;
    }

    private async Task InitializeAsync()
    {
        var pinLengths = await preferencesService.GetPinCodeLengthsAsync();
        MinPinLength = pinLengths.minPinLength;
        MaxPinLength = pinLengths.maxPinLength;

        PinHasErrors = false;
        IsPinCodeTextLengthValid = false;
        IsBusy = false;
        // This sets the button to Authenticate; for a sign request the text is then overwritten
        // with Sign further down.
        SetMessageState(GenericMessageState.None);

        canSwitchEnvironments = await preferencesService.GetMenuEnvironmentSwitcherStateAsync();

        authExtensions = authenticationService.GetAuthSessionExtensions();
        transactionId = authenticationService.GetTransactionId();

        // Only the first extension is read, and an empty array throws here. A non-matching type
        // casts to null, which leaves both texts empty and selects the authentication labels.
        var oobAuthSignExtensionRequest = authExtensions[0] as OobAuthSignExtensionRequest;
        AuthSignOrganizationText = oobAuthSignExtensionRequest?.Name ?? string.Empty;
        AuthSignMessageText = oobAuthSignExtensionRequest?.Message ?? string.Empty;

        if (oobAuthSignExtensionRequest is OobSignExtensionRequest)
        {
            AuthSignOrganizationHeader = Resources.Languages.App.Signature_OrganisationLabel;
            AuthSignMessageHeader = Resources.Languages.App.Signature_SignMessageLabel;
            PrimaryButtonText = Resources.Languages.App.Authentication_Sign;
        }
        else
        {
            AuthSignOrganizationHeader = Resources.Languages.App.Authentication_OrganisationLabel;
            // The message header is shown only when there is message text to go with it.
            AuthSignMessageHeader = string.IsNullOrEmpty(AuthSignMessageText) == false ?
                Resources.Languages.App.Authentication_AuthMessageLabel : string.Empty;
            PrimaryButtonText = Resources.Languages.App.Authentication_Authenticate;
        }

    }


    private bool IsPinCodeValidLength() =>
        PinCodeEntryTextValue.Length >= MinPinLength && PinCodeEntryTextValue.Length <= MaxPinLength;

    private async Task<bool> PerformAuthenticationAsync()
    {
        try
        {
            logger.LogDebug("Attempting to complete the authentication request with transactionId/correlationId: {id}", TransactionId);
            // The helper pairs the token with the ordered certificate so the service can have the
            // request signed by that certificate's key.
            var signatureHelper = new TokenSignatureHelper(ActiveTokenInfo.Token, orderedCertificate);
            var cts = new CancellationTokenSource();
            AuthenticationSessionResult sessionResult = await authenticationService.CompleteAuthRequestAsync(orderedCertificate, signatureHelper, cts.Token);
            logger.LogDebug("CompleteAuthRequestAsync completed, result code = {result}. TransactionId/correlationId: {id}", sessionResult.ToString(), TransactionId);
            // Only SessionCompleted counts as success; every other result, or any exception,
            // yields false.
            return sessionResult == AuthenticationSessionResult.SessionCompleted;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Exception occurred during the Cancel transaction. TransactionId/correlationId: {id}", TransactionId);
            return false;
        }
    }

    private void finalizeAuthentication()
    {
        IsBusy = false;
        // The transaction id is cleared both in the shared ApiHandler and locally, before
        // navigating to root and hiding the app.
        Common.Api.ApiHandler.CurrentTransactionId = string.Empty;
        TransactionId = string.Empty;
        autoStartToken = string.Empty;

        NavigatePopToRootAsync();
        trayService.HideApplication();
    }

    private void SetMessageState(GenericMessageState messageState, string messageFooter = "")
    {
        // The footer is overwritten only by a non-empty value, so a call with the default keeps
        // the previous footer text.
        if (string.IsNullOrEmpty(messageFooter) is false)
        {
            CurrentMessageStateFooterText = messageFooter;
        }

        CurrentMessageState = messageState;
        // A state without a case here leaves the button text and command unchanged.
        switch (messageState)
        {
            case GenericMessageState.None:
            {
                PrimaryButtonText = Resources.Languages.App.Authentication_Authenticate;
                PrimaryButtonCommand = AuthenticateCommand;
                break;
            }
            case GenericMessageState.GenericNoNetworkConnection:
            {
                PrimaryButtonText = Resources.Languages.App.Common_NoNetworkConnection_Button;
                PrimaryButtonCommand = RestartFlowCommand;
                break;
            }
            case GenericMessageState.AuthOrSignFailed:
            case GenericMessageState.AuthOrSignFailedSwitchEnvironment:
            case GenericMessageState.AuthenticationTimeoutTransaction:
            {
                PrimaryButtonText = Resources.Languages.App.Authentication_Failed_ButtonText;
                PrimaryButtonCommand = ReturnToMainCommand;
                break;
            }
        }
    }
}
