using AuthenticationClient.Resources.Languages;
using Common.Helpers;
using Common.Models;
using Microsoft.Extensions.Logging;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System.Security.Cryptography.X509Certificates;
using Tokens;
using Tokens.Implementations;
using Tokens.Models;

namespace AuthenticationClient.Helpers;
using App = AuthenticationClient.Resources.Languages.App;

/// <summary>
/// Wraps an IToken and turns PKCS#11 result codes from login, PIN change and PUK unlock into
/// localized messages, so callers only check for a null message.
/// </summary>
public class TokenHelper
{
    #region Private variables

    private readonly IToken activeToken;
    private readonly ILogger? logger;

    #endregion

    #region Constructor

    /// <summary>
    /// Initializes a new instance with token operation context.
    /// </summary>
    public TokenHelper(IToken token, ILogger? logger = null)
    {
        activeToken = token;
        this.logger = logger;
    }

    #endregion

    #region Public methods

    /// <summary>
    /// Logs in to the token.
    /// </summary>
    /// <returns>Error message. Null if no error is encountered.</returns>
    public string? LoginToToken(PinType pinType, SecureString pinCode)
    {
        string? errorMessage = null;

        try
        {
            logger?.LogDebug("Trying to log in to token");
            activeToken.Login(pinType, pinCode);
            logger?.LogDebug("Token login successful");
        }
        catch (Pkcs11Exception ex)
        {
            logger?.LogError(ex, "Token login failed:");

            switch (ex.RV)
            {
                case CKR.CKR_PIN_INCORRECT:

                    // The final-try flag is read after the failed attempt, so it reflects the
                    // retry count the card has just lowered.
                    if (activeToken.IsPinFinalTry(pinType))
                    {
                        logger?.LogDebug("Login failed, Incorrect PIN -- last try");
                        errorMessage = App.Authentication_WrongPinFinalTry;
                    }
                    else
                    {
                        logger?.LogDebug("Login failed, Incorrect PIN");
                        errorMessage = App.Authentication_WrongPin;
                    }

                    break;
                case CKR.CKR_PIN_LOCKED:
                    logger?.LogDebug("Login failed, PIN locked");
                    errorMessage = App.Authentication_PinLocked;
                    break;
                case CKR.CKR_PIN_INVALID:
                    logger?.LogDebug("Login failed, invalid PIN characters");
                    errorMessage = App.Authentication_PinInvalidCharacters;
                    break;
                // The card keeps a session logged in from a previous attempt. Logging out and
                // calling this method again gives a fresh login with the same PIN.
                case CKR.CKR_USER_ALREADY_LOGGED_IN:
                    logger?.LogDebug("User already logged in to token. Logging out and trying again.");

                    try
                    {
                        logger?.LogDebug("Logging out from token");
                        activeToken.Logout(pinType);

                        logger?.LogDebug("Retrying to login to token");
                        // If the retried login fails the same way, it will log out and retry
                        // again, because the recursion has no depth limit.
                        return LoginToToken(pinType, pinCode);
                    }
                    catch (Pkcs11Exception logoutException)
                    {
                        logger?.LogError(logoutException, "Unexpected error while performing logout");

                        // If the logout fails, the login is not retried and the user gets the
                        // general card error.
                        errorMessage = App.General_UnexpectedCardError;
                    }

                    break;
                default:
                    logger?.LogDebug("Login failed, Unexpected card error");

                    errorMessage = App.General_UnexpectedCardError;
                    break;
            }
        }

        return errorMessage;
    }

    /// <summary>
    /// Always logs out the Authentication PIN. A token that was never logged in is only logged at
    /// debug level, and other failures are logged but not thrown.
    /// </summary>
    public void LogoutFromToken()
    {
        try
        {
            logger?.LogDebug("Logging out from token");
            activeToken.Logout(PinType.Authentication);
        }
        catch (Pkcs11Exception ex)
        {
            if (ex.RV == CKR.CKR_USER_NOT_LOGGED_IN)
            {
                logger?.LogDebug("Logout not needed as user is not loggedin");
            }
            else
            {
                logger?.LogError(ex, "Unexpected error while performing logout");
            }
        }
    }

