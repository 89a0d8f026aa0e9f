using System.Security.Cryptography.X509Certificates;

namespace AuthenticationClient.Models;

/// <summary>
/// Certificates on the active card that the authentication service has no registration for.
/// </summary>
public class CertificateRegistrationInfo
{
    public List<X509Certificate2>? UnregisteredCertificates { get; set; }
}
