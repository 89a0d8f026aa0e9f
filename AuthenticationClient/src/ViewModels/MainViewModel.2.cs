using AuthenticationClient.Helpers;
using AuthenticationClient.Helpers.Enums;
using AuthenticationClient.Helpers.Messages;
using AuthenticationClient.Helpers.Resources;
using AuthenticationClient.Services.Interfaces;
using CommunityToolkit.Mvvm.Input;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using System.Timers;
using Configurations = AuthenticationClient.Helpers.Resources.Configurations;
using CommonConstants = Tokens.Constants.CommonConstants;
using Tokens.Models;
using Tokens.Constants;
using Tokens.Logging;
using Timer = System.Timers.Timer;

namespace AuthenticationClient.ViewModels;

/// <summary>
/// Main View Model. The view model behind the application main window.
/// </summary>
public partial class MainViewModel : BaseViewModel,
IRecipient<AppLinkRequestReceivedMessage>,
IRecipient<AppReloadMessage>,
IRecipient<AppActiveTokenChangedMessage>
{

    #region properties

    /// <summary>
    /// Session variable to hold transaction id
    /// </summary>
    public string TransactionId { set => _settingsService.TransientTransactionId = value; }

    /// <summary>
    /// Connected tokens.
    /// </summary>
    [ObservableProperty, ExcludeFromCodeCoverage]
    private List<TokenInfo> _connectedTokens;
    /// <summary>
    /// Active token information.
    /// </summary>
    [ObservableProperty, ExcludeFromCodeCoverage]
    private TokenInfo _activeTokenInfo;

    /// <summary>
    /// Current message state for displaying footer
    /// </summary>
    [ObservableProperty, ExcludeFromCodeCoverage]
    private GenericMessageState _currentMessageState;

    /// <summary>
    /// Current message state footer text for displaying footer
    /// </summary>
    [ObservableProperty, ExcludeFromCodeCoverage]
    private string _currentMessageStateFooterText;

    /// <summary>
    /// Current status for which the main message is displayed
    /// </summary>
    [ObservableProperty, ExcludeFromCodeCoverage]
    private string _currentStatusText;

    /// <summary>
    /// Wether the current highlight message is critical
    /// </summary>
    [ObservableProperty, ExcludeFromCodeCoverage]
    private bool _isErrorCritical;

    /// <summary>
    /// Button text
    /// </summary>
    [ObservableProperty, ExcludeFromCodeCoverage]
    private string _primaryButtonText;

    /// <summary>
    /// Button Command
    /// </summary>
    [ObservableProperty, ExcludeFromCodeCoverage]
    private IRelayCommand _primaryButtonCommand;

    /// <summary>
    /// Do Not Show Days To Expire
    /// </summary>
    [ObservableProperty, ExcludeFromCodeCoverage]
    private bool _doNotShowDaysToExpire;
    #endregion

    /// <summary>
    /// Handles a change of the active token.
    /// </summary>
    /// <param name="message">The received message.</param>
    public void Receive(AppActiveTokenChangedMessage message)
    {
        ActiveTokenInfo = _appSessionService.ConnectedToken;
        SetCurrentStatusText();
    }

    /// <summary>
    /// Handles a received app link request.
    /// </summary>
    /// <param name="message">The received message.</param>
    public void Receive(AppLinkRequestReceivedMessage message)
    {
        SetCurrentStatusText();
    }

    /// <summary>
    /// Handles an application reload.
    /// </summary>
    /// <param name="message">The received message.</param>
    public void Receive(AppReloadMessage message)
    {
        Initialize();
    }

    /// <summary>
    /// Promises the analyzer that ActiveTokenInfo is set after this call, although the session
    /// service may still hand back null.
    /// </summary>
    [MemberNotNull(nameof(ActiveTokenInfo))]
    private void Initialize()
    {
        ActiveTokenInfo = _appSessionService.ConnectedToken;
        // Starts with an empty list, so until the list is refilled the count-based branches in
        // SetCurrentStatusText fall to the no-token text.
        ConnectedTokens = new List<TokenInfo>();
        SetCurrentStatusText();
    }

    ///<summary>
    /// Sets Current top, footer message for app.
    ///</summary>
    private void SetCurrentStatusText()
    {
        // If Request or Response has error, show footer error message
        if (_messageState == GenericMessageState.Error && string.IsNullOrWhiteSpace(_messageFooter) == false)
            SetMessageState(GenericMessageState.Error, _messageFooter ?? "");

        // No active token: the button and text depend on how many cards are connected; a
        // successful message state suppresses the connect prompts and falls through to the
        // no-token text.
        if (ActiveTokenInfo == default!)
        {
            DoNotShowDaysToExpire = true;

            // Exactly one card and no success state: offer a direct connect of that card.
            if (ConnectedTokens.Count == 1 && _messageState != GenericMessageState.Success)
            {
                PrimaryButtonCommand = new AsyncRelayCommand(ConnectSingleToken);
                // The reader name is shown only when no critical message is present and the name
                // is not blank; otherwise the generic password prompt is used.
                CurrentStatusText = (_isMessageCritical == false) && string.IsNullOrWhiteSpace(_connectedToken?.CardReaderFriendlyName) == false
                    ? ConnectSingleTokenMessageAndCardReaderFriendlyName(_connectedToken?.CardReaderFriendlyName ?? "")
                    : EnterPasswwordFor_ConnectSingleTokenMessage();
                PrimaryButtonText = "Connect";

                return;
            }

            // Two or more cards open the selection flow, except when the first listed card is a
            // TrustedUsb token, which falls through to the no-token text.
            if (ConnectedTokens.Count >= 2 && _connectedTokens?[0]?.TokenType != TokenType.TrustedUsb && _messageState != GenericMessageState.Success)
            {
                this.PrimaryButtonCommand = new AsyncRelayCommand(LaunchSelectToken);
                this.CurrentStatusText = _isMessageCritical == false ? UserMessages.MultipleTokensConnectedHighlightText : "";
                this.PrimaryButtonText = "Enter password for...";

                return;
            }

            //no token
            CurrentStatusText = NoTokenTextOrDefaultTextIfNotCritical();
            return;
        }
        else
        {
            var daysToExpire = ActiveTokenInfo?.DaysToExpire;

            // The null check matters because a lifted comparison with null is false; a token with
            // unknown expiry gets the normal connected text instead of a warning.
            if (daysToExpire <= CommonConstants.CERTIFICATE_EXPIRY_WARNING_DAYS && daysToExpire != null)
            {
                // Below 1 day the certificates count as expired; under 30 days and up to the
                // warning limit use different wording, e.g. 12 days gives the "replacing the
                // smartcard or" text with 12 filled in.
                var daysToExpireWarningMessage = ActiveTokenInfo?.DaysToExpire switch
                {
                    < 1 => CertificateIssueMessages.SmartcardFunctionalityMightDecreaseDueToExpiredCertificates,
                    < 30 => string.Format(CertificateIssueMessages.PleaseConsiderReplacingTheSmartcardOr, ActiveTokenInfo?.DaysToExpire),
                    _ => string.Format(CertificateIssueMessages.PleaseConsiderReplacingTheSmartcardOppening, ActiveTokenInfo?.DaysToExpire)
                };
                CurrentStatusText = daysToExpireWarningMessage;
            }

            else
            {
                CurrentStatusText = UserMessages.TokensConnectedNoErrorsHighlightText;
                // With an active token and two or more cards connected, the button offers
                // switching to another card; with a single card the previous button command and
                // text are left as they were.
                if (ConnectedTokens.Count >= 2)
                {
                    this.PrimaryButtonCommand = new AsyncRelayCommand(LaunchSelectToken);
                    this.PrimaryButtonText = "Connect another token...";
                    this.DoNotShowDaysToExpire = false;
                    return;
                }
                this.DoNotShowDaysToExpire = false;

            }
        }
    }

    /// <summary>
    /// Critical messages blank the main text so only the error stays visible.
    /// </summary>
    string NoTokenTextOrDefaultTextIfNotCritical() => _isMessageCritical ? "" : UserMessages.NoTokensConnectedHighlighText;

    private void CardManagementService_TokensChanged(object? sender, EventArgs eventArguments)
    {
        SetCurrentStatusText();
    }

    /// <summary>
    /// Displays notification of type <c>state</c>.
    /// </summary>
    /// <param name="state">The specified state.</param>
    private void DisplayNotification(GenericMessageState state)
    {
        SetMessageState(state);
    }

    private void SetMessageState(GenericMessageState messageState, string messageFooter = "")
    {
        // The default state value is ignored, so the footer keeps its previous state and text.
        if (messageState == default)
        {
            return;
        }
        this.CurrentMessageState = messageState;
        this.CurrentMessageStateFooterText = messageFooter;
    }


    async Task ConnectSingleToken()
    {
        await LoginFromAnotherSingleTokenAvailable();

        // A still-missing active token after the connect attempt means it did not succeed: the
        // transaction is stopped and the connect button is rebuilt so the user can retry.
        if(ActiveTokenInfo == null)
        {
            _authenticationService.TransactionStop();
            PrimaryButtonCommand = new AsyncRelayCommand(ConnectSingleToken);
            CurrentStatusText = (_isMessageCritical == false) && string.IsNullOrWhiteSpace(_connectedToken?.CardReaderFriendlyName) == false
                    ? ConnectSingleTokenMessageAndCardReaderFriendlyName(_connectedToken?.CardReaderFriendlyName ?? "")
                    : EnterPasswwordFor_ConnectSingleTokenMessage();
        }

    }

}
