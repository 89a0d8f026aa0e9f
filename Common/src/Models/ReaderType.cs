using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace Common.Models;

/// <summary>
/// Describes the possible values for reader type when generating qr-codes
/// and adding new readers in the configuration options
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter))]
public enum ReaderType {

    /// <summary>
    /// Readertype for ADMIN
    /// </summary>
    [EnumMember(Value = "admin")]
    Administrator,

    /// <summary>
    /// Readertype for USER
    /// </summary>
    [EnumMember(Value = "user")]
    User,
};
