namespace Common.Services;

/// <summary>
/// Represents the result of the AuthenticationSession call
/// </summary>
public enum AuthenticationSessionResult {
    /// <summary>
    /// Outcome of an authentication session, ranging from session state and credential revocation
    /// to user cancellation and a biometric lockout.
    /// </summary>
    SessionExists,
    SessionCompleted,
    NoSessionExists,
    RevokedCredential,
    UnknownRevocationStatus,
    MissingCredential,
    CredentialConflict,
    BadParameters,
    ErrorOccurred,
    CompleteFailed,
    ActionCancelled,
    BiometricsLockout,
    RegistrationNotEnabled,
    RegistrationConditionNotMet
}
