/*
 * Credential type with one member, serialized as the JSON string "public-key".
 */
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace Common.Models.Fido2;

[JsonConverter(typeof(JsonStringEnumMemberConverter))]
public enum KeyType {

    [EnumMember(Value = "public-key")]
    PublicKey
};
