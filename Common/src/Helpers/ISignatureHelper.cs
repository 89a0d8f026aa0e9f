using System.Threading.Tasks;

namespace Common.Helpers;
/// <summary>
/// Signs and verifies with the current user's key pair when authenticating the user.
/// </summary>
public interface ISignatureHelper {

    /// <summary>
    /// signs given data with current user private key to be used for authenticating the user
    /// </summary>
    /// <param name="signData">data to be signed</param>
    /// <returns></returns>
    Task<byte[]?> SignAsync(byte[] signData);

    /// <summary>
    /// verifies the signature of data with current user public key
    /// </summary>
    /// <param name="signedData"></param>
    /// <param name="signature"></param>
    /// <returns></returns>
    bool Verify(byte[] signedData, byte[] signature);
}
