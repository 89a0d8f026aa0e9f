/*
 * JSON body that pairs a person identifier with an activation code, which may be null.
 */
using System.Text.Json.Serialization;

namespace Common.Models.Api;

public class RaConnectRequest {
    [JsonPropertyName("personIdentifier")]
    public string PersonIdentifier { get; set; } = string.Empty;

    [JsonPropertyName("activationCode")]
    public string? ActivationCode { get; set; }
}
