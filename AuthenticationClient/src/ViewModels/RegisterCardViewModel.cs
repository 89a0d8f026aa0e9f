/*
 * Drives the smart-card certificate registration screen: it checks a PIN against configured length
 * bounds, logs into the token with it, and then activates each pending unregistered certificate
 * through the enrollment service. Navigation parameters supply the active token and the pending
 * registrations, and AuthenticateAsync and RegisterCertificatesAsync dereference both, so they
 * must be set before authentication runs. InitializeAsync runs without being awaited from the
 * constructor and again after parameters arrive; it reloads the PIN bounds and returns to the
 * start state. SetMessageState is the one place that maps a state to the shared primary button's
 * text and command, so the button rebinds as the flow moves on.
 */
using System.Security.Cryptography.X509Certificates;
using AuthenticationClient.Helpers;
using AuthenticationClient.Models;
using AuthenticationClient.Resources.Languages;
using AuthenticationClient.Services;
using AuthenticationClient.Views.RegisterCard;
using Common.Helpers;
using Common.Models;
using Common.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Networking;
using Tokens.Models;


namespace AuthenticationClient.ViewModels;
using App = AuthenticationClient.Resources.Languages.App;

public partial class RegisterCardViewModel : BaseViewModel, IQueryAttributable
{
    #region (Public) Properties

    /// <summary>
    /// True for every state except None; IsMessageViewHidden is its inverse, and both are re-raised
    /// through the NotifyPropertyChangedFor on currentMessageState.
    /// </summary>
    public bool IsMessageViewVisible => CurrentMessageState != GenericMessageState.None;

    public bool IsMessageViewHidden => !IsMessageViewVisible;

    /// <summary>
    /// The PIN handed to LoginToToken; AuthenticateAsync clears it as soon as a login attempt
    /// returns.
    /// </summary>
    [ObservableProperty]
    private SecureString pinCodeEntryValue = new();

    /// <summary>
    /// The text form of the PIN, whose length IsPinCodeValidLength checks against the bounds.
    /// </summary>
    [ObservableProperty]
    private string pinCodeEntryTextValue = string.Empty;

    /// <summary>
    /// Loaded in InitializeAsync from ushort preference values, which widen to uint here.
    /// </summary>
    [ObservableProperty]
    public uint minPinLength;

    [ObservableProperty]
    public uint maxPinLength;

    [ObservableProperty]
    private TokenInfo activeTokenInfo;

    [ObservableProperty]
    private List<CertificateRegistrationInfo> pendingRegistrations;

    /// <summary>
    /// Recomputed on each text change; the attribute makes AuthenticateCommand re-query
    /// CanAuthenticate, so the button enables or disables with it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AuthenticateCommand))]
    private bool isPinCodeTextLengthValid;

    [ObservableProperty]
    private bool pinHasErrors;

    [ObservableProperty]
    private string pinErrorMessage = string.Empty;

    [ObservableProperty]
    private string primaryButtonText = string.Empty;

