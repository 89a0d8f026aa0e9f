/*
 * Lists the messages a page can show in its message view, with None as the value that hides it.
 */
namespace AuthenticationClient.Helpers;

/// <summary>
/// The message a page shows in its GenericMessageView. None hides the view.
/// </summary>
public enum GenericMessageState
{
    /// <summary>
    /// None is zero, so a default or unset state shows nothing. The other members count up from 1
    /// in the order declared, so inserting a member renumbers every member after it.
    /// </summary>
    None = 0,
    AppCantGetConfiguration,
    AppCantValidateConfiguration,
    AppHardwareNotSupported,
    AppInvalidAppVersion,
    AppInvalidOsVersion,
    AuthFailed,
    AuthFailedChangeEnvironment,
    AuthInvalidLoa,
    AuthOrSignFailed,
    AuthOrSignFailedSwitchEnvironment,
    AuthenticationTimeoutTransaction,
    CardManagementCardReadError,
    CardManagementCommunicationError,
    CardManagementMissingSoftware,
    CardManagementMissingValidCertificates,
    CredentialExpired,
    CredentialExpiresSoon,
    GenericNoNetworkConnection,
    GenericServerConnectError,
    GenericServerTimeout,
    RegCardStart,
    RegFailed,
    RegFailedException,
    RegNotAllowed,
    UnknownError,
    Warning,
    Error,
    MessageSent,
    PincodeVerified,
    ConfirmPin1Change,
    ConfirmPin1Unlocked
}
