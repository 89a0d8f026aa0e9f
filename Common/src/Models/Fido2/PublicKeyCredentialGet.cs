/*
 * Serializes a WebAuthn assertion as JSON; Base64UrlConverter writes every byte array as base64url
 * text.
 */
using System.Text.Json.Serialization;
using Fido2NetLib;

namespace Common.Models.Fido2;

/// <summary>
/// An answer to a pending request (WebAuthn assertion) as sent to /api/auth/v1/complete.
/// </summary>
public class PublicKeyCredentialGet {
    /// <summary>
    /// Under WebAuthn, id is the base64url form of rawId; the two are set independently, so both
    /// must name the same credential.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("rawId")]
    [JsonConverter(typeof(Base64UrlConverter))]
    public byte[] RawId { get; set; } = Array.Empty<byte>();

    [JsonPropertyName("type")]
    public KeyType Type { get; set; }

    [JsonPropertyName("response")]
    public AssertionResponse Response { get; set; } = new();

    public class AssertionResponse {
        [JsonPropertyName("authenticatorData")]
        [JsonConverter(typeof(Base64UrlConverter))]
        public byte[] AuthenticatorData { get; set; } = Array.Empty<byte>();

        /// <summary>
        /// The authenticator's signature over the authenticator data followed by the SHA-256 of
        /// clientDataJSON, as WebAuthn defines it.
        /// </summary>
        [JsonPropertyName("signature")]
        [JsonConverter(typeof(Base64UrlConverter))]
        public byte[] Signature { get; set; } = Array.Empty<byte>();

        [JsonPropertyName("clientDataJSON")]
        [JsonConverter(typeof(Base64UrlConverter))]
        public byte[] ClientDataJson { get; set; } = Array.Empty<byte>();

        /// <summary>
        /// Nullable, because WebAuthn allows an assertion without a user handle.
        /// </summary>
        [JsonPropertyName("userHandle")]
        [JsonConverter(typeof(Base64UrlConverter))]
        public byte[]? UserHandle { get; set; }
    }
}
