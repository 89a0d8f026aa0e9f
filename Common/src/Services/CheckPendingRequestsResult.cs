namespace Common.Services;

/// <summary>
/// Result of a pending-request check. CredentialIds holds the base64url ids the server lacks when
/// the result is MissingCredential, and is empty otherwise.
/// </summary>
public class CheckPendingRequestsResult
{
    public CheckPendingRequestsResult(AuthenticationSessionResult resultCode, List<string>? credentialIds = null)
    {
        ResultCode = resultCode;
        CredentialIds = credentialIds ?? new List<string>();
    }

    public AuthenticationSessionResult ResultCode { get; }

    public List<string> CredentialIds { get; }
}
