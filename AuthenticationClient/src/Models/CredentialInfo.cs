using System.Security.Cryptography.X509Certificates;
using Common.Models;

namespace AuthenticationClient.Models;

/// <summary>
/// One certificate of the active card as the active card page lists it.
/// </summary>
public class CredentialInfo
{
    public string SubjectName { get; set; }

    public string IssuerName { get; set; }

    public string PersonIdentifier { get; set; }

    public string Organisation { get; set; }

    public DateTime CreatedDate { get; set; }

    public DateTime ExpireDate { get; set; }

    /// <summary>
    /// Null when the revocation check gave no status for the certificate.
    /// </summary>
    public CertificateStatus? Status { get; set; }

    public X509Certificate2 Certificate { get; set; }
}