    [ObservableProperty]
    private IRelayCommand primaryButtonCommand;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsMessageViewHidden), nameof(IsMessageViewVisible))]
    private GenericMessageState currentMessageState;

    [ObservableProperty]
    private string currentMessageStateFooterText;

    [ObservableProperty]
    private string processingErrorTitle;

    [ObservableProperty]
    private string processingErrorText;

    [ObservableProperty]
    private string processingErrorFooterText;

    #endregion


    #region (Private) Properties

    private readonly IConfigurationService configurationService;

    private readonly IPreferencesService preferencesService;

    private readonly ICertificateService certificateService;

    private readonly IEnrollmentService enrollmentService;

    private readonly ILogger logger;

    /// <summary>
    /// Every certificate activation gets a token linked to this source, so cancelling it would stop
    /// any activation in progress.
    /// </summary>
    private readonly CancellationTokenSource cancellationTokenSource = new();

    #endregion


    #region Constructors

    /// <summary>
    /// <see cref="RegisterCardViewModel"/> constructor.
    /// </summary>
    /// <param name="preferencesService">
    /// A service instance which implements an abstraction layer for application preferences storage.
    /// </param>
    /// <param name="logger">
    /// An <see cref="ILogger"/> instance to use when logging.
    /// </param>
    /// <param name="menuService">
    /// A service instance implementing an abstraction layer for managing the application menu items.
    /// </param>
    public RegisterCardViewModel(IConfigurationService configurationService,
        IPreferencesService preferencesService, ICertificateService certificateService,
        IEnrollmentService enrollmentService, ILogger logger, IMenuService menuService) : base(menuService)
    {
        this.configurationService = configurationService;
        this.preferencesService = preferencesService;
        this.certificateService = certificateService;
        this.enrollmentService = enrollmentService;
        this.logger = logger;

        // Started without awaiting, so the constructor returns before the PIN bounds are loaded.
        Task.Run(async () =>
        {
            await this.InitializeAsync();
        });
    }

    #endregion


    #region IQueryAttributable Implementation

    /// <summary>
    /// Method for receiving navigation parameters.
    /// </summary>
    /// <param name="query">
    /// A collection of <see cref="IDictionary{String, Object?}"/> values.
    /// </param>
    public void ApplyQueryAttributes(IDictionary<string, object?> query)
    {
        // An empty query keeps the current token and registrations and skips reinitialization.
        if (query.Count == 0)
        {
            return;
        }

        // Both keys are read through the dictionary indexer, so a missing key throws; a value of
        // the wrong type becomes null through the as cast.
        this.ActiveTokenInfo = query["activeTokenInfo"] as TokenInfo;
        this.PendingRegistrations = query["unregCert"] as List<CertificateRegistrationInfo>;
        
        Task.Run(async () =>
        {
            await this.InitializeAsync();
        });
    }

    #endregion


    #region Commands

    [RelayCommand]
    public async Task PinCodeTextChangedAsync()
    {
        this.IsPinCodeTextLengthValid = this.IsPinCodeValidLength();
    }

    [RelayCommand(CanExecute = nameof(CanAuthenticate))]
    private async Task AuthenticateAsync()
    {
        if (!this.CanAuthenticate())
        {
            return;
        }

        // Created outside the try block so that the finally block can always log out of the token.
        TokenHelper tokenHelper = new TokenHelper(this.activeTokenInfo.Token, this.logger);
        try
        {
            // A null result means the login succeeded. An empty string shows no error but still
            // ends the method at the check below, without registering.
            string? retMsg = tokenHelper.LoginToToken(PinType.Authentication, this.pinCodeEntryValue);

            this.PinErrorMessage = string.IsNullOrEmpty(retMsg) ? string.Empty : retMsg;
            this.PinHasErrors = !string.IsNullOrEmpty(this.PinErrorMessage);

            // Both forms of the PIN are cleared before branching, so a retry starts from an empty
            // entry.
            this.PinCodeEntryValue.Clear();
            this.PinCodeEntryTextValue = string.Empty;

            if (retMsg is not null)
            {
                // Only a failure that leaves the authentication PIN blocked moves on to
                // UnblockPin1Page; otherwise the user stays here to retry.
                if (this.activeTokenInfo.Token.IsPinBlocked(PinType.Authentication))
                {
                    NavigationParameters navigationParams = new NavigationParameters("activeTokenInfo", 
                    this.activeTokenInfo);
                    
                    await this.GotoPage("UnblockPin1Page", navigationParams.GetParameters(), false);
                }

                return;
            }
            
            this.IsBusy = true;
            this.SetMessageState(
                GenericMessageState.None, string.Empty);
            
            // The processing page binds to this same view model, so later message states appear on
            // it.
            await Shell.Current.Navigation.PushAsync(new RegisterCardProcessingPage(this));
            
            // Checked after the page push, so the no-network message appears on the processing
            // page, paired with RestartFlow, which reinitializes and pops back.
            if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
            {
                this.IsBusy = false;
                this.SetMessageState(GenericMessageState.GenericNoNetworkConnection);

                return;
            }

            // True when at least one certificate activated.
            bool registered = await this.RegisterCertificatesAsync();
            this.IsBusy = false;
            
            if (registered)
            {
                await Shell.Current.Navigation.PopToRootAsync();
            }
            else
            {
                this.SetMessageState(GenericMessageState.RegFailed);
            }
            
            return;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error while performing registration: {msg}", ex.Message);
            
            this.SetMessageState(GenericMessageState.RegFailedException);
            
            return;
        }
        finally
        {
            // Runs on every exit, including the early returns after a failed login; resetting the
            // length flag keeps Authenticate disabled until the PIN text changes again.
            this.IsBusy = false;
            tokenHelper.LogoutFromToken();
            this.IsPinCodeTextLengthValid = false;
        }
    }
    
    private bool CanAuthenticate()
    {
        return this.IsPinCodeTextLengthValid;
    }
    
    [RelayCommand]
    private async Task RestartFlowAsync()
    {
        await this.InitializeAsync();
        // The processing page is popped only after the state is reset to the start state.
        await Shell.Current.Navigation.PopAsync();
    }
    
    [RelayCommand]
    private async Task ResetRegistrationAsync()
    {
        // Resets state without leaving the current page, unlike RestartFlowAsync.
        await this.InitializeAsync();
    }
    
    #endregion


    public async Task InitializeAsync()
    {
        (ushort minPinLength, ushort maxPinLength) = await this.preferencesService.GetPinCodeLengthsAsync();

        this.MinPinLength = minPinLength;
        this.MaxPinLength = maxPinLength;

        this.PinHasErrors = false;
        this.IsPinCodeTextLengthValid = false;
        this.IsBusy = false;
        
        // The start state binds the primary button to AuthenticateCommand.
        this.SetMessageState(GenericMessageState.RegCardStart);
    }
    
    private async Task<bool> RegisterCertificatesAsync()
    {
        logger.LogDebug("Attempting to register the certificates");
        
        List<EnrollmentRegisterResult> activationResults = new List<EnrollmentRegisterResult>();

        foreach (CertificateRegistrationInfo entry in this.pendingRegistrations)
        {
            // Entries without certificates are skipped rather than counted as failures.
            if (entry.UnregisteredCertificates is null)
            {
                continue;
            }

            foreach (X509Certificate2 cert in entry.UnregisteredCertificates)
            {

                logger.LogDebug("Registering certificate: {cert}", cert.Subject);
                
                var sigHelper = new TokenSignatureHelper(this.activeTokenInfo.Token, cert);
                using CancellationTokenSource linkedTokenSource =
                    CancellationTokenSource.CreateLinkedTokenSource(this.cancellationTokenSource.Token);
                CancellationToken cancellationToken = linkedTokenSource.Token;

                // Activations are awaited one at a time, in list order; an exception here
                // propagates to AuthenticateAsync and yields RegFailedException.
                EnrollmentRegisterResult regResult = await this.enrollmentService.ActivateCertificateAsync(cert, 
                    sigHelper, cancellationToken);

                logger.LogDebug("Activation result: {result}", regResult.ToString());
                
                activationResults.Add(regResult);
            }
        }

        
        // Results such as (failure, ActivationSuccessful, failure) return true; the method returns
        // false if none succeeded, including when no certificate was processed at all.
        return activationResults.Any(result => result == EnrollmentRegisterResult.ActivationSuccessful);
    }
    
    private bool IsPinCodeValidLength()
    {
        // Both bounds are inclusive: with a minimum of 4 and a maximum of 8, lengths 4 and 8 pass
        // while 3 and 9 fail.
        return this.PinCodeEntryTextValue.Length >= this.MinPinLength && 
               this.PinCodeEntryTextValue.Length <= this.MaxPinLength;
    }
    
    private void SetMessageState(GenericMessageState messageState, string messageFooter = "")
    {
        // An empty footer keeps whatever footer was set before instead of clearing it.
        if (!string.IsNullOrEmpty(messageFooter))
        {
            this.CurrentMessageStateFooterText = messageFooter;
        }

        this.CurrentMessageState = messageState;
        switch (messageState)
        {
            // None and the start state share the Authenticate binding; unlisted states leave the
            // button text and command unchanged.
            case GenericMessageState.None:
            case GenericMessageState.RegCardStart:
                this.PrimaryButtonText = App.Authentication_Authenticate;
                this.PrimaryButtonCommand = this.AuthenticateCommand;
                
                break;
            case GenericMessageState.GenericNoNetworkConnection:
                this.PrimaryButtonText = App.Common_NoNetworkConnection_Button;
                this.PrimaryButtonCommand = this.RestartFlowCommand;
                
                break;
            case GenericMessageState.RegFailed:
                this.PrimaryButtonText = App.Registration_Failed_ButtonText;
                this.PrimaryButtonCommand = this.RestartFlowCommand;
                
                break;
            // Unlike RegFailed, an exception leads to ResetRegistration, which reinitializes
            // without popping a page.
            case GenericMessageState.RegFailedException:
                this.PrimaryButtonText = App.Registration_Failed_ButtonText;
                this.PrimaryButtonCommand = this.ResetRegistrationCommand;
                
                break;
            default:
                break;
        }
    }
}
