/*
 * Runs the change of a token's authentication PIN. The token arrives through query attributes,
 * which also triggers a reset of the page state, and the allowed PIN lengths are loaded from
 * preferences. As the user types, the current, new and confirmation entries are validated, and the
 * change command is enabled only when all three checks pass. Running the change logs into the
 * token with the old PIN and then changes it. A failed login moves to an unblock page when the PIN
 * is now blocked, and a successful change moves to a confirmation page.
 */
using System.Diagnostics.CodeAnalysis;
using AuthenticationClient.Helpers;
using AuthenticationClient.Models;
using AuthenticationClient.Resources.Languages;
using AuthenticationClient.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Common.Helpers;
using Common.Models;
using Common.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Tokens.Models;

namespace AuthenticationClient.ViewModels;
using App = AuthenticationClient.Resources.Languages.App;

public partial class ChangePin1ViewModel : BaseViewModel, IQueryAttributable
{
    private readonly ILogger logger;
    private readonly IPreferencesService preferencesService;

    /// <summary>
    /// Set only in InitializeAsync. Until then both bounds are zero, so the length checks accept
    /// only an empty entry.
    /// </summary>
    [ObservableProperty] public uint minPinLength;
    [ObservableProperty] public uint maxPinLength;
    [ObservableProperty] private TokenInfo? activeTokenInfo;
    /// <summary>
    /// Token calls, the digit check and the match check read these SecureString values, while the
    /// length checks read the string fields below.
    /// </summary>
    [ObservableProperty] private SecureString pinCodeEntryValue = new();
    [ObservableProperty] private SecureString newPinCodeEntryValue = new();
    [ObservableProperty] private SecureString confirmPinCodeEntryValue = new();
    [ObservableProperty] private string pinCodeEntryTextValue = string.Empty;
    [ObservableProperty] private string newPinCodeEntryTextValue = string.Empty;
    [ObservableProperty] private string confirmPinCodeEntryTextValue = string.Empty;
    /// <summary>
    /// Each change of these three flags re-queries CanExecutePinChange, so the change command's
    /// enabled state follows them.
    /// </summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(ExecutePinChangeCommand))] private bool isPinCodeTextLengthValid;
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(ExecutePinChangeCommand))] private bool isNewPinCodeTextValid;
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(ExecutePinChangeCommand))] private bool isConfirmPinCodeTextValid;
    [ObservableProperty] private string pinErrorMessage = string.Empty;
    [ObservableProperty] private bool pinHasErrors;
    [ObservableProperty] private string newPinErrorMessage = string.Empty;
    [ObservableProperty] private bool newPinHasErrors;
    [ObservableProperty] private bool isPopoverViewVisible;
    [ObservableProperty] private string changePinHelpText = string.Empty;

    public ChangePin1ViewModel(IPreferencesService preferencesService, ILogger logger, IMenuService menuService) : base(menuService)
    {
        this.preferencesService = preferencesService;
        this.logger = logger;

        // Started without awaiting on a background thread, so exceptions from InitializeAsync are
        // not observed here.
        _ = Task.Run(async () => { await InitializeAsync(); });
    }

    [RelayCommand]
    public void PinCodeTextChanged()
    {
        IsPinCodeTextLengthValid = IsPinCodeLengthValid();
    }

    [RelayCommand]
    public void ValidateNewPinCode()
    {
        IsNewPinCodeTextValid = IsNewPinCodeValid();
        // Confirmation validity depends on IsNewPinCodeTextValid, so it is rechecked only after
        // that flag is set.
        ValidateConfirmPinCode();
    }

    [RelayCommand]
    public void ValidateConfirmPinCode()
    {
        IsConfirmPinCodeTextValid = IsConfirmPinCodeValid();
    }

    [RelayCommand(CanExecute = nameof(CanExecutePinChange))]
    public async Task ExecutePinChangeAsync()
    {
        // Repeats the CanExecute rule for direct calls. activeTokenInfo must already be set
        // through ApplyQueryAttributes.
        if (!CanExecutePinChange()) return;

        var tokenHelper = new TokenHelper(activeTokenInfo.Token, logger);
        try
        {
            // Login with the old PIN
            var errorMessage = tokenHelper.LoginToToken(PinType.Authentication, PinCodeEntryValue);

            // A null or empty message clears the shown error. Only null counts as success at the
            // check below, so an empty message still stops the change.
            PinErrorMessage = string.IsNullOrEmpty(errorMessage) ? string.Empty : errorMessage;
            PinHasErrors = !string.IsNullOrEmpty(PinErrorMessage);

            if (errorMessage != null)
            {
                logger.LogError("Login unsuccessful: {0}", errorMessage);
                // The page moves to unblocking only if this failed attempt left the PIN blocked.
                // Otherwise the user stays here to retry.
                if (activeTokenInfo.Token.IsPinBlocked(PinType.Authentication))
                {
                    var navigationParameters = new NavigationParameters("activeTokenInfo", activeTokenInfo);
                    await GotoPage("UnblockPin1Page", navigationParameters.GetParameters(), false);
                }

                return;
            }

            // Change the PIN
            errorMessage = tokenHelper.ChangePin(PinType.Authentication, PinCodeEntryValue, NewPinCodeEntryValue);

            NewPinErrorMessage = string.IsNullOrEmpty(errorMessage) ? string.Empty : errorMessage;
            NewPinHasErrors = !string.IsNullOrEmpty(NewPinErrorMessage);

            if (errorMessage != null)
            {
                logger.LogError("Change PIN unsuccessful: {0}", errorMessage);
                return;
            }

            logger.LogDebug("PIN code changed");

            await Shell.Current.GoToAsync("ChangePin1ConfirmationPage");

            // The entries are cleared only after navigation to the confirmation page completes.
            PinCodeEntryValue.Clear();
            NewPinCodeEntryValue.Clear();
            ConfirmPinCodeEntryValue.Clear();
            PinCodeEntryTextValue = string.Empty;
            NewPinCodeEntryTextValue = string.Empty;
            ConfirmPinCodeEntryTextValue = string.Empty;
        }
        finally
        {
            // Runs on every path, including early returns and exceptions, so the login session
            // never outlives this call.
            tokenHelper.LogoutFromToken();
        }
    }

    public async Task InitializeAsync()
    {
        // Get PIN code length
        (var minPinLength, var maxPinLength) = await preferencesService.GetPinCodeLengthsAsync();
        MinPinLength = minPinLength;
        MaxPinLength = maxPinLength;

        // Example: lengths 4 and 4 give the single-length help text, while 4 and 8 give the
        // min-and-max text.
        if (MinPinLength == MaxPinLength)
        {
            ChangePinHelpText = string.Format(App.Change_Pin_Code_HelpMinLength, MinPinLength);
        }
        else
        {
            ChangePinHelpText = string.Format(App.Change_Pin_Code_HelpMinAndMaxLength, MinPinLength, MaxPinLength);
        }

        // This method runs from background tasks, so the bound flags are reset on the main thread.
        // The entry values themselves are not cleared here.
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            IsPopoverViewVisible = false;

            IsConfirmPinCodeTextValid = false;
            IsNewPinCodeTextValid = false;
            IsPinCodeTextLengthValid = false;

            PinHasErrors = false;
            PinErrorMessage = string.Empty;

            NewPinHasErrors = false;
            NewPinErrorMessage = string.Empty;
        });
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // An empty query leaves the current token and state unchanged.
        if (query.Count == 0) return;

        // If the key is missing from a non-empty query, the indexer throws. If the value is not a
        // TokenInfo, the as cast yields null.
        ActiveTokenInfo = query["activeTokenInfo"] as TokenInfo;

        _ = Task.Run(async () => { await InitializeAsync(); });
    }

    #region Commands

    [RelayCommand]
    public async Task ReturnToRootPageAsync()
    {
        // Discards every page above the navigation root.
        await Shell.Current.Navigation.PopToRootAsync();
    }

    [RelayCommand]
    public void ClosePopoverTap()
    {
        IsPopoverViewVisible = false;
    }

    [RelayCommand]
    public void OpenPopoverView()
    {
        IsPopoverViewVisible = true;
    }

    #endregion

    #region Private methods

    private bool IsPinCodeLengthValid()
    {
        // Counts characters of any kind. With bounds 4 and 8, "123" fails, "1234" passes and nine
        // characters fail.
        return PinCodeEntryTextValue.Length >= MinPinLength && PinCodeEntryTextValue.Length <= MaxPinLength;
    }

    private bool IsNewPinCodeValid()
    {
        // The digit test runs on the SecureString, while the length test uses the text string.
        var newPinCodeEntryTextValueContainNumericValuesOnly =
            SecureStringHelper.SecureStringContainsOnly(NewPinCodeEntryValue, SecureStringHelper.NumericalCharacters);
        return (NewPinCodeEntryTextValue.Length >= MinPinLength &&
                NewPinCodeEntryTextValue.Length <= MaxPinLength) && newPinCodeEntryTextValueContainNumericValuesOnly;
    }

    private bool IsConfirmPinCodeValid()
    {
        // A match alone is not enough, so two equal but invalid entries still give false.
        return SecureStringHelper.IsSecureStringEqual(NewPinCodeEntryValue, ConfirmPinCodeEntryValue) && IsNewPinCodeTextValid;
    }

    private bool CanExecutePinChange()
    {
        return IsPinCodeTextLengthValid && IsNewPinCodeTextValid &&  IsConfirmPinCodeTextValid;
    }

    #endregion
}
