/*
 * Runs a certificate-based FIDO2 sign-in against the server. CheckPendingRequestsAsync asks
 * whether a session is pending for the given credential IDs and, if one is, keeps the returned
 * request options in a field that every later call reads. CompleteAuthRequestAsync signs those
 * options with the caller's certificate and posts the result, and CancelAuthRequestAsync cancels
 * the session by the options' challenge. The extension and allowed-ID getters read the same stored
 * options, so a successful check must come first. The check also clears the shared
 * ApiHandler.CurrentTransactionId and then sets it from a correlationId extension.
 */
using Common.Api;
using Common.Helpers;
using Common.Models.Api;
using Common.Models.Fido2;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Common.Services;

public class AuthenticationService : IAuthenticationService
{
    private readonly IPreferencesService preferencesService;
    private readonly IHttpClientHelper httpClientHelper;
    private ILogger logger;
    /// <summary>
    /// Assigned only when a check finds a session and never cleared here, so a later check that
    /// ends with no session or an error leaves the previous options in place.
    /// </summary>
    private PublicKeyCredentialRequestOptions? credentialRequestOptions;

    public AuthenticationService(
        IHttpClientHelper httpClientHelper,
        IPreferencesService preferencesService,
        ILogger logger)
    {
        this.httpClientHelper = httpClientHelper;
        this.preferencesService = preferencesService;
        this.logger = logger;
    }

    #region IAuthenticationService
    public async Task<CheckPendingRequestsResult> CheckPendingRequestsAsync(List<string> credentialIds, CancellationToken cancellationToken)
    {
        // An empty autostart token is passed, so only the credential IDs identify the request.
        return await CheckPendingRequestsAsync(string.Empty, credentialIds, cancellationToken);
    }

    public async Task<CheckPendingRequestsResult> CheckPendingRequestsAsync(string autostartToken, string credentialId, CancellationToken cancellationToken)
    {
        return await CheckPendingRequestsAsync(autostartToken, new List<string> { credentialId }, cancellationToken);
    }

    public async Task<CheckPendingRequestsResult> CheckPendingRequestsAsync(string autostartToken, List<string> credentialIds, CancellationToken cancellationToken)
    {
        // A null list makes this comparison false, because null does not equal 0, so only an empty
        // non-null list is rejected here.
        if (credentialIds?.Count == 0)
        {
            logger.LogError("Missing credentialIds, exiting ({eventAuthStart})", "Cert Auth Start");
            return new CheckPendingRequestsResult(AuthenticationSessionResult.MissingCredential);
        }

        #region fido2
        logger.LogDebug("{eventAuthStart} : Checking for pending auth sessions", "Cert Auth Start");
        // Cleared before the request so that an ID from an earlier session does not survive this
        // check; SetTransactionId fills it again only when a session exists.
        ApiHandler.CurrentTransactionId = string.Empty;
        var api = new ApiAuthentication(httpClientHelper, logger);

        var apiResult = await api.CheckPendingRequestsAsync(credentialIds, autostartToken, cancellationToken);

        // Failures are mapped by HTTP status: 403 with the missing-registration substatus gives
        // MissingCredential with the server's IDs, any other 403 gives ErrorOccurred, 401 gives
        // RevokedCredential or UnknownRevocationStatus, 409 gives CredentialConflict, and anything
        // else gives ErrorOccurred.
        if (apiResult.ApiStatus.StatusCode != ApiStatus.ApiStatusCode.Success)
        {
            if (apiResult.ApiStatus.HttpStatusCode == HttpStatusCode.Forbidden)
            {
                if (apiResult.ApiStatus.SubStatusCode == ApiStatus.ApiSubStatusCode.MissingRegistrationForCredentials)
                {
                    logger.LogDebug("Missing credential on server ({eventAuthStart})", "Cert Auth Start");
                    // The value object is cast to a string array of the IDs the server reported,
                    // and those IDs are copied into the result.
                    return new CheckPendingRequestsResult(AuthenticationSessionResult.MissingCredential, new List<string>((apiResult.ValueObject as string[])!));
                }
                else
                {
                    logger.LogDebug("Status not Success ({httpStatusCode}({subStatusCode}), returning Error ({eventAuthStart})", apiResult.ApiStatus.HttpStatusCode, apiResult.ApiStatus.SubStatusCode, "Cert Auth Start");
                    return new CheckPendingRequestsResult(AuthenticationSessionResult.ErrorOccurred);
                }
            }
            else if (apiResult.ApiStatus.HttpStatusCode == HttpStatusCode.Unauthorized)
            {
                // The 401 payload is read as a flag: true means the server disabled the
                // credential, while null or false means its revocation status is unknown.
                bool isDisabled = apiResult.ValueObject != null && (bool)apiResult.ValueObject;
                if (isDisabled)
                {
                    logger.LogDebug("Disabled credential on server ({eventAuthStart})", "Cert Auth Start");
                    return new CheckPendingRequestsResult(AuthenticationSessionResult.RevokedCredential);
                }
                else
                {
                    logger.LogDebug("Credential has unknown revocation status on server ({eventAuthStart})", "Cert Auth Start");
                    return new CheckPendingRequestsResult(AuthenticationSessionResult.UnknownRevocationStatus);
                }
            }
            else if (apiResult.ApiStatus.HttpStatusCode == HttpStatusCode.Conflict)
            {
                logger.LogDebug("Conflict with credential on server ({eventAuthStart})", "Cert Auth Start");
                return new CheckPendingRequestsResult(AuthenticationSessionResult.CredentialConflict);
            }

            logger.LogDebug("Status not Success, returning Error ({eventAuthStart})", "Cert Auth Start");
            return new CheckPendingRequestsResult(AuthenticationSessionResult.ErrorOccurred);
        }

        // A success with 204 No Content means there is no pending session, so only other success
        // codes carry request options.
        if (apiResult.ApiStatus.HttpStatusCode == HttpStatusCode.NoContent)
        {
            //No active session
            logger.LogDebug("No active session, exiting ({eventAuthStart})", "Cert Auth Start");
            return new CheckPendingRequestsResult(AuthenticationSessionResult.NoSessionExists);
        }

        // Must be stored before SetTransactionId on the next line, which reads the extensions from
        // these options.
        credentialRequestOptions = (apiResult.ValueObject as PublicKeyCredentialRequestOptions)!;

        SetTransactionId();

        logger.LogDebug("Session exists ({eventAuthStart})", "Cert Auth Start");
        
        return new CheckPendingRequestsResult(AuthenticationSessionResult.SessionExists);
        #endregion
    }

