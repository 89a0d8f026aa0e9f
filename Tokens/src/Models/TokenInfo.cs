using Common.Models;
using Net.Pkcs11Interop.HighLevelAPI;
using System.Security.Cryptography.X509Certificates;
using Tokens.Implementations;

namespace Tokens.Models;

/// <summary>
/// A connected card as the app shows it: the token, its flags and serial number, its certificates
/// per PIN, the accepted ones by credential id, their revocation statuses and the holder's name.
/// </summary>
public class TokenInfo
{
    public IToken Token { get; set; }

    public ITokenFlags TokenFlags { get; set; }

    public string TokenSerialNumber { get; set; }

    public Dictionary<PinType, List<X509Certificate2>> Certificates { get; set; }

    /// <summary>
    /// Keys are base64 credential ids.
    /// </summary>
    public Dictionary<string, X509Certificate2> CredentialIds { get; set; }

    public string PersonDisplayName { get; set; }

    /// <summary>
    /// Keys are lower-case certificate thumbprints.
    /// </summary>
    public Dictionary<string, CertificateStatus> CertificateStatuses { get; set; }

    /// <summary>
    /// The latest expiry date among the card's valid certificates.
    /// </summary>
    public DateTime ExpireDate { get; set; }
}
