using System.Text.Json.Serialization;

namespace Common.Models.Api;

/// <summary>
/// Body of /api/auth/v1/start. Credential ids are base64url; an empty token only checks the
/// registration of the ids.
/// </summary>
public class AuthStartRequest {
    [JsonPropertyName("credentialIds")]
    public string[] CredentialIds { get; set; } = Array.Empty<string>();

    [JsonPropertyName("autoStartToken")]
    public string AutoStartToken { get; set; } = string.Empty;
}