    public async Task<AuthenticationSessionResult> CompleteAuthRequestAsync(X509Certificate2 x509Certificate, ISignatureHelper signatureHelper, CancellationToken cancellationToken)
    {
        uint signCounter = 0;
        // Extensions and the challenge being signed both come from the options stored by the last
        // successful check, and the signature counter is always sent as zero.
        OobExtensionRequest[] oobExtensionRequests = GetAuthSessionExtensions();
        var api = new ApiAuthentication(httpClientHelper, logger);
        var publicKeyCredentialGet = await Fido2Helper.GetPublicKeyCredentialAsync(credentialRequestOptions!, signatureHelper,
            api.GetBaseUri(), null, x509Certificate, signCounter, oobExtensionRequests);

        return await CompleteAuthRequestAsync(api, publicKeyCredentialGet, cancellationToken);
    }

    /// <summary>
    /// Maps the server's answer: 400 gives BadParameters, 401 gives RevokedCredential, any other
    /// failure gives CompleteFailed, and success gives SessionCompleted.
    /// </summary>
    private async Task<AuthenticationSessionResult> CompleteAuthRequestAsync(ApiAuthentication api, PublicKeyCredentialGet publicKeyCredentialGet, CancellationToken cancellationToken)
    {
        logger.LogDebug("Completing auth request ({eventAuthComplete})", "Cert Auth Complete");

        var apiResult = await api.CompleteAuthRequestAsync(publicKeyCredentialGet, cancellationToken);

        if (apiResult.ApiStatus.StatusCode != ApiStatus.ApiStatusCode.Success)
        {
            if (apiResult.ApiStatus.HttpStatusCode == HttpStatusCode.BadRequest)
            {
                logger.LogDebug("Bad request on server ({eventAuthComplete})", "Cert Auth Complete");
                return AuthenticationSessionResult.BadParameters;
            }
            else if (apiResult.ApiStatus.HttpStatusCode == HttpStatusCode.Unauthorized)
            {
                logger.LogDebug("Disabled credential on server ({eventAuthComplete})", "Cert Auth Complete");
                return AuthenticationSessionResult.RevokedCredential;
            }

            logger.LogDebug("Status not Success, returning Error ({eventAuthComplete})", "Cert Auth Complete");
            return AuthenticationSessionResult.CompleteFailed;
        }

        logger.LogDebug("Status Success, returning true ({eventAuthComplete})", "Cert Auth Complete");
        return AuthenticationSessionResult.SessionCompleted;
    }

