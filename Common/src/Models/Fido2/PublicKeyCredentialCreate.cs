/*
 * Serializes a new WebAuthn credential as JSON; Base64UrlConverter writes each byte array as
 * base64url text.
 */
using System.Text.Json.Serialization;
using Fido2NetLib;

namespace Common.Models.Fido2;

/// <summary>
/// A new credential (WebAuthn attestation) as sent to /api/ra/v1/activate.
/// </summary>
public class PublicKeyCredentialCreate {
    /// <summary>
    /// WebAuthn expects id to be the base64url form of rawId; both are set separately, so callers
    /// must keep them matching.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("rawId")]
    [JsonConverter(typeof(Base64UrlConverter))]
    public byte[] RawId { get; set; } = Array.Empty<byte>();

    [JsonPropertyName("type")]
    public KeyType Type { get; set; }

    [JsonPropertyName("response")]
    public AttestationResponse Response { get; set; } = new();

    public class AttestationResponse {
        /// <summary>
        /// Kept as raw bytes; only their JSON text form changes.
        /// </summary>
        [JsonPropertyName("attestationObject")]
        [JsonConverter(typeof(Base64UrlConverter))]
        public byte[] AttestationObject { get; set; } = Array.Empty<byte>();

        [JsonPropertyName("clientDataJSON")]
        [JsonConverter(typeof(Base64UrlConverter))]
        public byte[] ClientDataJson { get; set; } = Array.Empty<byte>();
    }
}
