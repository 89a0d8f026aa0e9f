namespace Common.Models.Api;

/// <summary>
/// Defines the result codes for the GetConfigurationResultCode call
/// </summary>
public enum GetConfigurationResultCode {

    /// <summary>
    /// Separates fetch results from validate results. ConfigurationUnchanged means nothing new was
    /// applied.
    /// </summary>
    GetOk,
    GetNotOk,
    ValidateOk,
    ValidateNotOk,
    ConfigurationUnchanged,
    BadParameters,
    ErrorOccurred
};