    public async Task<bool> CancelAuthRequestAsync()
    {
        logger.LogDebug("Canceling auth request ({eventAuthCancel})", "Cert Auth Cancel");

        // Without stored options or with an empty challenge there is no session to name, so false
        // is returned without calling the server.
        if ((credentialRequestOptions == null) ||
           (credentialRequestOptions?.Challenge?.Length == 0))
            return false;

        var api = new ApiAuthentication(httpClientHelper, logger);
        // The challenge bytes are Base64Url-encoded and sent to name the session to cancel.
        var apiResult = await api.CancelAuthRequestAsync(Fido2NetLib.Base64Url.Encode(credentialRequestOptions?.Challenge!));

        if (apiResult.ApiStatus.StatusCode != ApiStatus.ApiStatusCode.Success)
        {
            logger.LogDebug("Status not Success, returning false ({eventAuthCancel})", "Cert Auth Cancel");
            return false;
        }

        logger.LogDebug("Status Success, returning true ({eventAuthCancel})", "Cert Auth Cancel");

        return true;
    }

    /// <summary>
    /// The oobauth and oobsign values are Base64Url-decoded, read as UTF-8 JSON and parsed, in that
    /// order. If neither is present, a null entry takes the first slot. A correlationId value is
    /// then appended as-is. Example: only correlationId present gives [null, correlation request],
    /// and oobauth plus correlationId gives [auth request, correlation request].
    /// </summary>
    public OobExtensionRequest[] GetAuthSessionExtensions()
    {
        string extension;
        List<OobExtensionRequest> extensionRequests = new();

        // With no options or no extensions, the result is a two-slot array holding only nulls.
        if (credentialRequestOptions == null || credentialRequestOptions.Extensions == null)
            return new OobExtensionRequest[2];

        if (credentialRequestOptions.Extensions.TryGetValue("oobauth", out extension!) &&
            !string.IsNullOrEmpty(extension))
        {
            var extensionBytes = Fido2NetLib.Base64Url.Decode(extension);            
            extensionRequests.Add(OobAuthExtensionRequest.FromJson(System.Text.Encoding.UTF8.GetString(extensionBytes)));
        }
        if (credentialRequestOptions.Extensions.TryGetValue("oobsign", out extension!) &&
            !string.IsNullOrEmpty(extension))
        {
            var extensionBytes = Fido2NetLib.Base64Url.Decode(extension);
            extensionRequests.Add(OobSignExtensionRequest.FromJson(System.Text.Encoding.UTF8.GetString(extensionBytes)));
        }

        if (extensionRequests.Count == 0)
            extensionRequests.Add(null);

        if (credentialRequestOptions.Extensions.TryGetValue("correlationId", out extension!) &&
            !string.IsNullOrEmpty(extension))
        {
            extensionRequests.Add(new OobAuthCorrelationIdRequest(extension));
        }

        return extensionRequests.ToArray();
    }
    /// <summary>
    /// Takes the first extension keyed correlationId and copies its ID into the shared
    /// ApiHandler.CurrentTransactionId. If there is none, the value cleared at the start of the
    /// check stays empty.
    /// </summary>
    private void SetTransactionId()
    {
        var extensions = GetAuthSessionExtensions();
        foreach (var extension in extensions)
        {
            if (extension?.ExtensionKeyName == "correlationId")
            {
                var corrIdRequest = extension as OobAuthCorrelationIdRequest;
                ApiHandler.CurrentTransactionId = corrIdRequest?.CorrelationId ?? string.Empty;
                return;
            }                
        }
    }

    /// <summary>
    /// Performs the same lookup as SetTransactionId but returns the ID without storing it, giving
    /// an empty string when no correlationId is found.
    /// </summary>
    public string GetTransactionId()
    {
        var extensions = GetAuthSessionExtensions();
        foreach (var extension in extensions)
        {
            if (extension?.ExtensionKeyName == "correlationId")
            {
                var corrIdRequest = extension as OobAuthCorrelationIdRequest;
                return corrIdRequest?.CorrelationId ?? string.Empty;
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Returns each ID in the stored options' AllowCredentials, encoded with
    /// Base64Helper.Base64Encode and skipping descriptors without an ID. With no options or no
    /// allowed credentials, the list is empty.
    /// </summary>
    public List<string> GetAuthRequestAllowedCredentialIds()
    {
        List<string> credentialIds = new();
        if (credentialRequestOptions == null ||
            credentialRequestOptions.AllowCredentials == null ||
            credentialRequestOptions.AllowCredentials.Count == 0)
            return credentialIds;

        foreach (var credentialDescriptor in credentialRequestOptions.AllowCredentials)
        {
            if (credentialDescriptor.Id != null) // nulltest for warning suppression compiler
                credentialIds.Add(Base64Helper.Base64Encode(credentialDescriptor.Id));

        }
        return credentialIds;
    }    
    #endregion
}
