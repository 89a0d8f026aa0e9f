using System.Text.Json.Serialization;

namespace Common.Models;

/// <summary>
/// Status of one certificate as the certificate status call reports it.
/// </summary>
public class CertificateStatus {
    [JsonPropertyName("revocationStatus")]
    public RevocationStatus RevocationStatus { get; set; } = new();

    [JsonPropertyName("levelOfAssurance")]
    public LevelOfAssuranceType LevelOfAssurance { get; set; }
}
