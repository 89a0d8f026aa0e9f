/*
 * Declares calls that check for pending requests by credential ids, with or without an autostart
 * token. Other calls complete or cancel a request and read its extensions, transaction id and
 * allowed credential ids.
 */
using Common.Helpers;
using Common.Models.Fido2;
using System.Security.Cryptography.X509Certificates;

namespace Common.Services;

public interface IAuthenticationService
{
    Task<CheckPendingRequestsResult> CheckPendingRequestsAsync(List<string> credentialIds, CancellationToken cancellationToken);

    /// <summary>
    /// Single-id overload of the token variant.
    /// </summary>
    Task<CheckPendingRequestsResult> CheckPendingRequestsAsync(string autostartToken, string credentialId, CancellationToken cancellationToken);

    Task<CheckPendingRequestsResult> CheckPendingRequestsAsync(string autostartToken, List<string> credentialIds, CancellationToken cancellationToken);

    Task<AuthenticationSessionResult> CompleteAuthRequestAsync(X509Certificate2 x509Certificate, ISignatureHelper signatureHelper, CancellationToken cancellationToken);

    Task<bool> CancelAuthRequestAsync();

    OobExtensionRequest[] GetAuthSessionExtensions();

    string GetTransactionId();

    List<string> GetAuthRequestAllowedCredentialIds();
}
