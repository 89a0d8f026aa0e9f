/*
 * Builds WebAuthn registration and authentication responses for a card certificate without a
 * separate authenticator device. Both entry points derive the credential id from the certificate
 * and serialize clientDataJSON. They write the authenticator data big-endian through
 * BeBinaryWriter and ask the supplied ISignatureHelper to sign the authenticator data followed by
 * the client data hash. Registration also embeds the certificate's RSA key as a COSE key and wraps
 * everything in a CBOR attestation object. Authentication returns the raw pieces with the caller's
 * sign counter.
 */
using System.Formats.Cbor;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Be.IO;
using Common.Models.Fido2;
using Fido2NetLib;

namespace Common.Helpers;

/// <summary>
/// Plays the FIDO2 authenticator for a card certificate: builds clientDataJSON and authenticator
/// data and has the card sign authenticatorData ‖ SHA-256(clientDataJSON) (RS256).
/// </summary>
public static class Fido2Helper {
    // Flags of the authenticator data: user present, user verified, attested credential data.
    private const byte FlagUserPresent = 0x01;
    /// <summary>
    /// The flags combine to 0x01 | 0x04 = 0x05 for an assertion; registration adds 0x40 to give
    /// 0x45.
    /// </summary>
    private const byte FlagUserVerified = 0x04;
    private const byte FlagAttestedCredentialData = 0x40;

    /// <summary>
    /// Registration: a packed attestation whose statement is signed by the certificate's key and
    /// carries the certificate.
    /// </summary>
    public static async Task<PublicKeyCredentialCreate> CreatePublicKeyCredentialAsync (CredentialCreateOptions options, ISignatureHelper signatureHelper, string origin, X509Certificate2 certificate) {
        var credentialId = CertificateHelper.GetCredentialId(certificate);
        var clientDataJson = GetClientDataJson("webauthn.create", options.Challenge, origin);

        using var stream = new MemoryStream();
        using (var writer = new BeBinaryWriter(stream)) {
            // The authenticator data starts with the 32-byte SHA-256 of the relying party id,
            // hashed as UTF-8.
            writer.Write(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(options.Rp.Id)));
            writer.Write((byte)(FlagUserPresent | FlagUserVerified | FlagAttestedCredentialData));
            // The signature counter is written as zero at registration, then 16 zero bytes fill
            // the AAGUID field.
            writer.Write((uint)0);
            writer.Write(new byte[16]);
            // The credential id length is a two-byte big-endian count; with the SHA-256 credential
            // id it is always 32.
            writer.Write((ushort)credentialId.Length);
            writer.Write(credentialId);
            writer.Write(GetCoseKey(certificate));
        }
        var authenticatorData = stream.ToArray();

        var signature = await signatureHelper.SignAsync(Concat(authenticatorData, SHA256.HashData(clientDataJson)));

        var cbor = new CborWriter();
        // The outer map holds exactly three entries (fmt, attStmt, authData) and the statement map
        // three (alg, sig, x5c). CborWriter rejects a map whose declared count does not match the
        // items written.
        cbor.WriteStartMap(3);
        cbor.WriteTextString("fmt");
        cbor.WriteTextString("packed");
        cbor.WriteTextString("attStmt");
        cbor.WriteStartMap(3);
        cbor.WriteTextString("alg");
        cbor.WriteInt32((int)CoseAlgorithmIdentifier.RS256);
        cbor.WriteTextString("sig");
        // A null signature from the helper becomes an empty byte string in the statement.
        cbor.WriteByteString(signature ?? Array.Empty<byte>());
        cbor.WriteTextString("x5c");
        // x5c holds only the card certificate's DER encoding, as a one-element array.
        cbor.WriteStartArray(1);
        cbor.WriteByteString(certificate.RawData);
        cbor.WriteEndArray();
        cbor.WriteEndMap();
        cbor.WriteTextString("authData");
        cbor.WriteByteString(authenticatorData);
        cbor.WriteEndMap();

        return new PublicKeyCredentialCreate {
            Id = Base64Url.Encode(credentialId),
            RawId = credentialId,
            Type = KeyType.PublicKey,
            Response = new PublicKeyCredentialCreate.AttestationResponse {
                AttestationObject = cbor.Encode(),
                ClientDataJson = clientDataJson,
            },
        };
    }

    /// <summary>
    /// Authentication or signing: an assertion over the pending request's challenge. The
    /// extension requests were shown to the user and add nothing to the assertion.
    /// </summary>
    public static async Task<PublicKeyCredentialGet> GetPublicKeyCredentialAsync (PublicKeyCredentialRequestOptions options, ISignatureHelper signatureHelper, string origin, byte[]? userHandle, X509Certificate2 certificate, uint signCounter, OobExtensionRequest[] oobExtensionRequests) {
        var credentialId = CertificateHelper.GetCredentialId(certificate);
        var clientDataJson = GetClientDataJson("webauthn.get", options.Challenge, origin);

        using var stream = new MemoryStream();
        using (var writer = new BeBinaryWriter(stream)) {
            // When the options carry no RP id, the host name of the origin is hashed instead.
            writer.Write(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(options.RpId ?? new Uri(origin).Host)));
            writer.Write((byte)(FlagUserPresent | FlagUserVerified));
            // Assertion authenticator data ends after the four-byte big-endian counter: 32 + 1 + 4
            // = 37 bytes, with no credential data.
            writer.Write(signCounter);
        }
        var authenticatorData = stream.ToArray();

        var signature = await signatureHelper.SignAsync(Concat(authenticatorData, SHA256.HashData(clientDataJson)));

        return new PublicKeyCredentialGet {
            Id = Base64Url.Encode(credentialId),
            RawId = credentialId,
            Type = KeyType.PublicKey,
            Response = new PublicKeyCredentialGet.AssertionResponse {
                AuthenticatorData = authenticatorData,
                Signature = signature ?? Array.Empty<byte>(),
                ClientDataJson = clientDataJson,
                UserHandle = userHandle,
            },
        };
    }

    /// <summary>
    /// The challenge is written as base64url text, and crossOrigin is always false.
    /// </summary>
    private static byte[] GetClientDataJson (string type, byte[] challenge, string origin) =>
        JsonSerializer.SerializeToUtf8Bytes(new { type, challenge = Base64Url.Encode(challenge), origin, crossOrigin = false });

    /// <summary>
    /// The certificate's RSA public key as a COSE key: {1: RSA, 3: RS256, -1: n, -2: e}.
    /// </summary>
    private static byte[] GetCoseKey (X509Certificate2 certificate) {
        // The certificate must carry an RSA key. For any other key type, GetRSAPublicKey gives
        // null and the next line throws.
        using var rsa = certificate.GetRSAPublicKey()!;
        var parameters = rsa.ExportParameters(false);
        var cbor = new CborWriter();
        cbor.WriteStartMap(4);
        cbor.WriteInt32(1);
        cbor.WriteInt32((int)CoseKeyType.RSA);
        cbor.WriteInt32(3);
        cbor.WriteInt32((int)CoseAlgorithmIdentifier.RS256);
        cbor.WriteInt32(-1);
        // The modulus and exponent are the unsigned big-endian bytes that RSAParameters exports.
        cbor.WriteByteString(parameters.Modulus!);
        cbor.WriteInt32(-2);
        cbor.WriteByteString(parameters.Exponent!);
        cbor.WriteEndMap();
        return cbor.Encode();
    }

    private static byte[] Concat (byte[] first, byte[] second) => first.Concat(second).ToArray();
}
