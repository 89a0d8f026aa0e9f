using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace Common.Models.Api;

/// <summary>
/// Defines d possibilities for the status of revocation checking.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter))]
public enum RevocationStatusType {

    /// <summary>
    /// Revocation Over OCSP
    /// </summary>
    [EnumMember(Value = "OCSP")]
    Ocsp,

    /// <summary>
    /// Revocation verified with CRL-list
    /// </summary>
    [EnumMember(Value = "CRL")]
    Crl,

    /// <summary>
    /// Revocation verified with U2F-list
    /// </summary>
    [EnumMember(Value = "U2F")]
    U2F,
}
