/*
 * Maps a JSON body that holds one optional message string.
 */
using System.Text.Json.Serialization;

namespace Common.Models.Api;

public class MessageResponse {
    [JsonPropertyName("message")]
    public string? Message { get; set; }
}
