using System.Text.Json.Serialization;

namespace Common.Models.Api;

/// <summary>
/// Body of the certificate status call: the certificates as standard base64 DER.
/// </summary>
public class RevocationStatusRequest {
    [JsonPropertyName("certificates")]
    public string[] Certificates { get; set; } = Array.Empty<string>();
}
