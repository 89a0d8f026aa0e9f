/*
 * Holds the PKCS#11 slots of one card, keyed by PinType, and opens one session per PIN lazily
 * through GetSession, caching it so a login outlives the call that made it. Most members take the
 * lock object handed in by the constructor. The PIN and PUK are copied from SecureString into byte
 * arrays, which are zeroed in finally blocks once the card call returns or throws. loggedIn
 * records the user logins that succeeded; Rebind drops those marks together with the cached
 * sessions.
 */
using Common.Models;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Tokens.Models;

namespace Tokens.Implementations;

/// <summary>
/// A card in one or more PKCS#11 slots, one slot per PIN. Each slot keeps one read-write session
/// open, so a login stays in force until Logout. Calls are serialized with the card service, which
/// rebinds the token to fresh slots after it has reloaded a PKCS#11 library.
/// </summary>
public class Pkcs11Token : IToken
{
    private readonly string serialNumber;
    /// <summary>
    /// Lock object given by the creator. The card service passes its own, so token calls and its
    /// polling or reloading never run at the same time.
    /// </summary>
    private readonly object syncRoot;
    private readonly Dictionary<PinType, ISession> sessions = new Dictionary<PinType, ISession>();
    /// <summary>
    /// Holds only user (CKU_USER) logins; the SO login in UnblockPIN is never added. IsLoggedIn
    /// reads this set.
    /// </summary>
    private readonly HashSet<PinType> loggedIn = new HashSet<PinType>();
    /// <summary>
    /// Not readonly because Rebind swaps in the slots of a reloaded library.
    /// </summary>
    private Dictionary<PinType, ISlot> slots;

    public Pkcs11Token(string serialNumber, Dictionary<PinType, ISlot> slots, object syncRoot)
    {
        this.serialNumber = serialNumber;
        this.slots = slots;
        this.syncRoot = syncRoot;
    }

    /// <summary>
    /// Whether a PIN has been logged in and not yet logged out.
    /// </summary>
    internal bool IsLoggedIn
    {
        get
        {
            lock (syncRoot)
            {
                // True if any PIN is logged in. The card service skips its library reload while
                // any token reports this.
                return loggedIn.Count > 0;
            }
        }
    }

    /// <summary>
    /// Takes the token's slots from a reloaded library; the sessions of the old one are gone.
    /// </summary>
    internal void Rebind(Dictionary<PinType, ISlot> newSlots)
    {
        lock (syncRoot)
        {
            slots = newSlots;
            // With the cache empty, the next GetSession opens a session on the new slots. The
            // logins of the old sessions are gone, so their marks go too.
            sessions.Clear();
            loggedIn.Clear();
        }
    }

    public void Login(PinType pinType, SecureString pin)
    {
        lock (syncRoot)
        {
            byte[] pinBytes = GetBytes(pin);

            try
            {
                GetSession(pinType).Login(CKU.CKU_USER, pinBytes);
                // Reached only when Login returns. A wrong PIN throws Pkcs11Exception and leaves
                // the set unchanged.
                loggedIn.Add(pinType);
            }
            finally
            {
                Array.Clear(pinBytes);
            }
        }
    }

    public void Logout(PinType pinType)
    {
        lock (syncRoot)
        {
            try
            {
                GetSession(pinType).Logout();
            }
            finally
            {
                // In finally, so a Logout that throws still drops the mark and does not keep
                // holding off reloads.
                loggedIn.Remove(pinType);
            }
        }
    }

    public void ChangePIN(PinType pinType, SecureString oldPin, SecureString newPin)
    {
        lock (syncRoot)
        {
            byte[] oldPinBytes = GetBytes(oldPin);
            byte[] newPinBytes = GetBytes(newPin);

            try
            {
                GetSession(pinType).SetPin(oldPinBytes, newPinBytes);
            }
            finally
            {
                Array.Clear(oldPinBytes);
                Array.Clear(newPinBytes);
            }
        }
    }

    public void UnblockPIN(PinType pinType, SecureString newPin, SecureString puk)
    {
        lock (syncRoot)
        {
            byte[] newPinBytes = GetBytes(newPin);
            byte[] pukBytes = GetBytes(puk);

            try
            {
                ISession session = GetSession(pinType);
                // PKCS#11 lets a session's applications hold only one of user and SO login. This
                // call therefore fails while the user PIN is logged in on this slot.
                session.Login(CKU.CKU_SO, pukBytes);

                try
                {
                    session.InitPin(newPinBytes);
                }
                finally
                {
                    // In finally, so a failing InitPin does not leave the cached session logged in
                    // as SO.
                    session.Logout();
                }
            }
            finally
            {
                Array.Clear(newPinBytes);
                Array.Clear(pukBytes);
            }
        }
    }

