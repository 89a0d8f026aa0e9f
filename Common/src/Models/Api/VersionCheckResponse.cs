/*
 * Maps the server's version check reply: whether the OS and app versions are allowed.
 */
using System.Text.Json.Serialization;

namespace Common.Models.Api;

public class VersionCheckResponse {
    [JsonPropertyName("allowOsVersion")]
    public bool AllowOsVersion { get; set; }

    [JsonPropertyName("allowAppVersion")]
    public bool AllowAppVersion { get; set; }
}
