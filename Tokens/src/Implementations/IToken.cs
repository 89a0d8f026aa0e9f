using Common.Models;
using Net.Pkcs11Interop.HighLevelAPI;
using System.Security.Cryptography.X509Certificates;
using Tokens.Models;

namespace Tokens.Implementations;

/// <summary>
/// A smart card reached through PKCS#11. Card errors are thrown as the library's Pkcs11Exception, so
/// callers can act on its result code (RV). A login lasts until Logout.
/// </summary>
public interface IToken
{
    void Login(PinType pinType, SecureString pin);

    void Logout(PinType pinType);

    void ChangePIN(PinType pinType, SecureString oldPin, SecureString newPin);

    /// <summary>
    /// Sets a new PIN after logging in with the PUK (the SO PIN).
    /// </summary>
    void UnblockPIN(PinType pinType, SecureString newPin, SecureString puk);

    /// <summary>
    /// Whether the next wrong PIN locks it, read from the card each time.
    /// </summary>
    bool IsPinFinalTry(PinType pinType);

    /// <summary>
    /// Whether the PIN is locked, read from the card each time.
    /// </summary>
    bool IsPinBlocked(PinType pinType);

    ITokenFlags GetTokenFlags(PinType pinType);

    Dictionary<PinType, ISlot> GetTokenSlots();

    /// <summary>
    /// Signs with the private key that belongs to the certificate. The PIN must be logged in.
    /// </summary>
    byte[] Sign(PinType pinType, X509Certificate2 certificate, byte[] data, IMechanism mechanism);

    string GetSerialNumber();

    List<PinType> GetSupportedPINTypes();

    /// <summary>
    /// The certificates behind the PIN; no login needed.
    /// </summary>
    List<X509Certificate2> GetCertificates(PinType pinType);
}
