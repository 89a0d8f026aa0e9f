using System.Text.Json.Serialization;

namespace Common.Models;

/// <summary>
/// Revocation check of one certificate; Reason tells why a certificate is not accepted and is
/// null when the server sends none.
/// </summary>
public class RevocationStatus {
    [JsonPropertyName("status")]
    public CredentialStatus Status { get; set; }

    [JsonPropertyName("reason")]
    public RevocationReason? Reason { get; set; }
}
