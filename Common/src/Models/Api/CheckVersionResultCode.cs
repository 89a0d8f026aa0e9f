namespace Common.Models.Api;

/// <summary>
/// Defines the result codes for the version check
/// </summary>
public enum CheckVersionResultCode {
    /// <summary>
    /// Outcome of a version check. Success is the default value.
    /// </summary>
    CheckVersionSucceeded,
    ErrorOccurred,
    Unknown
};
