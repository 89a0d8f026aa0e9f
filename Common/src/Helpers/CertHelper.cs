using Microsoft.Extensions.Logging;

namespace Common.Helpers;

/// <summary>
/// Holds the logger the app hands to the certificate helpers at startup.
/// </summary>
public static class CertHelper {
    public static ILogger? Logger { get; set; }
}
