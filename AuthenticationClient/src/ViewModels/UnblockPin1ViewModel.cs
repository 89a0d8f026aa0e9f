/*
 * Drives a page that unblocks the authentication PIN of a token with a PUK code. The constructor
 * and ApplyQueryAttributes each start InitializeAsync in the background, which loads the PIN
 * length limits, builds the help text and resets the error and validity flags. Each of the three
 * validation commands sets one flag, and ExecutePinUnlockCommand is enabled only while all three
 * are true. ExecutePinUnlockAsync acts only when the token reports the authentication PIN as
 * blocked. It shows either a general error or a PUK error, or on success goes to the confirmation
 * page and clears the entries.
 */
using AuthenticationClient.Helpers;
using AuthenticationClient.Resources.Languages;
using AuthenticationClient.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Common.Helpers;
using Common.Models;
using Common.Services;
using Microsoft.Extensions.Logging;
using Tokens.Models;

namespace AuthenticationClient.ViewModels;
using App = AuthenticationClient.Resources.Languages.App;

public partial class UnblockPin1ViewModel: BaseViewModel, IQueryAttributable {
  private readonly IPreferencesService preferencesService;
  private readonly ILocalConfigurationService configurationService;
  private readonly ILogger logger;

  [ObservableProperty]
  private TokenInfo? activeTokenInfo;

  [ObservableProperty]
  private uint maxPinLength;

  [ObservableProperty]
  private uint minPinLength;

  /// <summary>
  /// This flag and the next two make up CanExecutePinUnlock, and any change to them raises
  /// CanExecuteChanged on ExecutePinUnlockCommand.
  /// </summary>
  [ObservableProperty]
  [NotifyCanExecuteChangedFor(nameof(ExecutePinUnlockCommand))]
  private bool isPukCodeTextLengthValid;

  [ObservableProperty]
  [NotifyCanExecuteChangedFor(nameof(ExecutePinUnlockCommand))]
  private bool isNewPinCodeTextValid;

  [ObservableProperty]
  [NotifyCanExecuteChangedFor(nameof(ExecutePinUnlockCommand))]
  private bool isConfirmPinCodeTextValid;

  /// <summary>
  /// The SecureString values are used for the digit check, the equality check and the unlock call,
  /// while the matching text values are used only for length checks.
  /// </summary>
  [ObservableProperty]
  private SecureString pukCodeEntryValue = new();

  [ObservableProperty]
  private SecureString newPinCodeEntryValue = new();

  [ObservableProperty]
  private SecureString confirmPinCodeEntryValue = new();

  [ObservableProperty]
  private string pukCodeEntryTextValue = string.Empty;

  [ObservableProperty]
  private string newPinCodeEntryTextValue = string.Empty;

  [ObservableProperty]
  private string confirmPinCodeEntryTextValue = string.Empty;

  [ObservableProperty]
  private bool pukHasErrors;

  [ObservableProperty]
  private string pukErrorMessage = string.Empty;

  [ObservableProperty]
  private string generalErrorMessage = string.Empty;

  [ObservableProperty]
  private bool showGeneralErrorMessage;

  [ObservableProperty]
  private string pukHelpText = string.Empty;

  [ObservableProperty]
  private string changePinHelpText = string.Empty;

  [ObservableProperty]
  private bool isPukPopoverVisible;

  [ObservableProperty]
  private bool isNewPinPopoverVisible;

  public UnblockPin1ViewModel(IPreferencesService preferencesService, ILocalConfigurationService configurationService, ILogger logger, IMenuService menuService)
    : base(menuService) {
    this.preferencesService = preferencesService;
    this.configurationService = configurationService;
    this.logger = logger;

    // The task is not awaited, so the constructor returns before the limits load. Until then
    // MinPinLength and MaxPinLength are 0, and any non-empty new PIN fails the length check.
    _ = Task.Run(async () => { await InitializeAsync(); });
  }

  [RelayCommand]
  public void ValidatePukCode() {
    // Any non-empty PUK passes, for example a single character.
    IsPukCodeTextLengthValid = PukCodeEntryTextValue.Length > 0;
  }

  [RelayCommand]
  public void ValidateNewPinCode() {
    bool containsOnlyNumericalCharacters =
      SecureStringHelper.SecureStringContainsOnly(NewPinCodeEntryValue, SecureStringHelper.NumericalCharacters);

    // With limits 4 and 8, "12345" is valid and "123" is not. The length comes from the text
    // value, while the digit check reads the SecureString.
    IsNewPinCodeTextValid = (NewPinCodeEntryTextValue.Length >= MinPinLength &&
                             NewPinCodeEntryTextValue.Length <= MaxPinLength) &&
                            containsOnlyNumericalCharacters;
    // Changing the new PIN can invalidate a confirmation that matched before, so the confirmation
    // is checked again.
    ValidateConfirmPinCode();
  }

