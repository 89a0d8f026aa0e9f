/*
 * Attestation preference serialized as the JSON string "direct"; zero matches no member.
 */
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace Common.Models.Fido2;

[JsonConverter(typeof(JsonStringEnumMemberConverter))]
public enum AttestationType {

    [EnumMember(Value = "direct")]
    Direct = 1
};
