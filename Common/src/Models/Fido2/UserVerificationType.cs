/*
 * User verification requirement, serialized as "required", "preferred" or "discouraged"; numbered
 * from 1, so zero matches no member.
 */
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace Common.Models.Fido2;

[JsonConverter(typeof(JsonStringEnumMemberConverter))]
public enum UserVerificationType {
    [EnumMember(Value = "required")]
    Required = 1,

    [EnumMember(Value = "preferred")]
    Preferred = 2,

    [EnumMember(Value = "discouraged")]
    Discouraged = 3
};
