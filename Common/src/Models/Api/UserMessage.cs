using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace Common.Models.Api;

/// <summary>
/// A server message shown to the user. DoNotShow is set on the client only.
/// </summary>
public class UserMessage {
    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("message")]
    public string Message { get; set; } = string.Empty;

    public bool DoNotShow { get; set; }

    /// <summary>
    /// Hex SHA-256 of title and message, the key under which a hidden message is remembered.
    /// </summary>
    public string GetHash () => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{Title}\n{Message}")));
}
