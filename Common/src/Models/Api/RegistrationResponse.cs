using System.Text.Json;
using System.Text.Json.Serialization;

namespace Common.Models.Api;

/// <summary>
/// Reply of /api/ra/v1/activate: the registered certificate as base64 DER.
/// </summary>
public class RegistrationResponse {
    [JsonPropertyName("certificate")]
    public string? Certificate { get; set; }

    public static RegistrationResponse? FromJson (string json) => JsonSerializer.Deserialize<RegistrationResponse>(json);
}
