/*
 * Credential status values, serialized as upper-case strings such as ACCEPTED; Undefined carries
 * no EnumMember value and is the zero default.
 */
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace Common.Models;

[JsonConverter(typeof(JsonStringEnumMemberConverter))]
public enum CredentialStatus {

    Undefined,

    [EnumMember(Value = "ACCEPTED")]
    Accepted,

    [EnumMember(Value = "REVOKED")]
    Revoked,

    [EnumMember(Value = "INVALID")]
    Invalid,

    [EnumMember(Value = "NOT_EXECUTED")]
    NotExecuted,
};