    public bool IsPinFinalTry(PinType pinType)
    {
        return GetTokenFlags(pinType).UserPinFinalTry;
    }

    public bool IsPinBlocked(PinType pinType)
    {
        return GetTokenFlags(pinType).UserPinLocked;
    }

    public ITokenFlags GetTokenFlags(PinType pinType)
    {
        lock (syncRoot)
        {
            // Token info is read from the card on every call. A PinType the token has no slot for
            // throws KeyNotFoundException.
            return slots[pinType].GetTokenInfo().TokenFlags;
        }
    }

    public Dictionary<PinType, ISlot> GetTokenSlots()
    {
        lock (syncRoot)
        {
            // A copy, so callers can't change the token's map. The ISlot objects themselves are
            // shared.
            return new Dictionary<PinType, ISlot>(slots);
        }
    }

    public byte[] Sign(PinType pinType, X509Certificate2 certificate, byte[] data, IMechanism mechanism)
    {
        lock (syncRoot)
        {
            ISession session = GetSession(pinType);
            var attributeFactory = slots[pinType].Factories.ObjectAttributeFactory;

            // The private key carries the same CKA_ID as its certificate.
            byte[]? keyId = null;
            foreach (IObjectHandle certificateHandle in session.FindAllObjects(new List<IObjectAttribute> { attributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE) }))
            {
                List<IObjectAttribute> attributes = session.GetAttributeValue(certificateHandle, new List<CKA> { CKA.CKA_VALUE, CKA.CKA_ID });
                // Compares the whole DER encoding of each card certificate with the given one. The
                // first match supplies the CKA_ID.
                if (attributes[0].GetValueAsByteArray().AsSpan().SequenceEqual(certificate.RawData))
                {
                    keyId = attributes[1].GetValueAsByteArray();
                    break;
                }
            }

            // If no certificate matched, keyId stays null and the search is skipped. Private keys
            // are usually private objects, found only by a logged-in session.
            IObjectHandle? keyHandle = keyId == null ? null : session.FindAllObjects(new List<IObjectAttribute>
            {
                attributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
                attributeFactory.Create(CKA.CKA_ID, keyId),
            }).FirstOrDefault();

            if (keyHandle == null)
            {
                throw new CryptographicException($"No private key on token {serialNumber} for certificate {certificate.Subject}");
            }

            return session.Sign(mechanism, keyHandle, data);
        }
    }

    public string GetSerialNumber()
    {
        return serialNumber;
    }

    public List<PinType> GetSupportedPINTypes()
    {
        lock (syncRoot)
        {
            return slots.Keys.ToList();
        }
    }

    public List<X509Certificate2> GetCertificates(PinType pinType)
    {
        lock (syncRoot)
        {
            ISession session = GetSession(pinType);
            var attributeFactory = slots[pinType].Factories.ObjectAttributeFactory;
            var certificates = new List<X509Certificate2>();

            // Only X.509 certificate objects are read. These are normally public objects, so no
            // login is needed.
            foreach (IObjectHandle certificateHandle in session.FindAllObjects(new List<IObjectAttribute>
            {
                attributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                attributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509),
            }))
            {
                byte[] value = session.GetAttributeValue(certificateHandle, new List<CKA> { CKA.CKA_VALUE })[0].GetValueAsByteArray();
                // One malformed certificate value throws and ends the whole call, with no partial
                // list.
                certificates.Add(X509CertificateLoader.LoadCertificate(value));
            }

            return certificates;
        }
    }

    private ISession GetSession(PinType pinType)
    {
        if (!sessions.TryGetValue(pinType, out ISession? session))
        {
            // PKCS#11 requires a read-write session for SetPin and InitPin, so every cached
            // session is opened read-write.
            session = slots[pinType].OpenSession(SessionType.ReadWrite);
            sessions[pinType] = session;
        }

        return session;
    }

    private static byte[] GetBytes(SecureString secureString)
    {
        byte[] bytes = Array.Empty<byte>();
        secureString.FillBytes(ref bytes);
        return bytes;
    }
}
