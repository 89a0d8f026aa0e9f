using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace Common.Helpers;

/// <summary>
/// Reads names from certificates and makes the FIDO2 credential id of a card certificate.
/// </summary>
public static class CertificateHelper {
    private const string OidCommonName = "2.5.4.3";
    private const string OidSerialNumber = "2.5.4.5";
    private const string OidOrganizationName = "2.5.4.10";

    public static ILogger? Logger { get; set; }

    /// <summary>
    /// Reads a certificate given as base64 DER or as PEM.
    /// </summary>
    public static X509Certificate2 GetCertificateFromString (string certificate) {
        if (certificate.Contains("-----BEGIN", StringComparison.Ordinal)) {
            return X509Certificate2.CreateFromPem(certificate);
        }
        return X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificate.Trim()));
    }

    /// <summary>
    /// The credential id registered for a certificate: SHA-256 of its DER encoding.
    /// </summary>
    public static byte[] GetCredentialId (X509Certificate2 certificate) => SHA256.HashData(certificate.RawData);

    /// <summary>
    /// The person identifier is the subject's serialNumber attribute.
    /// </summary>
    public static string? GetPersonIdentifier (X509Certificate2 certificate) => GetSubjectAttribute(certificate.SubjectName, OidSerialNumber);

    public static string GetCommonName (X509Certificate2 certificate) => GetSubjectAttribute(certificate.SubjectName, OidCommonName) ?? string.Empty;

    /// <summary>
    /// Common names of the subject and of the issuer.
    /// </summary>
    public static (string, string) GetCommonNameAndIssuer (X509Certificate2 certificate) =>
        (GetCommonName(certificate), GetSubjectAttribute(certificate.IssuerName, OidCommonName) ?? string.Empty);

    public static string GetOrganizationName (X509Certificate2 certificate) => GetSubjectAttribute(certificate.SubjectName, OidOrganizationName) ?? string.Empty;

    private static string? GetSubjectAttribute (X500DistinguishedName name, string oid) {
        foreach (var rdn in name.EnumerateRelativeDistinguishedNames()) {
            if (!rdn.HasMultipleElements && rdn.GetSingleElementType().Value == oid) {
                return rdn.GetSingleElementValue();
            }
        }
        Logger?.LogDebug("No attribute {oid} in {name}", oid, name.Name);
        return null;
    }
}
