/*
 * Drives the main screen of a card-token authentication client. PerformFocusedTasksAsync runs a
 * fixed chain of steps: client state, configuration, client version, token reload and active-token
 * handling. It stops at the first step that fails, and each failure calls SetMessageState, which
 * sets the bound message properties and the primary button. Token changes raised by the card
 * management service rerun only the token steps on a worker task, one run at a time through an
 * auto-reset event. Messenger messages trigger full reloads, active-token changes and app-switch
 * handling. Per-token state (autoStartToken and the last-seen serials for messages and expiry
 * notices) decides whether navigation to registration, PIN unblock, messages or authentication
 * pages happens.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography.X509Certificates;
using AuthenticationClient.Helpers;
using AuthenticationClient.Helpers.Controls;
using AuthenticationClient.Helpers.Messages;
using AuthenticationClient.Models;
using AuthenticationClient.Services;
using AuthenticationClient.Views;
using AuthenticationClient.Views.Settings;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Common.Api;
using Common.Helpers;
using Common.Models;
using Common.Models.Api;
using Common.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Networking;
using Tokens.Implementations;
using Tokens.Models;
using Tokens.Services;
using AppResources = AuthenticationClient.Resources.Languages.App;

namespace AuthenticationClient.ViewModels
{
    public partial class MainViewModel : BaseViewModel,
        IRecipient<AppLinkRequestReceivedMessage>,
        IRecipient<AppReloadMessage>,
        IRecipient<AppActiveTokenChangedMessage>
    {
        /// <summary>
        /// Tokens found by the last reload. ReloadTokensAsync assigns a new list through the
        /// property, which raises IsTokenAvailable. GetConnectedTokensAsync fills the backing field
        /// directly while it builds the list, so no change notification fires until that
        /// assignment.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsTokenAvailable))]
        private List<TokenInfo> connectedTokens;

        /// <summary>
        /// Token the screen works with, or null when no token is connected. ReloadTokensAsync picks
        /// it by the previous serial number, and an AppActiveTokenChangedMessage sets it directly.
        /// Many private methods read the backing field rather than the property.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsTokenAvailable))]
        private TokenInfo activeTokenInfo;

        /// <summary>
        /// Selects which message the view shows: None hides the message view, and
        /// CredentialExpiresSoon also shows the days-to-expire part. Only SetMessageState writes
        /// it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsMessageViewVisible))]
        [NotifyPropertyChangedFor(nameof(IsMessageViewHidden))]
        [NotifyPropertyChangedFor(nameof(IsDaysToExpireStateVisible))]
        private GenericMessageState currentMessageState;

        /// <summary>
        /// Set only when SetMessageState receives a non-empty footer. An earlier footer, such as a
        /// server URL, therefore stays in place until another non-empty footer replaces it.
        /// </summary>
        [ObservableProperty]
        private string currentMessageStateFooterText;

        /// <summary>
        /// Written by SetCurrentStatusText from IsBusy and IsTokenAvailable. Most error states in
        /// SetMessageState clear it to an empty string.
        /// </summary>
        [ObservableProperty]
        private string currentStatusText;

        /// <summary>
        /// SetMessageState sets this to true for state, configuration, version, server and
        /// registration failures, and to false for None and the card and credential notices.
        /// AuthFailedChangeEnvironment leaves its previous value.
        /// </summary>
        [ObservableProperty]
        private bool isErrorCritical;

        /// <summary>
        /// Raw transaction id; the TransactionId getter wraps it in the localized format string.
        /// </summary>
        private string transactionId = string.Empty;

        /// <summary>
        /// Label for the message view's button. SetMessageState empties it for states that have no
        /// labelled action.
        /// </summary>
        [ObservableProperty]
        private string primaryButtonText = string.Empty;

        /// <summary>
        /// Command run by the message view's button. SetMessageState points it at
        /// ReloadClientCommand for most states and at SaveCertificateAboutToExpireCommand for the
        /// expiry notice. States that do not assign it, None included, keep the previous command.
        /// </summary>
        [ObservableProperty]
        private IRelayCommand primaryButtonCommand;

        /// <summary>
        /// User's choice on the expiry notice. When it is true, SaveCertificateAboutToExpireAsync
        /// adds the active token's serial to the saved set of hidden expiring tokens.
        /// </summary>
        [ObservableProperty]
        public bool doNotShowDaysToExpire;

        /// <summary>
        /// Set to true while the message handlers and the TokensChanged handler pop navigation back
        /// to the root page. The three Receive handlers set it back to false once their work
        /// completes.
        /// </summary>
        public bool IsAutomaticallyRedirecting;

        /// <summary>
        /// A null list makes the lifted comparison null, which counts as false, so both a null list
        /// and an empty list mean no token.
        /// </summary>
        public bool IsTokenAvailable => ConnectedTokens?.Count > 0;

        public bool IsMessageViewVisible => CurrentMessageState != GenericMessageState.None;

        public bool IsMessageViewHidden => !IsMessageViewVisible;

        public bool IsDaysToExpireStateVisible => CurrentMessageState == GenericMessageState.CredentialExpiresSoon;

        /// <summary>
        /// Injected services are kept for the lifetime of the view model; the constructor assigns
        /// the ones used below.
        /// </summary>
        private readonly ISampleSharedService sampleSharedService;
        private readonly ISamplePlatformService samplePlatformService;
        /// <summary>
        /// Supplies configuration retrieval, version checks, user messages and the trust list that
        /// AppReloadMessage clears.
        /// </summary>
        private readonly IConfigurationService configurationService;
        private readonly IPreferencesService preferencesService;
        /// <summary>
        /// Source of readers and tokens, and of the TokensChanged event that Initialize subscribes
        /// to.
        /// </summary>
        private readonly ICardManagementService cardManagementService;
        private readonly ICertificateService certificateService;
        private readonly IAuthenticationService authenticationService;
        private readonly ILocalConfigurationService localConfigurationService;
        private readonly ILogger logger;
        /// <summary>
        /// Only its AppSwitchCommand is used here, and it runs just before the authentication page
        /// is opened.
        /// </summary>
        private readonly AuthenticationViewModel authenticationViewModel;
        /// <summary>
        /// Refreshed by every ReloadTokensAsync call, with GetAvailableReaders(false).
        /// </summary>
        private List<ReaderInfo> availableReaders;

        /// <summary>
        /// Copied from the App's link data by HasAppBeenSwitched. While it is non-empty,
        /// ProcessActiveTokenAsync starts app switching. PerformAppSwitchingAsync clears it after
        /// it opens the authentication page, and CheckIfPendingRequestExistsAsync clears it when no
        /// session is found.
        /// </summary>
        private string autoStartToken = string.Empty;
        /// <summary>
        /// Filtered messages from the last CheckForUserMessagesAsync call, passed to
        /// ShowMessagesPage.
        /// </summary>
        private List<UserMessage> userMessages;
        private UserMessageHelper userMessageHelper = null;
        /// <summary>
        /// Serial of the token messages were last fetched for; a matching serial skips the fetch.
        /// For example, with token A the messages are fetched, a reload with A skips them,
        /// switching to B fetches again, and switching back to A fetches once more.
        /// </summary>
        private string userMessagesLastTokenId = string.Empty;
        /// <summary>
        /// Serial of the token the expiry notice was last evaluated for.
        /// CheckHiddenExpiringTokenIdsAsync treats a repeat of this serial as hidden, so the notice
        /// shows at most once per change of active token.
        /// </summary>
        private string userDaysToExpireLastTokenId = string.Empty;

        /// <summary>
        /// True only when Initialize returned without throwing. While it is false,
        /// DetermineClientState stops every run with UnknownError.
        /// </summary>
        private bool isInitialized;
        /// <summary>
        /// Runs card reloads one at a time: signalled while no reload runs. A TokensChanged handler
        /// takes the signal (the event resets itself) and its reload sets it again when it ends.
        /// </summary>
        private readonly EventWaitHandle cardProcessingWaitHandle = new AutoResetEvent(true);
        /// <summary>
        /// Set after the first PerformFocusedTasksAsync run that passes every step. Until then,
        /// AppLinkRequestReceivedMessage is ignored.
        /// </summary>
        private bool focusedTasksPerformedFirstTime;
        /// <summary>
        /// True while a TokensChanged reload runs; it is read only to log that a handler is
        /// waiting. The ordering itself comes from cardProcessingWaitHandle.
        /// </summary>
        private bool isProcessingCard;

        #region Properties
        /// <summary>
        /// The getter returns the raw id inside the localized format, or an empty string when there
        /// is no id. The setter stores the raw value and raises PropertyChanged for TransactionId.
        /// </summary>
        public string TransactionId
        {
            get
            {
                if (!string.IsNullOrEmpty(transactionId))
                {
                    return string.Format(AppResources.Generic_TransactionId_Format, transactionId);
                }

                return string.Empty;
            }

            set => SetProperty(ref transactionId, value);
        }
        #endregion // Properties

        /// <summary>
        /// Stores the services and builds the message helper, then runs Initialize. An exception
        /// there is logged and leaves isInitialized false instead of escaping the constructor, so
        /// the next run reports UnknownError. Because Initialize subscribes to the event and
        /// registers for messages only after initializing the card service, a throw there leaves
        /// those registrations undone.
        /// </summary>
        [SuppressMessage("Maintainability", "Code Documentation: Must have valid XML documentation summary for element", Justification = "Better readability as it will created documentation that ppl using it doesn't ever need to know about")]
        public MainViewModel(IConfigurationService configurationService,
            ICardManagementService cardManagementService,
            IPreferencesService preferencesService,
            ICertificateService certificateService,
            IAuthenticationService authenticationService,
            ILocalConfigurationService localConfigurationService,
            ILogger logger,
            AuthenticationViewModel authenticationViewModel,
            IMenuService menuService)
            : base(menuService)
        {
            this.configurationService = configurationService;
            this.preferencesService = preferencesService;
            this.cardManagementService = cardManagementService;
            this.certificateService = certificateService;
            this.authenticationService = authenticationService;
            this.localConfigurationService = localConfigurationService;
            this.logger = logger;
            this.authenticationViewModel = authenticationViewModel;

            this.userMessageHelper = new UserMessageHelper(preferencesService);

            try
            {
                Initialize();
                isInitialized = true;
            }
            catch (Exception exception)
            {
                this.logger.LogError(exception, "Error during MainModel initialization ({eventAppInit})", Sample.Log.Event.APP_INIT);
                isInitialized = false;
            }
        }

        /// <summary>
        /// Runs the whole PerformFocusedTasksAsync chain; the RelayCommand generator exposes it as
        /// ReloadClientCommand, which SetMessageState binds to retry buttons. The token source is
        /// never cancelled in this method, so the run always goes to completion.
        /// </summary>
        [RelayCommand]
        public async Task ReloadClientAsync()
        {
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            CancellationToken cancellationToken = cancellationTokenSource.Token;

            await PerformFocusedTasksAsync(cancellationToken);
        }

        /// <summary>
        /// Passes the active token and the connected token list, read from the backing fields at
        /// call time, to SettingsPage as navigation parameters.
        /// </summary>
        [RelayCommand]
        public async Task ShowSettingsAsync()
        {
            NavigationParameters parameters = new NavigationParameters("activeTokenInfo", activeTokenInfo);
            parameters.AddParameter("connectedTokens", connectedTokens);
            await this.GotoPage("SettingsPage", parameters.GetParameters());
        }

        /// <summary>
        /// Navigates through Shell, using the page class name as the route.
        /// </summary>
        [RelayCommand]
        public async Task ShowAboutAsync()
        {
            await Shell.Current.GoToAsync(nameof(AboutJalvetorPage));
        }

        /// <summary>
        /// Bound to the expiry notice's button. With the checkbox set, the active serial is added
        /// to the saved hidden set, where a HashSet ignores a duplicate. The reload that follows
        /// does not show the notice again for the same token anyway, because
        /// userDaysToExpireLastTokenId already holds that serial. The saved set keeps the notice
        /// hidden after another token has been active in between.
        /// </summary>
        [RelayCommand]
        public async Task SaveCertificateAboutToExpireAsync()
        {
            if (DoNotShowDaysToExpire)
            {
                HashSet<string> tokenIds = await preferencesService.GetHiddenExpiringTokenIdsAsync();
                tokenIds.Add(this.activeTokenInfo.TokenSerialNumber);

                await preferencesService.SetHiddenExpiringTokenIdsAsync(tokenIds);
            }

            await ReloadClientAsync();
        }

        #region Public funcnions

        /// <summary>
        /// Runs the steps in order and stops at the first one that returns false. That step has
        /// already set a message state, so this method only clears IsBusy. The client state check
        /// comes first and makes no network call; tokens are reloaded only after configuration and
        /// version succeed. The first-run flag and app switching are reached only when every step
        /// passes.
        /// </summary>
        public async Task PerformFocusedTasksAsync(CancellationToken cancellationToken)
        {
            IsBusy = true;
            // IsBusy is already true here, so the status reads as processing.
            SetCurrentStatusText();

            if (!DetermineClientState())
            {

                IsBusy = false;
                return;
            }

            if (!await DetermineClientConfigurationAsync(cancellationToken))
            {
                IsBusy = false;
                return;
            }

            if (!await CheckClientVersionsAsync(cancellationToken))
            {
                IsBusy = false;
                return;
            }

            if (!await ReloadTokensAsync(cancellationToken))
            {
                IsBusy = false;
                return;
            }

            if (!await ProcessActiveTokenAsync(cancellationToken))
            {
                IsBusy = false;
                return;
            }

            IsBusy = false;
            SetCurrentStatusText();

            // From this point on, AppLinkRequestReceivedMessage is handled instead of ignored.
            focusedTasksPerformedFirstTime = true;

            // On the first run after launch from another app, ProcessActiveTokenAsync saw an empty
            // autoStartToken. HasAppBeenSwitched copies it from the App here, and switching
            // happens at this point. When switching finds no matching credential, the token stays
            // set, and the next ProcessActiveTokenAsync tries again.
            if (HasAppBeenSwitched() && ActiveTokenInfo != null)
            {
                await PerformAppSwitchingAsync(cancellationToken);
            }
        }
        #endregion

        #region Private functions

        /// <summary>
        /// The debug-mode preference is applied on a thread-pool task that is not awaited, so it
        /// takes effect some time after this method returns. The card service is initialized only
        /// if it is not already. The weak-reference messenger keeps no strong reference to this
        /// view model.
        /// </summary>
        void Initialize()
        {
            Task.Run(async () =>
            {
                LoggerHelper.ToggleDebugMode(await preferencesService.GetDebugginModeEnabledAsync());
            });

            if (!this.cardManagementService.IsInitialized)
            {
                this.cardManagementService.Initialize();
            }

            // The handler runs on whichever thread the card service raises the event on, and it
            // blocks that thread while an earlier reload is still running.
            this.cardManagementService.TokensChanged += CardManagementService_TokensChanged;

            WeakReferenceMessenger.Default.Register<AppActiveTokenChangedMessage>(this);
            WeakReferenceMessenger.Default.Register<AppLinkRequestReceivedMessage>(this);
            WeakReferenceMessenger.Default.Register<AppReloadMessage>(this);
        }

        /// <summary>
        /// Busy wins over token presence. Callers must change IsBusy before calling it, because it
        /// reads the current value.
        /// </summary>
        private void SetCurrentStatusText()
        {
            if (IsBusy)
            {
                this.CurrentStatusText = AppResources.Main_ProcessingText;
            }
            else if (IsTokenAvailable)
            {
                this.CurrentStatusText = AppResources.Main_ClientReady;
            }
            else
            {
                this.CurrentStatusText = AppResources.Main_InsertCard;
            }
        }

        /// <summary>
        /// Navigation is marshalled to the main thread. The property is assigned, so the main
        /// screen shows the chosen card. The next reload keeps
        /// this token selected because it looks tokens up by serial.
        /// </summary>
        public void Receive(AppActiveTokenChangedMessage message)
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                IsAutomaticallyRedirecting = true;
                await this.NavigatePopToRootAsync();

                this.logger.LogDebug("MainViewModel: received a {message}, refreshing data and updating activeToken", nameof(AppActiveTokenChangedMessage));
                this.ActiveTokenInfo = message.GetSelectedToken();

                IsAutomaticallyRedirecting = false;
            });
        }

        /// <summary>
        /// Ignored until a full run has completed, because that run is what reads the autostart
        /// token through HasAppBeenSwitched at its end. The handler pops to the root page on the UI
        /// dispatcher and then runs the whole chain.
        /// </summary>
        public void Receive(AppLinkRequestReceivedMessage message)
        {
            if (!focusedTasksPerformedFirstTime)
            {
                logger.LogDebug("App switching requested but app has not been properly initialized. App switch not performed in response to {messageName}", nameof(AppLinkRequestReceivedMessage));
                return;
            }

            Application.Current.Dispatcher.Dispatch(async () =>
            {
                IsAutomaticallyRedirecting = true;
                await this.NavigatePopToRootAsync();

                this.logger.LogDebug("MainViewModel: received {messageName}, refreshing data and processing the autostarttoken", nameof(AppLinkRequestReceivedMessage));

                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                CancellationToken cancellationToken = cancellationTokenSource.Token;

                await this.PerformFocusedTasksAsync(cancellationToken);

                IsAutomaticallyRedirecting = false;

            });
        }

        /// <summary>
        /// Pops to the root page without animation when Shell's current page is not exactly
        /// MainPage. It then clears the configuration service's trust list before the full reload,
        /// so the reload runs after both.
        /// </summary>
        public void Receive(AppReloadMessage message)
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                IsAutomaticallyRedirecting = true;

                if (Shell.Current.CurrentPage.GetType() != typeof(MainPage))
                {
                    await Shell.Current.Navigation.PopToRootAsync(false);
                }

                configurationService.ClearTrustList();
                await this.ReloadClientAsync();

                IsAutomaticallyRedirecting = false;
            });
        }

        /// <summary>
        /// ValidateOk and ConfigurationUnchanged continue. ValidateNotOk stops with
        /// AppCantValidateConfiguration. Any other result code falls back to the freshness of the
        /// cached configuration.
        /// </summary>
        private async Task<bool> DetermineClientConfigurationAsync(CancellationToken cancellationToken)
        {
            try
            {
                GetConfigurationResult getConfigurationResult = await configurationService.GetConfigurationAsync();
                this.logger.LogDebug("Result of {method}: {resultCode}", nameof(configurationService.GetConfigurationAsync), getConfigurationResult.ResultCode);

                // Configuration fetched successfully or has not changed since last check
                if (getConfigurationResult.ResultCode == GetConfigurationResultCode.ValidateOk || getConfigurationResult.ResultCode == GetConfigurationResultCode.ConfigurationUnchanged)
                {
                    return true;
                }

                // The configuration has changed compared to the locally cached one
                if (getConfigurationResult.ResultCode == GetConfigurationResultCode.ValidateNotOk)
                {
                    this.SetMessageState(GenericMessageState.AppCantValidateConfiguration);
                    return false;
                }

                // Couldn't get configuration, let's check cached
                // and retry if not valid
                if (!await CachedConfigurationIsValidAsync())
                {
                    this.SetMessageState(GenericMessageState.AppCantGetConfiguration);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception shows AppCantGetConfiguration without consulting the cached
                // configuration. The reason tuple from ApiHandler is used only for the log text.
                this.SetMessageState(GenericMessageState.AppCantGetConfiguration);

                (ApiHandler.ApiExceptionReason reason, string reasonMessage, string _) = ApiHandler.GetExceptionReason(ex);
                this.logger.LogError(ex, "Get Configuration: It was not possible to perform the action as requested ({eventGetConfig}). {reasonMessage}", Sample.Log.Event.APP_GET_CONFIGURATION, reasonMessage);
                return false;
            }
        }

        /// <summary>
        /// A stored time equal to DateTime.MinValue means the configuration has never been
        /// retrieved. The age check uses a strict greater-than against DateTime.Now. For example,
        /// if it was retrieved one hour ago with a two-hour lifetime, it is valid; with a lifetime
        /// of exactly one hour it is still valid; and 61 minutes with a one-hour lifetime is
        /// invalid.
        /// </summary>
        private async Task<bool> CachedConfigurationIsValidAsync()
        {
            DateTime lastRetreivedDatetime = await preferencesService.GetConfigurationLastRetrievalDatetimeAsync();
            if (lastRetreivedDatetime == DateTime.MinValue)
            {
                return false;
            }

            TimeSpan configurationExpirationTimespan = await preferencesService.GetConfigurationExpirationTimespanAsync();
            if (DateTime.Now - lastRetreivedDatetime > configurationExpirationTimespan)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks the result code first, then the OS flag, then the app flag, and the first failure
        /// decides the message. If both the OS and the app are disallowed, AppInvalidOsVersion is
        /// shown. An HttpRequestException gives GenericServerConnectError and any other exception
        /// gives UnknownError; both put the authentication base URL in the footer.
        /// </summary>
        private async Task<bool> CheckClientVersionsAsync(CancellationToken cancellationToken)
        {
            CheckVersionResult result;
            try
            {
                result = await configurationService.CheckVersionInfoAsync();
                this.logger.LogDebug("Check client version {checkClientVersionResult}", result.ToString());

                if (result.ResultCode != CheckVersionResultCode.CheckVersionSucceeded)
                {
                    this.SetMessageState(GenericMessageState.GenericServerConnectError);
                    return false;
                }

                if (!result.AllowOsVersion)
                {
                    this.SetMessageState(GenericMessageState.AppInvalidOsVersion);
                    return false;
                }

                if (!result.AllowAppVersion)
                {
                    this.SetMessageState(GenericMessageState.AppInvalidAppVersion);
                    return false;
                }

                return true;
            }
            catch (HttpRequestException httpEx)
            {
                (ApiHandler.ApiExceptionReason reason, string reasonMessage, string serverUrl) exceptionReason = ApiHandler.GetExceptionReason(httpEx);

                this.logger.LogError(httpEx, "Version check: Error when requesting ({eventCheckVersion}). {reasonMessage}-{reasonCode}", Sample.Log.Event.CHECK_VERSION, exceptionReason.reasonMessage, exceptionReason.reason);
                this.SetMessageState(GenericMessageState.GenericServerConnectError, this.localConfigurationService.AuthenticationBaseUrl);
                return false;
            }
            catch (Exception ex)
            {
                (ApiHandler.ApiExceptionReason reason, string reasonMessage, string _) = ApiHandler.GetExceptionReason(ex);

                this.logger.LogError(ex, "Version check: It was not possible to perform the check as requested ({eventCheckVersion}). {reasonMessage}-{reasonCode}", Sample.Log.Event.CHECK_VERSION, reasonMessage, reason);
                this.SetMessageState(GenericMessageState.UnknownError, this.localConfigurationService.AuthenticationBaseUrl);

                return false;
            }
        }

        /// <summary>
        /// The checks run in order: card service, then view model initialization, then network.
        /// Only the exact NetworkAccess.Internet value passes, so constrained or local-only access
        /// fails. The None state set on success is what hides a previous run's message at the start
        /// of each full run.
        /// </summary>
        private bool DetermineClientState()
        {
            if (!cardManagementService.IsInitialized)
            {
                logger.LogError("Card management has not been initialized correctly");
                this.SetMessageState(GenericMessageState.CardManagementMissingSoftware);
                return false;
            }

            if (!isInitialized)
            {
                logger.LogError("MainViewModel has not been initialized correctly");
                this.SetMessageState(GenericMessageState.UnknownError);
                return false;
            }

            if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
            {
                this.SetMessageState(GenericMessageState.GenericNoNetworkConnection);
                return false;
            }

            this.SetMessageState(GenericMessageState.None);
            return true;
        }

        /// <summary>
        /// Refreshes readers and tokens, then keeps the previously active token by serial number.
        /// Assigning a new list makes the property see a different reference and raise change
        /// notifications. A token without credential ids skips the validity check and is handled by
        /// ProcessActiveTokenAsync. Every exception path sets a message state and returns false.
        /// </summary>
        private async Task<bool> ReloadTokensAsync(CancellationToken cancellationToken)
        {
            try
            {
                availableReaders = cardManagementService.GetAvailableReaders(false);

                var tokens = await GetConnectedTokensAsync(cancellationToken);
                ConnectedTokens = new List<TokenInfo>(tokens);

                if (IsTokenAvailable)
                {
                    // If the previous serial was A and the tokens are [B, A], A stays active. If A
                    // was removed and only [B] remains, B is chosen and a log line is written.
                    // With no previous token, the first token is used.
                    ActiveTokenInfo = GetActiveToken(ActiveTokenInfo?.TokenSerialNumber);

                    // When CheckTokenValidityAsync returns false, the expiry notice is already
                    // set. The run then stops before ProcessActiveTokenAsync, so registration, app
                    // switching and messages are not checked on this pass.
                    if (ActiveTokenInfo.CredentialIds.Count > 0 && !await CheckTokenValidityAsync(ActiveTokenInfo, cancellationToken))
                    {
                        return false;
                    }
                }
                else
                {
                    ActiveTokenInfo = null;
                }

                return true;
            }
            catch (HttpRequestException httpEx)
            {
                // The server URL from ApiHandler.GetExceptionReason is used both in the log and as
                // the message footer.
                string lastUsedServerUrl = ApiHandler.GetExceptionReason(httpEx).ServerUrl;
                this.logger.LogError(httpEx, "Error occurred when fetching revocation data ({lastUsedServerUrl}): {exceptionMessage}", lastUsedServerUrl, httpEx.Message);
                this.SetMessageState(GenericMessageState.GenericServerConnectError, lastUsedServerUrl);
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Error while reloading tokens ({exceptionMessage}", ex.Message);
                this.SetMessageState(GenericMessageState.UnknownError);
            }

            return false;
        }

        /// <summary>
        /// The checks form a priority chain: blocked authentication PIN, then no credentials, then
        /// expiry, then registration. After the chain, a pending autostart token and then user
        /// messages are handled for the same token. It returns false only when it opens the
        /// messages page, and that stops PerformFocusedTasksAsync before it marks the first run as
        /// done.
        /// </summary>
        private async Task<bool> ProcessActiveTokenAsync(CancellationToken cancellationToken)
        {
            bool registrationNeeded = false;

            if (this.activeTokenInfo != null)
            {
                // The unblock page is opened, but the method still goes on to the autostart and
                // message checks below.
                if (ActiveTokenInfo.Token.IsPinBlocked(PinType.Authentication))
                {
                    logger.LogDebug("PIN type authentication is locked");
                    NavigationParameters parameters = new NavigationParameters("activeTokenInfo", activeTokenInfo);
                    await GotoPage("UnblockPin1Page", parameters.GetParameters());
                }
                else if (ActiveTokenInfo.CredentialIds == null || ActiveTokenInfo.CredentialIds.Count == 0)
                {
                    this.SetMessageState(GenericMessageState.CardManagementMissingValidCertificates);
                }
                else if (DateTime.Now >= ActiveTokenInfo.ExpireDate)
                {
                    this.SetMessageState(GenericMessageState.CredentialExpired, string.Empty);
                }
                else if (connectedTokens != null && (connectedTokens.Count > 0))
                {
                    // True only when it has navigated to RegisterCardPage, which then suppresses
                    // the user-message check below.
                    registrationNeeded = await ProcessRegistrationsAsync(cancellationToken);
                }

                // Start app switching process since app has been started from other app
                if (!string.IsNullOrWhiteSpace(this.autoStartToken))
                {
                    await PerformAppSwitchingAsync(cancellationToken);
                    return true;
                }

                // Don't bother with messages if registration is needed...
                if (!registrationNeeded && await CheckForUserMessagesAsync(cancellationToken))
                {
                    // IsBusy is cleared before navigating. Returning false also stops the caller
                    // and leaves focusedTasksPerformedFirstTime as it was.
                    IsBusy = false;
                    NavigationParameters parameters = new NavigationParameters("activeTokenInfo", activeTokenInfo);
                    parameters.AddParameter("userMessages", userMessages);
                    await GotoPage("ShowMessagesPage", parameters.GetParameters());
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Asks the authentication service about the active token's credential ids, which are the
        /// base64 keys built in GetConnectedTokensAsync. It returns true only when it opens
        /// RegisterCardPage. Other result codes either set a message state or leave it unchanged,
        /// and then return false. Exceptions become RegFailed.
        /// </summary>
        private async Task<bool> ProcessRegistrationsAsync(CancellationToken cancellationToken)
        {
            logger.LogDebug("Starting to process registration");

            if (this.ActiveTokenInfo == null)
            {
                this.logger.LogError("No active token exists");
                return false;
            }

            if (this.ActiveTokenInfo.CredentialIds.Count == 0)
            {
                this.logger.LogError("No credentialIds found on active token");
                return false;
            }

            List<CertificateRegistrationInfo> pendingRegistrations = new List<CertificateRegistrationInfo>();

            try
            {
                CheckPendingRequestsResult result = await authenticationService.CheckPendingRequestsAsync(new List<string>(this.ActiveTokenInfo.CredentialIds.Keys), cancellationToken);

                if (result.ResultCode == AuthenticationSessionResult.MissingCredential)
                {
                    CertificateRegistrationInfo certificateRegistrationInfo = new CertificateRegistrationInfo
                    {
                        UnregisteredCertificates = new List<X509Certificate2>(),
                    };

                    // Ids come back in base64url form and are decoded to match the base64
                    // dictionary keys. Each id must be a key of CredentialIds; an unknown id makes
                    // the dictionary indexer throw KeyNotFoundException, which lands in the catch
                    // as RegFailed.
                    foreach (string credentialIdBase64Url in result.CredentialIds)
                    {
                        string credentialIdBase64 = Base64Helper.Base64UrlDecodeToString(credentialIdBase64Url);

                        X509Certificate2 unregisteredCertificate = this.ActiveTokenInfo.CredentialIds[credentialIdBase64];
                        if (unregisteredCertificate != null)
                        {
                            certificateRegistrationInfo.UnregisteredCertificates.Add(unregisteredCertificate);
                        }
                    }

                    // One registration entry holds all of the unregistered certificates of the
                    // active token.
                    pendingRegistrations.Add(certificateRegistrationInfo);

                    var parameters = new NavigationParameters("activeTokenInfo", this.activeTokenInfo);
                    parameters.AddParameter("unregCert", pendingRegistrations);

                    await this.GotoPage("RegisterCardPage", parameters.GetParameters());

                    return true;
                }

                // Registration is not allowed due to missconfiguration or condition not being met
                else if (result.ResultCode == AuthenticationSessionResult.RegistrationNotEnabled || result.ResultCode == AuthenticationSessionResult.RegistrationConditionNotMet)
                {
                    this.SetMessageState(GenericMessageState.RegNotAllowed);
                }

                // The certificate is already registered to account, nothing to do
                else if (this.CurrentMessageState != GenericMessageState.CredentialExpiresSoon && result.ResultCode == AuthenticationSessionResult.NoSessionExists)
                {
                    logger.LogDebug("Already registered to authentication service: {baseUrl}", localConfigurationService.AuthenticationBaseUrl);
                    this.SetMessageState(GenericMessageState.None);
                }
            }
            catch (Exception ex)
            {
                this.SetMessageState(GenericMessageState.RegFailed);

                logger.LogError(ex, "Unexpected error occurred during certificate registration check with authentication service ({baseUrl}): {exceptionMessage}", localConfigurationService.AuthenticationBaseUrl, ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Computes the token's ExpireDate from authentication certificates that have no status or
        /// an Accepted status. Certificates whose common name is all digits count only when no
        /// other certificate does. If the date falls inside the notice window and the notice is not
        /// hidden, it sets CredentialExpiresSoon and returns false. For example, with a 30-day
        /// window, a named certificate ending in 20 days and an all-digit one ending in 200 days
        /// give an ExpireDate 20 days out, and the notice shows.
        /// </summary>
        private async Task<bool> CheckTokenValidityAsync(TokenInfo tokenInfo, CancellationToken cancellationToken)
        {
            logger.LogDebug("Starting to process token validity (S/N: {tokenSerialNumber})", tokenInfo.TokenSerialNumber);

            // Fetch notification period from local settings (the cert is accepted for login during this period, but a
            // notice is shown to the user that the certificate will expire soon and should be changed)
            TimeSpan certificateExpirationNoticeTimespan = await preferencesService.GetCertExpirationNoticeAsync();
            logger.LogDebug("Using expire notification threshold from central configuration: {certificateExpirationNoticeTimespan}", certificateExpirationNoticeTimespan.ToString());
            DateTime thresholdDate = DateTime.Now.Add(certificateExpirationNoticeTimespan);

            DateTime latestExpireDate = DateTime.MinValue;
            DateTime latestTransportExpiredate = DateTime.MinValue;

            foreach (X509Certificate2 certificate in tokenInfo.Certificates[PinType.Authentication])
            {
                // Check if certificate is recovation-checked and not revoked
                tokenInfo.CertificateStatuses.TryGetValue(certificate.Thumbprint.ToLower(), out CertificateStatus currentStatus);
                if (currentStatus != null && currentStatus.RevocationStatus.Status != CredentialStatus.Accepted)
                {
                    logger.LogDebug("Skipping invalid certificate when processing token validity: Subject={subjectName}, Issuer={issuerName}, S/N={serialNumber}", certificate.SubjectName.Name, certificate.IssuerName.Name, certificate.SerialNumber);
                    continue;
                }

                // The transportation certificate has a mostly but not strictly numeric distinguished name (i.e. "39115"),
                // so we may need to take that into consideration when setting expire date of the token.
                bool isTransportationCert;
                string certRequestId = CertificateHelper.GetCommonName(certificate);

                if (StringHelper.IsOnlyDigits(certRequestId))
                {
                    isTransportationCert = true;
                }
                else
                {
                    isTransportationCert = false;
                }

                // Certificate expiration logic
                if (DateTime.Now >= certificate.NotAfter)
                {
                    logger.LogWarning("Certificate has expired. Subject: {subjectName} Issuer: {issuerName}", certificate.SubjectName.Name, certificate.IssuerName.Name);
                }
                else if (thresholdDate >= certificate.NotAfter)
                {
                    logger.LogWarning("Certificate is about to expire. Subject: {subjectName} Issuer: {issuerName}", certificate.SubjectName.Name, certificate.IssuerName.Name);
                }
                else
                {
                    logger.LogDebug("Certificate is OK. Subject: {subjectName} Issuer: {issuerName}", certificate.SubjectName.Name, certificate.IssuerName.Name);
                }

                if (isTransportationCert)
                {
                    if (latestTransportExpiredate < certificate.NotAfter)
                    {
                        logger.LogDebug("Updating latest transportation certificate expire date: {expireDate}", certificate.NotAfter.ToString("yyyy-MM-dd"));
                        latestTransportExpiredate = certificate.NotAfter;
                    }
                }
                else
                {
                    if (latestExpireDate < certificate.NotAfter)
                    {
                        logger.LogDebug("Updating latest certificate expire date: {expireDate}", certificate.NotAfter.ToString("yyyy-MM-dd"));
                        latestExpireDate = certificate.NotAfter;
                    }
                }
            }

            // If no other certificates than the transportation certificate is expired, we use this instead
            tokenInfo.ExpireDate = latestExpireDate != DateTime.MinValue ? latestExpireDate : latestTransportExpiredate;

            // Besides answering whether the notice is hidden, this call records the current
            // serial, so the notice is considered once per change of active token.
            if (!await CheckHiddenExpiringTokenIdsAsync())
            {
                // Check expireDate on token
                if (DateTime.Now < tokenInfo.ExpireDate && thresholdDate >= tokenInfo.ExpireDate)
                {
                    logger.LogWarning("The last valid certificate on the token is about to become expired (Expire Date: {expireDate})", tokenInfo.ExpireDate);

                    // The values are written to static members of GenericMessageView. Math.Round
                    // uses round-half-to-even by default, so 2.4 days gives 2, 2.6 gives 3 and 2.5
                    // gives 2.
                    GenericMessageView.DaysToExpire = (int)Math.Round((tokenInfo.ExpireDate - DateTime.Now).TotalDays);
                    GenericMessageView.DateExpired = tokenInfo.ExpireDate;

                    this.SetMessageState(GenericMessageState.CredentialExpiresSoon);
                    return false;
                }
            }

            logger.LogDebug("Token is OK (Expire Date: {expireDate})", tokenInfo.ExpireDate);
            return true;
        }

        /// <summary>
        /// Falls back to the first connected token when the serial is empty or not found, and logs
        /// both cases at error level. With no tokens it returns a new empty TokenInfo rather than
        /// null; ReloadTokensAsync only calls it when tokens exist.
        /// </summary>
        private TokenInfo? GetActiveToken(string? tokenSerialNumber)
        {
            if (IsTokenAvailable)
            {
                // No accountId got, use the first token
                if (string.IsNullOrEmpty(tokenSerialNumber))
                {
                    logger.LogError("No token found with serialnumber {tokenSerialNumber}. Using first available ({firstTokenKey})", tokenSerialNumber, connectedTokens.First().TokenSerialNumber);
                    return connectedTokens.First();
                }

                // Use the token with the accountId we got, and if not found - the first one
                TokenInfo token = connectedTokens.FirstOrDefault(connectedToken =>
                {
                    return connectedToken.TokenSerialNumber == tokenSerialNumber;
                });

                if (token != null)
                {
                    return token;
                }

                logger.LogError("No token found with serialnumber {tokenSerialNumber}. Using first available ({firstTokenKey})", tokenSerialNumber, connectedTokens.First().TokenSerialNumber);
                return connectedTokens.First();
            }

            // No tokens at all
            logger.LogDebug("No tokens found");
            return new TokenInfo();
        }

        /// <summary>
        /// For each token, the method collects non-self-issued certificates per PIN type and
        /// fetches their revocation statuses. It keys accepted, unexpired authentication
        /// certificates by base64 credential id and derives a display name. A token is added when
        /// it holds any certificate, and a repeated serial is skipped. If the status fetch returns
        /// null, it sets a server error and returns only the tokens gathered so far; later tokens
        /// are not read.
        /// </summary>
        private async Task<List<TokenInfo>> GetConnectedTokensAsync(CancellationToken cancellationToken)
        {
            logger.LogDebug("Reading connected tokens");
            // Resets the backing field without notification; ReloadTokensAsync publishes the
            // result afterwards.
            connectedTokens = new List<TokenInfo>();

            List<IToken> tokens = cardManagementService.GetAvailableTokens(true);

            foreach (IToken token in tokens)
            {
                string tokenSerialNumber = token.GetSerialNumber();

                Dictionary<PinType, List<X509Certificate2>> certificates = GetUserCertificates(token);

                string personDisplayName = string.Empty;

                List<X509Certificate2> certificatesToCheck = certificates.Values
                                                    .SelectMany(certificateList => certificateList)
                                                    .ToList();

                Dictionary<string, CertificateStatus> certStatuses = await certificateService.CheckRevocationStatusAsync(certificatesToCheck);

                if (certStatuses != null && certStatuses.Values.Any(s => s.RevocationStatus.Status == CredentialStatus.NotExecuted))
                {
                    logger.LogDebug("Revocation status for at least one credential was not executed by authentication service: {baseUrl}", localConfigurationService.AuthenticationBaseUrl);
                }
                else
                {
                    logger.LogDebug("Revocation data successfully fetched");
                }

                if (certStatuses == null)
                {
                    logger.LogError("Failed to fetch revocation data for active token");
                    this.SetMessageState(GenericMessageState.GenericServerConnectError, localConfigurationService.AuthenticationBaseUrl);

                    return connectedTokens;
                }

                /*
                 * Take the authenticationCertificates:
                 * Uses the thumbprint as index in the credentialIds list (dictionary) Since this contains all cardManagementService certificates we've found, this is used as a sort of validation too.
                 *
                 * Certificates that do not reside in the list, have expired or are not accepted are skipped
                 */

                Dictionary<string, X509Certificate2> validCertificates = new Dictionary<string, X509Certificate2>();
                foreach (X509Certificate2 cert in certificates[PinType.Authentication])
                {
                    // The credential id key is what CheckPendingRequestsAsync and app switching
                    // compare against. The thumbprint is lower-cased to match the status
                    // dictionary keys.
                    string credentialId = Base64Helper.Base64Encode(CertificateHelper.GetCredentialId(cert));
                    string thumbprint = cert.Thumbprint.ToLower();

                    // Certificates with no status entry are left out here, unlike in
                    // CheckTokenValidityAsync.
                    if (!certStatuses.TryGetValue(thumbprint, out CertificateStatus certificateStatus))
                    {
                        continue;
                    }

                    if (DateTime.Now > cert.NotAfter)
                    {
                        logger.LogDebug("Skipping expired credential in list of credentialIds (Subject: {subjectName} Issuer: {issuerName} S/N: {serialNumber}", cert.SubjectName.Name, cert.IssuerName.Name, cert.SerialNumber);
                        continue;
                    }

                    if (certificateStatus == null || certificateStatus.RevocationStatus.Status != CredentialStatus.Accepted)
                    {
                        logger.LogDebug("Skipping unaccepted credential in list of credentialIds (Subject: {subjectName} Issuer: {issuerName} S/N: {serialNumber}", cert.SubjectName.Name, cert.IssuerName.Name, cert.SerialNumber);
                        continue;
                    }

                    // The first accepted certificate with a non-blank common name sets the display
                    // name. An all-digit name can still be replaced by a later non-digit one. For
                    // example, a first common name of digits followed by one holding a name ends
                    // with the name. If no name is found, the token serial is used below.
                    if (string.IsNullOrEmpty(personDisplayName) || StringHelper.IsOnlyDigits(personDisplayName))
                    {
                        string displayName = CertificateHelper.GetCommonName(cert);
                        if (displayName != null && displayName.Trim().Length > 0)
                        {
                            personDisplayName = displayName;
                        }
                    }

                    // If two certificates produce the same credential id, the later one replaces
                    // the earlier.
                    validCertificates[credentialId] = cert;
                }

                // A token that has certificates but no valid credential ids is still added;
                // ProcessActiveTokenAsync then shows CardManagementMissingValidCertificates.
                if (certificates.Values.Any(certificateList => certificateList.Count > 0))
                {
                    logger.LogDebug("Adding connected token with S/N: {serialNumber}", tokenSerialNumber);
                    TokenInfo tokenInfo = new TokenInfo
                    {
                        Token = token,
                        TokenFlags = token.GetTokenFlags(PinType.Authentication),
                        TokenSerialNumber = tokenSerialNumber,
                        Certificates = certificates,
                        CredentialIds = validCertificates,
                        PersonDisplayName = string.IsNullOrEmpty(personDisplayName) ? token.GetSerialNumber() : personDisplayName,
                        CertificateStatuses = certStatuses,
                    };

                    // Check if the token is not already in the list
                    TokenInfo foundToken = connectedTokens.FirstOrDefault(connectedToken =>
                    {
                        return connectedToken.TokenSerialNumber == tokenSerialNumber;

                    });

                    // Add if not found
                    if (foundToken == null)
                    {
                        connectedTokens.Add(tokenInfo);
                    }
                }
                else
                {
                    // A token without user certificates is left out of the list. If it is the only
                    // token, IsTokenAvailable turns false, ActiveTokenInfo becomes null, and the
                    // read error message stays visible.
                    logger.LogError("Could not find any certificates on token (Token SerialNumber={serialNumber})", tokenSerialNumber);

                    this.SetMessageState(GenericMessageState.CardManagementCardReadError, string.Empty);
                }
            }

            return connectedTokens;
        }

        /// <summary>
        /// For a non-null token, both PIN-type keys are always present, with ReadOnly empty when
        /// that PIN type is not supported. A null token gives an empty dictionary.
        /// </summary>
        private Dictionary<PinType, List<X509Certificate2>> GetUserCertificates(IToken token)
        {
            var nonRootCertificates = new Dictionary<PinType, List<X509Certificate2>>();

            if (token != null)
            {
                nonRootCertificates[PinType.Authentication] = GetUserCertificatesByType(token, PinType.Authentication);

                if (token.GetSupportedPINTypes().Contains(PinType.ReadOnly))
                {
                    nonRootCertificates[PinType.ReadOnly] = GetUserCertificatesByType(token, PinType.ReadOnly);
                }
                else
                {
                    nonRootCertificates[PinType.ReadOnly] = new List<X509Certificate2>();
                }
            }

            return nonRootCertificates;
        }

        /// <summary>
        /// Drops certificates whose issuer name equals their subject name, such as self-issued
        /// roots. A null list from the token gives an empty result.
        /// </summary>
        private List<X509Certificate2> GetUserCertificatesByType(IToken token, PinType type)
        {
            List<X509Certificate2> certificates = new List<X509Certificate2>();
            List<X509Certificate2> tokenCertificates = token.GetCertificates(type);

            if (tokenCertificates != null)
            {
                foreach (X509Certificate2 c in tokenCertificates)
                {
                    if (c.IssuerName.Name != c.SubjectName.Name)
                    {
                        certificates.Add(c);
                    }
                }
            }

            return certificates;
        }

        /// <summary>
        /// Reruns only the token steps, ReloadTokensAsync and ProcessActiveTokenAsync; state,
        /// configuration and version are not checked again. The message state is not reset to None
        /// first, so an earlier message stays until one of these steps replaces it. WaitOne blocks
        /// the thread that raised the event until the previous reload has called Set.
        /// </summary>
        private void CardManagementService_TokensChanged(object sender, EventArgs eventArguments)
        {
            logger.LogDebug("Handling TokensChanged");
            // The flag only adds a log line here; WaitOne does the waiting.
            if (isProcessingCard)
            {
                logger.LogDebug("TokensChanged - waiting for previous card processing to end");
            }

            // Taking the signal waits for a reload that is still running, and returns at once when
            // the last one has already ended, however close to this check that was.
            _ = cardProcessingWaitHandle.WaitOne();
            logger.LogDebug("TokensChanged - Previous card processing has ended, now continuing");

            isProcessingCard = true;

            Task.Run(async () =>
            {
                try
                {
                    logger.LogDebug("TokensChanged - Loading tokens and processing them");

                    // Ensure user starts at the main page in case they are on a different one
                    if (!CurrentPageIsMainPage())
                    {
                        MainThread.BeginInvokeOnMainThread(async () =>
                        {
                            IsAutomaticallyRedirecting = true;
                            await Shell.Current.Navigation.PopToRootAsync();
                        });
                    }

                    CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                    CancellationToken cancellationToken = cancellationTokenSource.Token;

                    // Busy state and status text are set from the worker thread. Early returns
                    // below rely on the finally block to clear IsBusy.
                    IsBusy = true;
                    SetCurrentStatusText();

                    if (!await ReloadTokensAsync(cancellationToken))
                    {
                        return;
                    }

                    if (!await ProcessActiveTokenAsync(cancellationToken))
                    {
                        return;
                    }

                    IsBusy = false;
                    SetCurrentStatusText();
                }
                finally
                {
                    // Every exit from this task, an exception included, ends the run, so a later
                    // TokensChanged handler does not wait in WaitOne indefinitely.
                    IsBusy = false;
                    isProcessingCard = false;
                    cardProcessingWaitHandle.Set();
                }
            });
        }

        /// <summary>
        /// Reads the App's switch flag. Each time the flag is set, it also copies the App's
        /// autostart token into autoStartToken, so calling it has that side effect. The cast throws
        /// when Application.Current is not an App.
        /// </summary>
        private bool HasAppBeenSwitched()
        {
            logger.LogDebug("Determining if app switching has occurred");

            App? app = (App?)Application.Current;

            if (app != null && app.HasBeenSwitchedFromOtherApp)
            {
                logger.LogDebug("App switching has occurred with autostarttoken: " + app.JalvetorUrl.AutoStartToken);

                autoStartToken = app.JalvetorUrl.AutoStartToken;

                return true;
            }
            else
            {
                logger.LogDebug("App switching has NOT occurred or app is already busy with another authentication");
                return false;
            }
        }

        /// <summary>
        /// Returns true when the main page is MainPage itself or a NavigationPage showing MainPage.
        /// Any other main page gives false, and the TokensChanged handler then pops to the root.
        /// </summary>
        bool CurrentPageIsMainPage()
        {
            if (Application.Current.MainPage is NavigationPage navigationPage)
            {
                return navigationPage.CurrentPage is MainPage;
            }

            return Application.Current.MainPage is MainPage;
        }

        /// <summary>
        /// Requires a pending session for the autostart token first, and that check clears the
        /// token when none exists. The break leaves only the inner loop, so when several allowed
        /// ids match, the last matching allowed id wins. For example, allowed [X, Y] with both on
        /// the token selects Y. With no match, autoStartToken is kept and false is returned.
        /// </summary>
        private async Task<bool> PerformAppSwitchingAsync(CancellationToken cancellationToken)
        {
            if (!await CheckIfPendingRequestExistsAsync(cancellationToken))
            {
                return false;
            }

            logger.LogDebug("Active session exists with transactionId/correlationId: {id}", TransactionId);

            authenticationViewModel.AppSwitchCommand.Execute(null);

            X509Certificate2 certificate = null;

            List<string> allowedCredentialIds = authenticationService.GetAuthRequestAllowedCredentialIds();

            foreach (string allowedCredentialId in allowedCredentialIds)
            {
                foreach (string credentialId in this.ActiveTokenInfo.CredentialIds.Keys)
                {
                    if (credentialId == allowedCredentialId)
                    {
                        logger.LogDebug("Found allowed credential on active token. CredentialId = {id}", allowedCredentialId);
                        certificate = this.ActiveTokenInfo.CredentialIds[credentialId];
                        break;
                    }
                }
            }

            if (certificate != null)
            {
                logger.LogDebug("Beginning authentication process");
                var parameters = new NavigationParameters("activeTokenInfo", this.ActiveTokenInfo);
                parameters.AddParameter("OrderedCertificate", certificate);

                await GotoPage("AuthenticationPage", parameters.GetParameters());

                this.autoStartToken = string.Empty;

                return true;
            }

            logger.LogDebug("No matching credential found on active token. Authentication cannot be performed. Allowed credentials: [{list}]", string.Join(",", allowedCredentialIds));
            return false;
        }

        /// <summary>
        /// Copies the keys; it requires a non-null active token.
        /// </summary>
        private List<string> GetActiveCredentialIds()
        {
            return new List<string>(activeTokenInfo.CredentialIds.Keys);
        }

        /// <summary>
        /// Clears both transaction id stores and any message, then asks the service whether a
        /// session exists for the autostart token and the active credential ids. Exceptions from
        /// the service are logged and rethrown to the caller. On any result other than
        /// SessionExists, it picks a notification and clears autoStartToken before returning false.
        /// </summary>
        private async Task<bool> CheckIfPendingRequestExistsAsync(CancellationToken cancellationToken)
        {
            logger.LogDebug("Starting to check for active authentication request (event)", Sample.Log.Event.AUTH_CERT_START);

            // Reset the transaction ID
            ApiHandler.CurrentTransactionId = string.Empty;
            TransactionId = string.Empty;

            IsBusy = true;
            SetMessageState(GenericMessageState.None);

            CheckPendingRequestsResult result;

            try
            {
                List<string> credentialIds = GetActiveCredentialIds();

                result = await authenticationService.CheckPendingRequestsAsync(autoStartToken, credentialIds, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error occurred when checking active authentication request");
                throw;
            }

            IsBusy = false;

            // Read after the call, so the displayed id belongs to this check; a null becomes an
            // empty string.
            TransactionId = authenticationService.GetTransactionId() ?? string.Empty;

            if (result.ResultCode == AuthenticationSessionResult.SessionExists)
            {
                return true;
            }

            // These cases only log; the message shown is chosen after the switch.
            switch (result.ResultCode)
            {
                case AuthenticationSessionResult.MissingCredential:
                {
                    string credentials = result.CredentialIds != null ? string.Join(",", result.CredentialIds) : string.Empty;
                    logger.LogDebug("User has unregistered credentials ({credentialIds})", credentials);
                    break;
                }

                case AuthenticationSessionResult.RevokedCredential:
                case AuthenticationSessionResult.UnknownRevocationStatus:
                {
                    logger.LogError("User is not authorized");
                    break;
                }

                case AuthenticationSessionResult.CredentialConflict:
                {
                    logger.LogError("Issuer not allowed / Credential conflict");
                    break;
                }
            }

            logger.LogDebug("No authentication request was available for given autostart token: {token}", autoStartToken);

            bool allowChangeEnvironment = await preferencesService.GetMenuEnvironmentSwitcherStateAsync();

            // Determine the message to display
            if (result.ResultCode == AuthenticationSessionResult.NoSessionExists && this.HasAppBeenSwitched() && allowChangeEnvironment)
            {
                // Indicates the user is probably using the wrong environment (e.g. PROD/TEST)
                this.DisplayNotification(GenericMessageState.AuthFailedChangeEnvironment);

                App app = (App)Application.Current;
                if (app != null)
                {
                    app.HasBeenSwitchedFromOtherApp = false;
                }
            }
            else if (result.ResultCode == AuthenticationSessionResult.CredentialConflict)
            {
                this.DisplayNotification(GenericMessageState.AuthInvalidLoa);
            }
            else
            {
                // AuthFailed is in SetMessageState's ignored list, so the state stays at the None
                // set at the start of this method; only IsBusy changes.
                this.DisplayNotification(GenericMessageState.AuthFailed);
            }

            this.autoStartToken = string.Empty;
            return false;
        }

        /// <summary>
        /// Clears IsBusy after setting the state, even for states that SetMessageState ignores.
        /// </summary>
        private void DisplayNotification(GenericMessageState state)
        {
            this.SetMessageState(state);
            this.IsBusy = false;
        }

        /// <summary>
        /// A non-empty footer is stored first, whatever the state. Ignored states and unlisted
        /// values change nothing else; for example, AuthFailed leaves every property as it was.
        /// Each handled state sets only the properties its case lists, so the others keep their
        /// earlier values.
        /// </summary>
        private void SetMessageState(GenericMessageState messageState, string messageFooter = "")
        {
            if (!string.IsNullOrEmpty(messageFooter))
            {
                CurrentMessageStateFooterText = messageFooter;
            }

            switch (messageState)
            {
                // None leaves the footer, the command and CurrentStatusText unchanged.
                case GenericMessageState.None:
                {
                    CurrentMessageState = GenericMessageState.None;
                    PrimaryButtonText = String.Empty;
                    IsErrorCritical = false;
                    break;
                }

                case GenericMessageState.AppHardwareNotSupported:
                case GenericMessageState.GenericServerTimeout:
                case GenericMessageState.CardManagementCommunicationError:
                case GenericMessageState.AuthFailed:
                case GenericMessageState.AuthOrSignFailed:
                case GenericMessageState.RegCardStart:
                {
                    break; // ignored
                }

                case GenericMessageState.CardManagementMissingSoftware:
                {
                    CurrentMessageState = GenericMessageState.CardManagementMissingSoftware;
                    CurrentStatusText = String.Empty;
                    PrimaryButtonText = String.Empty;
                    IsErrorCritical = true;
                    break;
                }

                case GenericMessageState.UnknownError:
                {
                    CurrentMessageState = GenericMessageState.UnknownError;
                    CurrentStatusText = String.Empty;
                    PrimaryButtonText = String.Empty;
                    IsErrorCritical = true;
                    break;
                }

                case GenericMessageState.GenericNoNetworkConnection:
                {
                    CurrentMessageState = GenericMessageState.GenericNoNetworkConnection;
                    CurrentStatusText = String.Empty;
                    PrimaryButtonText = AppResources.Common_NoNetworkConnection_Button;
                    PrimaryButtonCommand = this.ReloadClientCommand;
                    IsErrorCritical = true;
                    break;
                }

                case GenericMessageState.AppCantValidateConfiguration:
                {
                    CurrentMessageState = GenericMessageState.AppCantValidateConfiguration;
                    CurrentStatusText = String.Empty;
                    PrimaryButtonText = AppResources.Main_Failed_RetryButtonText;
                    PrimaryButtonCommand = this.ReloadClientCommand;
                    IsErrorCritical = true;
                    break;
                }

                case GenericMessageState.AppCantGetConfiguration:
                {
                    CurrentMessageState = GenericMessageState.AppCantGetConfiguration;
                    CurrentStatusText = String.Empty;
                    PrimaryButtonText = AppResources.Main_Failed_RetryButtonText;
                    PrimaryButtonCommand = this.ReloadClientCommand;
                    IsErrorCritical = true;
                    break;
                }

                case GenericMessageState.GenericServerConnectError:
                {
                    CurrentMessageState = GenericMessageState.GenericServerConnectError;
                    CurrentStatusText = String.Empty;
                    PrimaryButtonText = AppResources.Main_Failed_RetryButtonText;
                    PrimaryButtonCommand = this.ReloadClientCommand;
                    IsErrorCritical = true;
                    break;
                }

                case GenericMessageState.AppInvalidAppVersion:
                {
                    CurrentMessageState = GenericMessageState.AppInvalidAppVersion;
                    CurrentStatusText = String.Empty;
                    PrimaryButtonText = String.Empty;
                    PrimaryButtonCommand = this.ReloadClientCommand; // Allow user to check availability of update
                    IsErrorCritical = true;
                    break;
                }

                case GenericMessageState.AppInvalidOsVersion:
                {
                    CurrentMessageState = GenericMessageState.AppInvalidOsVersion;
                    CurrentStatusText = String.Empty;
                    PrimaryButtonText = String.Empty;
                    PrimaryButtonCommand = this.ReloadClientCommand;
                    IsErrorCritical = true;
                    break;
                }

                case GenericMessageState.RegFailed:
                {
                    CurrentMessageState = GenericMessageState.RegFailed;
                    CurrentStatusText = String.Empty;
                    PrimaryButtonText = AppResources.Main_Failed_RetryButtonText;
                    PrimaryButtonCommand = this.ReloadClientCommand;
                    IsErrorCritical = true;
                    break;
                }

                case GenericMessageState.RegFailedException:
                {
                    CurrentMessageState = GenericMessageState.RegFailedException;
                    CurrentStatusText = String.Empty;
                    PrimaryButtonText = AppResources.Main_Failed_RetryButtonText;
                    PrimaryButtonCommand = this.ReloadClientCommand;
                    IsErrorCritical = true;
                    break;
                }

                case GenericMessageState.RegNotAllowed:
                {
                    CurrentMessageState = GenericMessageState.RegNotAllowed;
                    CurrentStatusText = String.Empty;
                    PrimaryButtonText = AppResources.Main_Failed_RetryButtonText;
                    PrimaryButtonCommand = this.ReloadClientCommand;
                    IsErrorCritical = true;
                    break;
                }

                // The button text and command stay as they were before.
                case GenericMessageState.CardManagementMissingValidCertificates:
                {
                    CurrentMessageState = GenericMessageState.CardManagementMissingValidCertificates;
                    CurrentStatusText = String.Empty;
                    IsErrorCritical = false;
                    break;
                }

                case GenericMessageState.CredentialExpired:
                {
                    CurrentMessageState = GenericMessageState.CredentialExpired;
                    CurrentStatusText = String.Empty;
                    PrimaryButtonText = String.Empty;
                    IsErrorCritical = false;
                    break;
                }

                case GenericMessageState.CredentialExpiresSoon:
                {
                    CurrentMessageState = GenericMessageState.CredentialExpiresSoon;
                    CurrentStatusText = String.Empty;
                    PrimaryButtonText = AppResources.Common_CredentialExpiresSoon_Button;
                    PrimaryButtonCommand = this.SaveCertificateAboutToExpireCommand;
                    IsErrorCritical = false;
                    break;
                }

                case GenericMessageState.CardManagementCardReadError:
                {
                    CurrentMessageState = GenericMessageState.CardManagementCardReadError;
                    CurrentStatusText = String.Empty;
                    PrimaryButtonText = AppResources.Common_CardManagementReadError_Button;
                    PrimaryButtonCommand = this.ReloadClientCommand;
                    IsErrorCritical = false;
                    break;
                }

                case GenericMessageState.AuthInvalidLoa:
                {
                    CurrentMessageState = GenericMessageState.AuthInvalidLoa;
                    CurrentStatusText = String.Empty;
                    PrimaryButtonText = AppResources.Common_CredentialExpiresSoon_Button;
                    PrimaryButtonCommand = this.ReloadClientCommand;
                    IsErrorCritical = false;
                    break;
                }

                // IsErrorCritical keeps its previous value in this state.
                case GenericMessageState.AuthFailedChangeEnvironment:
                {
                    CurrentMessageState = GenericMessageState.AuthFailedChangeEnvironment;
                    CurrentStatusText = String.Empty;
                    PrimaryButtonText = AppResources.Authentication_Failed_ButtonText;
                    PrimaryButtonCommand = this.ReloadClientCommand;
                    break;
                }

                default:
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Fetches and filters messages once per active token serial. The serial is recorded before
        /// filtering, so the same token is not checked again even if filtering throws. A null
        /// message list is treated as empty. It returns true when any filtered message remains, and
        /// the caller then opens ShowMessagesPage.
        /// </summary>
        private async Task<bool> CheckForUserMessagesAsync(CancellationToken cancellationToken)
        {
            // App shows messages based on last news displayed only
            if (this.userMessagesLastTokenId == this.ActiveTokenInfo.TokenSerialNumber)
            {
                return false;
            }

            // This local list hides the field of the same name; the field receives only the
            // filtered result.
            List<UserMessage> userMessages = await this.configurationService.GetMessagesAsync();
            logger.LogDebug("Check client messages {checkClientMessagesResult}", userMessages != null ? userMessages.ToString() : null);

            this.userMessagesLastTokenId = this.ActiveTokenInfo.TokenSerialNumber;

            List<UserMessage> filteredUserMessages = await this.userMessageHelper.FilterMessagesAsync(this.ActiveTokenInfo.TokenSerialNumber, userMessages ?? new List<UserMessage>());
            this.userMessages = filteredUserMessages;

            return this.userMessages.Count > 0;
        }

        /// <summary>
        /// Returns true, meaning the notice should be hidden, when the active serial matches the
        /// last one checked or appears in the saved hidden set. For example, the first check for
        /// token A with an empty saved set returns false and the notice shows; a second check for A
        /// returns true; after B, A is checked against the saved set again.
        /// </summary>
        private async Task<bool> CheckHiddenExpiringTokenIdsAsync()
        {
            // App shows DaysToExpire state based on last token used
            if (this.userDaysToExpireLastTokenId == this.activeTokenInfo.TokenSerialNumber)
            {
                return true;
            }

            this.userDaysToExpireLastTokenId = this.activeTokenInfo.TokenSerialNumber;

            HashSet<string> tokenIds = await preferencesService.GetHiddenExpiringTokenIdsAsync();
            if (tokenIds != null && tokenIds.Contains(this.activeTokenInfo.TokenSerialNumber))
            {
                return true;
            }

            return false;
        }
        #endregion // Private functions
    }
}
