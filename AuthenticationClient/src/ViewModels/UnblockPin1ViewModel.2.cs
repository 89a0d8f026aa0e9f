/*
 * Holds the state for unblocking PIN1 with a PUK: the active token, the PIN length bounds, the
 * PUK, new PIN and confirmation entries, their validity flags, error and help texts, and popover
 * visibility flags. Each field becomes a generated property that raises change notifications. Each
 * method becomes a generated command, named with a Command suffix, that the page can bind to.
 */
using System.Collections.Generic;
using AuthenticationClient.Helpers;
using Common.Models;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using Tokens.Models;
using Tokens.Services;

namespace AuthenticationClient.ViewModels;

public partial class UnblockPin1ViewModel : BaseViewModel, IQueryAttributable
{
    [ObservableProperty]
    public TokenInfo activeTokenInfo;

    [ObservableProperty]
    public uint maxPinLength;

    [ObservableProperty]
    public uint minPinLength;

    /// <summary>
    /// Each entry is kept twice, once as a SecureString value and once as plain text in the
    /// matching TextValue field below.
    /// </summary>
    [ObservableProperty]
    public SecureString pukCodeEntryValue;

    [ObservableProperty]
    public SecureString newPinCodeEntryValue;

    [ObservableProperty]
    public SecureString confirmPinCodeEntryValue;

    [ObservableProperty]
    public string pukCodeEntryTextValue;

    [ObservableProperty]
    public string newPinCodeEntryTextValue;

    [ObservableProperty]
    public string confirmPinCodeEntryTextValue;

    [ObservableProperty]
    public string pukErrorMessage;

    [ObservableProperty]
    public string generalErrorMessage;

    [ObservableProperty]
    public string pukHelpText;

    [ObservableProperty]
    public string changePinHelpText;

    [ObservableProperty]
    public bool isPukCodeTextLengthValid;

    [ObservableProperty]
    public bool isNewPinCodeTextValid;

    [ObservableProperty]
    public bool isConfirmPinCodeTextValid;

    [ObservableProperty]
    public bool pukHasErrors;

    [ObservableProperty]
    public bool showGeneralErrorMessage;

    [ObservableProperty]
    public bool isPukPopoverVisible;

    [ObservableProperty]
    public bool isNewPinPopoverVisible;
    
    /// <summary>
    /// The generated ValidatePukCodeCommand has no CanExecute condition, so it can always run.
    /// </summary>
    [RelayCommand]
    public void ValidatePukCode()
    {
    }

    [RelayCommand]
    public void ValidateNewPinCode()
    {
    }

    [RelayCommand]
    public void ValidateConfirmPinCode()
    {
    }

    /// <summary>
    /// Open and close commands come in pairs for the PUK and new PIN popovers, matching
    /// IsPukPopoverVisible and IsNewPinPopoverVisible.
    /// </summary>
    [RelayCommand]
    public void ClosePukPopoverTap()
    {
    }

    [RelayCommand]
    public void OpenPukPopoverTap()
    {
    }

    [RelayCommand]
    public void OpenNewPinPopoverTap()
    {
    }

    [RelayCommand]
    public void CloseNewPinPopoverTap()
    {
    }

    /// <summary>
    /// Shell passes navigation parameters to this method as a dictionary that maps each name to an
    /// object.
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
    }
}
