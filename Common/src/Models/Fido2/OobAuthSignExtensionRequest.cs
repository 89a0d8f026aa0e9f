using System.Text.Json.Serialization;

namespace Common.Models.Fido2;

/// <summary>
/// What an authentication or signing request shows the user: the ordering organisation and its
/// message.
/// </summary>
public abstract class OobAuthSignExtensionRequest : OobExtensionRequest {
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }
}
