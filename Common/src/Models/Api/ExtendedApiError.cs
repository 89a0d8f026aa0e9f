/*
 * Maps the JSON error body of a failed call: a list of messages and a sub-status with a numeric
 * code and string values.
 */
using System.Text.Json.Serialization;

namespace Common.Models.Api;

/// <summary>
/// Error body of every failed backend call.
/// </summary>
public class ExtendedApiError {
    [JsonPropertyName("messages")]
    public List<string>? Messages { get; set; }

    [JsonPropertyName("subStatus")]
    public ApiSubStatus? SubStatus { get; set; }

    public class ApiSubStatus {
        [JsonPropertyName("code")]
        public int Code { get; set; }

        [JsonPropertyName("values")]
        public string[]? Values { get; set; }
    }
}