  [RelayCommand]
  public void ValidateConfirmPinCode() {
    IsConfirmPinCodeTextValid =
      SecureStringHelper.IsSecureStringEqual(NewPinCodeEntryValue, ConfirmPinCodeEntryValue);
  }

  [RelayCommand]
  public void ClosePukPopoverTap() {
    IsPukPopoverVisible = false;
  }

  [RelayCommand]
  public void OpenPukPopoverTap() {
    IsPukPopoverVisible = true;
  }

  [RelayCommand]
  public void OpenNewPinPopoverTap() {
    IsNewPinPopoverVisible = true;
  }

  [RelayCommand]
  public void CloseNewPinPopoverTap() {
    IsNewPinPopoverVisible = false;
  }

  [RelayCommand]
  public async Task GoToPukInformationUrlAsync() {
    await Browser.OpenAsync(new Uri(configurationService.JalvetorInfoPinLockedUrl));
  }

  [RelayCommand]
  public async Task ReturnToRootPageAsync() {
    await Shell.Current.Navigation.PopToRootAsync();
  }

  public void ApplyQueryAttributes(IDictionary<string, object> query) {
    // An empty query leaves ActiveTokenInfo and the form unchanged. A non-empty query must contain
    // the "activeTokenInfo" key, or the indexer throws; a value of another type becomes null
    // through the as cast.
    if (query.Count != 0) {
      ActiveTokenInfo = query["activeTokenInfo"] as TokenInfo;
      _ = Task.Run(async () => { await InitializeAsync(); });
    }
  }

  [RelayCommand(CanExecute = nameof(CanExecutePinUnlock))]
  public async Task ExecutePinUnlockAsync() {
    // Direct calls skip the command's CanExecute gate, so the check is repeated here.
    if (!CanExecutePinUnlock()) {
      return;
    }

    // The null-forgiving operator assumes ApplyQueryAttributes has already supplied a token.
    TokenHelper tokenHelper = new(activeTokenInfo!.Token, logger);

    // If the PIN is not blocked, nothing happens: no message is shown and there is no navigation.
    if (activeTokenInfo.Token.IsPinBlocked(PinType.Authentication)) {
      (string? errorMessage, bool showGeneralErrorMessage) =
        tokenHelper.UnlockPin(PinType.Authentication, NewPinCodeEntryValue, PukCodeEntryValue, false);

      // This path returns without touching the PUK error state.
      if (showGeneralErrorMessage) {
        ShowGeneralErrorMessage = true;
        GeneralErrorMessage = string.IsNullOrEmpty(errorMessage)
                                ? string.Empty
                                : errorMessage;
        return;
      }

      ShowGeneralErrorMessage = false;

      PukErrorMessage = string.IsNullOrEmpty(errorMessage)
                          ? string.Empty
                          : errorMessage;
      // A null or empty message clears any earlier PUK error.
      PukHasErrors = !string.IsNullOrEmpty(PukErrorMessage);

      // An empty but non-null message still counts as a failure here: it is logged and there is no
      // navigation, even though PukHasErrors is false.
      if (errorMessage != null) {
        logger.LogError("PIN change unsuccessful: {0}", errorMessage);
        return;
      }

      logger.LogDebug("PIN code unlocked!");

      // The entries are cleared only after navigation completes.
      await Shell.Current.GoToAsync("UnblockPin1ConfirmationPage");
      PukCodeEntryValue.Clear();
      PukCodeEntryTextValue = string.Empty;
      NewPinCodeEntryValue.Clear();
      NewPinCodeEntryTextValue = string.Empty;
      ConfirmPinCodeEntryValue.Clear();
      ConfirmPinCodeEntryTextValue = string.Empty;
    }
  }

  public async Task InitializeAsync() {
    (ushort minPinCodeLength, ushort maxPinCodeLength) = await preferencesService.GetPinCodeLengthsAsync();

    MinPinLength = minPinCodeLength;
    MaxPinLength = maxPinCodeLength;

    // With equal limits such as 6 and 6, the single-length help text is used.
    if (MinPinLength == MaxPinLength) {
      ChangePinHelpText = string.Format(App.Change_Pin_Code_HelpMinLength, MinPinLength);
    } else {
      ChangePinHelpText = string.Format(App.Change_Pin_Code_HelpMinAndMaxLength, MinPinLength, MaxPinLength);
    }

    PukHasErrors = false;
    PukErrorMessage = string.Empty;
    ShowGeneralErrorMessage = false;
    GeneralErrorMessage = string.Empty;
    // Resetting the flags disables the unlock command until each field is validated again.
    IsPukCodeTextLengthValid = false;
    IsNewPinCodeTextValid = false;
    IsConfirmPinCodeTextValid = false;
  }

  private bool CanExecutePinUnlock() {
    return IsPukCodeTextLengthValid &&
           IsNewPinCodeTextValid &&
           IsConfirmPinCodeTextValid;
  }
}
