using System.Text.Json.Serialization;
using Fido2NetLib;

namespace Common.Models.Fido2;

/// <summary>
/// One credential the server allows for a request.
/// </summary>
public class PublicKeyCredentialDescriptor {
    [JsonPropertyName("type")]
    public KeyType Type { get; set; }

    [JsonPropertyName("id")]
    [JsonConverter(typeof(Base64UrlConverter))]
    public byte[]? Id { get; set; }
}
