using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace Common.Models;

/// <summary>
/// Defines all possibilities for the status of a certificate chain (with revocation check), see Javadoc on PKIXValidationResult. (These are mapped from origin CVC to PKIX X509)
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter))]
public enum RevocationReason {
    /// <summary>
    /// Undefined is the zero default. It has no wire string, so it marks a reason that was never
    /// set.
    /// </summary>
    Undefined,

    /// <summary>
    /// The wire strings follow the PKIX validation result names. Renaming a member is harmless, but
    /// changing a string breaks deserialization.
    /// </summary>
    [EnumMember(Value = "ALGORITHM_CONSTRAINED")]
    AlgorithmConstrained,

    [EnumMember(Value = "EXPIRED")]
    Expired,

    [EnumMember(Value = "INVALID_SIGNATURE")]
    InvalidSignature,

    [EnumMember(Value = "NOT_YET_VALID")]
    NotYetValid,

    [EnumMember(Value = "REVOKED")]
    Revoked,

    /// <summary>
    /// This means revocation could not be checked. It does not mean the certificate was revoked.
    /// </summary>
    [EnumMember(Value = "UNDETERMINED_REVOCATION_STATUS")]
    UndeterminedRevocationStatus,

    [EnumMember(Value = "UNSPECIFIED")]
    Unspecified,

    [EnumMember(Value = "INVALID_KEY_USAGE")]
    InvalidKeyUsage,

    [EnumMember(Value = "INVALID_NAME")]
    InvalidName,

    [EnumMember(Value = "INVALID_POLICY")]
    InvalidPolicy,

    [EnumMember(Value = "NAME_CHAINING")]
    NameChaining,

    [EnumMember(Value = "NO_TRUST_ANCHOR")]
    NoTrustAnchor,

    [EnumMember(Value = "NOT_CA_CERT")]
    NotCACert,

    [EnumMember(Value = "PATH_TOO_LONG")]
    PathTooLong,

    [EnumMember(Value = "UNRECOGNIZED_CRIT_EXT")]
    UnrecognizedCritExt,

    [EnumMember(Value = "NEW_CERT_ISSUED")]
    NewCertIssued,

    [EnumMember(Value = "SUPERSEDED")]
    Superseded,
};
