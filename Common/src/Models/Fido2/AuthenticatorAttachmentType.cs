/*
 * Authenticator attachment values serialized as "cross-platform" or "platform"; numbering starts
 * at 1, so zero matches neither.
 */
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace Common.Models.Fido2;

[JsonConverter(typeof(JsonStringEnumMemberConverter))]
public enum AuthenticatorAttachmentType {
    [EnumMember(Value = "cross-platform")]
    CrossPlatform = 1,

    [EnumMember(Value = "platform")]
    Platform = 2
}
