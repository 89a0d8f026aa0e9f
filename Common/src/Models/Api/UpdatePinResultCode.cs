namespace Common.Models.Api;

/// <summary>
/// Defines the result codes for the UpdatePinAsync call
/// </summary>
public enum UpdatePinResultCode {
    /// <summary>
    /// Like the check codes, plus PinCodeUpdated once a change has succeeded.
    /// </summary>
    PinCodeOk,
    PinCodeNotOk,
    PinCodeUpdated,
    TooManyAttempts,
    BadParameters,
    ErrorOccurred
};
