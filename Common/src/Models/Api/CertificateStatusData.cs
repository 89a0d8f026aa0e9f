using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Common.Models.Api;

/// <summary>
/// Reply of the certificate status call: statuses keyed by the lower-case SHA-1 thumbprint.
/// </summary>
public class CertificateStatusData : Dictionary<string, CertificateStatus> {
    public static ILogger? Logger { get; set; }

    /// <summary>
    /// Returns null when the body cannot be read; the error is logged.
    /// </summary>
    public static CertificateStatusData? FromJson (string json) {
        try {
            var parsed = JsonSerializer.Deserialize<Dictionary<string, CertificateStatus>>(json);
            var data = new CertificateStatusData();
            foreach (var entry in parsed ?? new()) {
                data[entry.Key.ToLower()] = entry.Value;
            }
            return data;
        }
        catch (JsonException ex) {
            Logger?.LogError(ex, "Could not read certificate status data");
            return null;
        }
    }
}
