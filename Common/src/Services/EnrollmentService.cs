/*
 * Validates a person's activation code with the enrollment API and registers a certificate as a
 * FIDO2 credential. Error statuses from the API are turned into enrollment result values. A
 * successful validation stores the server's credential creation options in an instance field.
 * ActivateCertificateAsync first runs that validation itself with no activation code. It continues
 * only when a session exists and options were stored. It then builds a public key credential from
 * those options, signed through the caller's helper, and posts it. Because the field persists
 * between calls, activation depends on the validation it runs just before.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Common.Api;
using Common.Helpers;
using Common.Models.Api;
using Common.Models.Fido2;
using Fido2NetLib;
using Microsoft.Extensions.Logging;

namespace Common.Services;

/// <summary>
/// Service for working with Enrollment.
/// </summary>
public class EnrollmentService : IEnrollmentService
{
    private readonly IPreferencesService preferencesService;
    private readonly IHttpClientHelper httpClientHelper;
    private readonly ILogger logger;
    /// <summary>
    /// Written only on a successful validation, so after a failed one it still holds whatever an
    /// earlier success left. Success overwrites it, and it becomes null when the response value is
    /// not CredentialCreateOptions.
    /// </summary>
    private CredentialCreateOptions? credentialCreateOptions;

    /// <summary>
    /// Initializes a new instance of the <see cref="EnrollmentService"/> class.
    /// </summary>
    /// <param name="httpClientHelper">Instance of IHttpClientHelper.</param>
    /// <param name="preferencesService">Instance of IPreferencesService.</param>
    /// <param name="logger">Instance of ILogger.</param>
    public EnrollmentService(
        IHttpClientHelper httpClientHelper,
        IPreferencesService preferencesService,
        ILogger logger)
    {
        this.httpClientHelper = httpClientHelper;
        this.preferencesService = preferencesService;
        this.logger = logger;
    }

    /// <summary>
    /// Validate activation code and request session handling.
    /// </summary>
    /// <param name="personId">Person identifier.</param>
    /// <param name="activationCode">Optional activation code.</param>
    /// <param name="cancellationToken">Maybe a CancellationToken.</param>
    /// <returns>Return EnrollmentSessionResult.</returns>
    public async Task<EnrollmentSessionResult> ValidateActivationCodeAsync(string personId, string? activationCode, CancellationToken cancellationToken)
    {
        logger.LogDebug("Validating activation code");

        // A fresh API wrapper is built per call over the shared HTTP helper and logger, so it
        // carries no state between calls.
        var apiEnrollment = new ApiEnrollment(httpClientHelper, logger);
        var response = await apiEnrollment.ValidateActivationCodeAsync(personId, activationCode, cancellationToken);
        // Any non-Success status is mapped to an EnrollmentSessionResult instead of throwing, so
        // callers always get a result value.
        if (response.ApiStatus.StatusCode != ApiStatus.ApiStatusCode.Success)
        {
            // The HTTP status picks the outcome; the sub-status is read only for 400 responses.
            switch (response.ApiStatus.HttpStatusCode)
            {
                case HttpStatusCode.BadRequest:
                    {
                        logger.LogDebug("Bad request on server");
                        // For example, a 400 with sub-status ActivationCodeHasExpired falls
                        // through the grouped cases and returns WrongActivationCode, the same as
                        // an outright wrong code.
                        switch (response.ApiStatus.SubStatusCode)
                        {
                            case ApiStatus.ApiSubStatusCode.RequestMissingActivationCode:
                            case ApiStatus.ApiSubStatusCode.NoActivationCodeForPersonId:
                            case ApiStatus.ApiSubStatusCode.ActivationCodeHasBeenConsumed:
                            case ApiStatus.ApiSubStatusCode.ActivationCodeHasExpired:
                            case ApiStatus.ApiSubStatusCode.WrongActivationCode:
                                {
                                    logger.LogDebug("--> Wrong Activation Code");
                                    return EnrollmentSessionResult.WrongActivationCode;
                                }

                            case ApiStatus.ApiSubStatusCode.RequestMissingPersonIdentifier:
                            case ApiStatus.ApiSubStatusCode.WrongPersonId:
                                {
                                    logger.LogDebug("--> Wrong Person ID");
                                    return EnrollmentSessionResult.WrongPersonId;
                                }

                            case ApiStatus.ApiSubStatusCode.MaxNumberOfAttemptsUsed:
                                {
                                    logger.LogDebug("--> Maximum number of PersonID attempts used");
                                    return EnrollmentSessionResult.MaximumAttempts;
                                }

                            // Any other 400 sub-status is reported as a parameter problem instead
                            // of an unknown error.
                            default:
                                {
                                    return EnrollmentSessionResult.BadParameters;
                                }
                        }
                    }

                // A 404 is treated as a wrong activation code, not as a missing endpoint.
                case HttpStatusCode.NotFound:
                    {
                        logger.LogDebug("Not Found on server");
                        return EnrollmentSessionResult.WrongActivationCode;
                    }

                case HttpStatusCode.TooManyRequests:
                    {
                        logger.LogDebug("Too many requests on server");
                        return EnrollmentSessionResult.MaximumAttempts;
                    }

                case HttpStatusCode.InternalServerError:
                    {
                        logger.LogDebug("Internal server error");
                        return EnrollmentSessionResult.ErrorOccurred;
                    }
            }

            // Statuses with no case above, such as 401 or 503, leave the switch and end here as a
            // generic error.
            logger.LogDebug("Unhandled server error: {error}", response.ApiStatus.HttpStatusCode);
            return EnrollmentSessionResult.ErrorOccurred;
        }

        // Save middleware result for activate optional step.
        credentialCreateOptions = response.ValueObject as CredentialCreateOptions;

        // Success here only means the server accepted the request; the stored options may still be
        // null, which ActivateCertificateAsync checks separately.
        logger.LogDebug("Validation complete, returning EnrollmentSessionResult.SessionExists");
        return EnrollmentSessionResult.SessionExists;
    }

    /// <summary>
    /// Activate a certificate.
    /// </summary>
    /// <param name="certificate">Actual certificate.</param>
    /// <param name="signatureHelper">Helper to handle the signature service/interface.</param>
    /// <param name="cancellationToken">Maybe a CancellationToken.</param>
    /// <returns>Return EnrollmentRegisterResult.</returns>
    public async Task<EnrollmentRegisterResult> ActivateCertificateAsync(X509Certificate2? certificate, ISignatureHelper signatureHelper, CancellationToken cancellationToken)
    {
        // A missing certificate fails before any network call is made.
        if (certificate == null)
        {
            return EnrollmentRegisterResult.BadParameters;
        }

        // Starts true and is cleared in either failure branch below, so only a full
        // validate-then-activate run keeps it set.
        bool activationSucceeded = true;

        // Validate
        logger.LogDebug("Validating activation code for new certificate");
        var personIdentifier = CertificateHelper.GetPersonIdentifier(certificate);
        // Requests a session with no activation code, identified only by the person identifier
        // read from the certificate. This call also refreshes the stored creation options.
        var validateResult = await ValidateActivationCodeAsync(personIdentifier!, null, cancellationToken);
        // Both checks are needed: the result confirms this validation succeeded, and the null
        // check covers a success response without usable options.
        if (validateResult == EnrollmentSessionResult.SessionExists && credentialCreateOptions != null)
        {
            // Activate
            logger.LogDebug("Activating new certificate");
            // A second wrapper is created for the activation request and also supplies the base
            // URI used in the credential.
            var apiEnrollment = new ApiEnrollment(httpClientHelper, logger);
            // The credential combines the stored server options, the API base URI and the
            // certificate, with the signing delegated to the caller's helper.
            var publicKeyCredentialCreate = await Fido2Helper.CreatePublicKeyCredentialAsync(credentialCreateOptions, signatureHelper, apiEnrollment.GetBaseUri(), certificate);
            var response = await apiEnrollment.ActivateCertificateAsync(publicKeyCredentialCreate, cancellationToken);
            if (response.ApiStatus.StatusCode != ApiStatus.ApiStatusCode.Success)
            {
                switch (response.ApiStatus.HttpStatusCode)
                {
                    case HttpStatusCode.BadRequest:
                        {
                            logger.LogDebug("Bad request on server");
                            break;
                        }

                    case HttpStatusCode.Unauthorized:
                        {
                            logger.LogDebug("Unauthorized on server");
                            break;
                        }

                    case HttpStatusCode.InternalServerError:
                        {
                            logger.LogDebug("Internal server error");
                            break;
                        }

                    default:
                        {
                            logger.LogDebug("Unhandled server error: {error}", response.ApiStatus.HttpStatusCode);
                            break;
                        }
                }

                // Every non-Success activation response counts as a failure whatever its status. The
                // switch only changes what is logged.
                activationSucceeded = false;
            }
        }
        else
        {
            // Reached when validation returned anything other than SessionExists, or returned it
            // without creation options; no activation request is sent.
            activationSucceeded = false;
        }

        logger.LogDebug("Certificate activated, returning {value}", activationSucceeded.ToString());
        // Only two outcomes exist, so a validation failure, a missing option set and a rejected
        // activation are all reported as BadParameters.
        return activationSucceeded ? EnrollmentRegisterResult.ActivationSuccessful : EnrollmentRegisterResult.BadParameters;
    }
}
