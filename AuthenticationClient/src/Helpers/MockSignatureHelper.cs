using System.Security.Cryptography;
using Common.Helpers;

namespace AuthenticationClient.Helpers;

/// <summary>
/// Signs with an RSA key of its own instead of a card, using SHA-256 with RSA PKCS#1 v1.5 as
/// TokenSignatureHelper does. Used by the sample page.
/// </summary>
public class MockSignatureHelper : ISignatureHelper
{
    private readonly RSA key = RSA.Create(2048);

    public async Task<byte[]?> SignAsync(byte[] signData)
    {
        return key.SignData(signData, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    public bool Verify(byte[] signedData, byte[] signature)
    {
        return key.VerifyData(signedData, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
}
