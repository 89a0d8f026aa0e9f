using System.Text.Json;
using System.Text.Json.Serialization;
using Fido2NetLib;

namespace Common.Models.Fido2;

/// <summary>
/// The server's pending authentication or signing request (WebAuthn assertion options). The
/// extensions hold "oobauth"/"oobsign" as base64url UTF-8 JSON and "correlationId" as plain text.
/// </summary>
public class PublicKeyCredentialRequestOptions {
    [JsonPropertyName("challenge")]
    [JsonConverter(typeof(Base64UrlConverter))]
    public byte[] Challenge { get; set; } = Array.Empty<byte>();

    [JsonPropertyName("timeout")]
    public uint? Timeout { get; set; }

    [JsonPropertyName("rpId")]
    public string? RpId { get; set; }

    [JsonPropertyName("allowCredentials")]
    public List<PublicKeyCredentialDescriptor>? AllowCredentials { get; set; }

    [JsonPropertyName("userVerification")]
    public UserVerificationType? UserVerification { get; set; }

    [JsonPropertyName("extensions")]
    public Dictionary<string, string>? Extensions { get; set; }

    public static PublicKeyCredentialRequestOptions? FromJson (string json) => JsonSerializer.Deserialize<PublicKeyCredentialRequestOptions>(json);
}