    /// <summary>
    /// Changes PIN on the token.
    /// </summary>
    /// <returns>Error message. Null if no error is encountered.</returns>
    public string? ChangePin(PinType pinType, SecureString pinCode, SecureString newPinCode)
    {
        try
        {
            // Even if we currently only support Authentication PIN changing, we provide the pin type and code for future support and flexibility.
            activeToken.ChangePIN(PinType.Authentication, pinCode, newPinCode);
        }
        catch (Pkcs11Exception ex)
        {
            // CKR_PIN_INVALID has its own message; any other card error gets the general one.
            if (ex.RV == CKR.CKR_PIN_INVALID)
            {
                return App.PIN_Code_Invalid_Text;
            }

            logger?.LogError(ex, "Change PIN failed, Unexpected card error");
            return App.General_UnexpectedCardError;
        }

        return null;
    }

    /// <summary>
    /// Unlocks PIN code associated with specified PinType.
    /// </summary>
    /// <returns>Error message. Null if no error is encountered.</returns>
    public (string? errorMessage, bool displayGeneralError) UnlockPin(PinType pinType, SecureString newPinCode, SecureString pukCode, bool displayGeneralError = false)
    {
        string? errorMessage = null;
        try
        {
            // Even if we currently only support Authentication Pin unlocking, we provide the pin type and code for future support and flexibility.
            activeToken.UnblockPIN(pinType, newPinCode, pukCode);
        }
        catch (Pkcs11Exception ex)
        {
            switch (ex.RV)
            {
                // An incorrect code here is the PUK. Its final-try state comes from the SO PIN
                // flags of the Authentication slot, whatever pinType was passed.
                case CKR.CKR_PIN_INCORRECT:

                    if (activeToken.GetTokenFlags(PinType.Authentication).SoPinFinalTry)
                    {
                        logger?.LogDebug("Unlock PIN failed, Incorrect PUK -- last try");
                        errorMessage = App.PUK_Wrong_Code_Final_Try;
                    }
                    else
                    {
                        logger?.LogDebug("Unlock PIN failed, Incorrect PUK");
                        errorMessage = App.PUK_Wrong_Code;
                    }

                    break;
                case CKR.CKR_PIN_LOCKED:
                    logger?.LogDebug("Unlock PIN failed, PUK locked");
                    errorMessage = App.PUK_Locked_Error;
                    break;
                case CKR.CKR_PIN_INVALID:
                    logger?.LogDebug("Unlock PIN failed, PUK or PIN containing invalid characters");
                    displayGeneralError = true;
                    errorMessage = App.Unblock_PIN1_Invalid_PUK_Or_PIN;
                    break;
                case CKR.CKR_PIN_LEN_RANGE:
                    logger?.LogDebug("Unlocking PIN failed, PUK bad length");
                    errorMessage = App.PUK_Bad_Length;
                    break;
                // Any other result code is shown as the general card error.
                default:
                    logger?.LogDebug("Unlock PIN failed, Unexpected card error");
                    displayGeneralError = true;
                    errorMessage = App.General_UnexpectedCardError;
                    break;
            }
        }

        return (errorMessage, displayGeneralError);
    }
    #endregion
}

/// <summary>
/// Signs with the card key behind the Authentication PIN, using SHA-256 with RSA PKCS#1 v1.5. The
/// token must already be logged in to that PIN.
/// </summary>
public class TokenSignatureHelper : ISignatureHelper
{
    #region Private variables

    private readonly IToken token;
    private readonly X509Certificate2 certificate;

    #endregion

    #region Constructor

    /// <summary>
    /// Initializes a new instance with token operation context.
    /// </summary>
    public TokenSignatureHelper(IToken token, X509Certificate2 certificate)
    {
        this.token = token;
        this.certificate = certificate;
    }

    #endregion

    #region Interface ISignatureHelper

    /// <summary>
    /// Signs the specified data.
    /// </summary>
    /// <returns>Value of byte[] type that represents signature.</returns>
    public async Task<byte[]> SignAsync(byte[] signData)
    {
        // The mechanism is built from the Authentication slot's factories, so it matches the slot
        // that Sign uses below.
        ISlot slot = token.GetTokenSlots()[PinType.Authentication];
        IMechanism signatureMechanism = slot.Factories.MechanismFactory.Create(CKM.CKM_SHA256_RSA_PKCS);

        byte[] signature = Array.Empty<byte>();

        // Runs the blocking card call on a worker thread so the UI thread stays responsive during
        // signing.
        await Task.Run(() =>
        {
            signature = token.Sign(PinType.Authentication, certificate, signData, signatureMechanism);
        });
        
        return signature;
    }

    /// <summary>
    /// Verifies specified signature for specified data.
    /// </summary>
    /// <returns>Boolean value that represents verification result.</returns>
    public bool Verify(byte[] signedData, byte[] signature)
    {
        throw new NotSupportedException();
    }

    #endregion
}
