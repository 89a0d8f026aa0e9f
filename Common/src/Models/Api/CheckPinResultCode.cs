namespace Common.Models.Api;

/// <summary>
/// Defines the result codes for the CheckPinAsync call
/// </summary>
public enum CheckPinResultCode {
    /// <summary>
    /// Outcome of a PIN check. PinCodeOk is the default value, so it is zero.
    /// </summary>
    PinCodeOk,
    PinCodeNotOk,
    TooManyAttempts,
    BadParameters,
    ErrorOccurred
};
