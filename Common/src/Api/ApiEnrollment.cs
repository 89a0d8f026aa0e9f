/*
 * Runs the two enrollment calls against the authentication server. One posts a person identifier
 * and activation code and, on HTTP 200, returns the parsed credential creation options. The other
 * posts the created credential and returns the certificate from the registration response. Both
 * send JSON through the base handler's shared client and build their URL through a helper that
 * also records LastUsedServerUrl. Every outcome, thrown exceptions included, is folded into an
 * ApiResult holding an ApiStatus and a result that is null on any error.
 */
using Be.IO;

using Common.Models.Api;
using Common.Helpers;
using Common.Models.Fido2;
using Common.Models.Settings;

using Fido2NetLib;

using Microsoft.Extensions.Logging;

using System.Net;
using System.Text;
using System.Text.Json;

using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Common.Api;

public class ApiEnrollment : ApiHandler {
    public ApiEnrollment(IHttpClientHelper httpClientHelper, ILogger logger) : base(httpClientHelper, logger) {
    }

    /// <summary>
    /// Validate the recieved enrollment data
    /// </summary>
    /// <param name="personId">the personId</param>
    /// <param name="activationCode">the activation code</param>
    /// <param name="cancellationToken">client cancelation token</param>
    /// <returns></returns>
    public async Task<ApiResult> ValidateActivationCodeAsync (string personId, string activationCode, CancellationToken cancellationToken) {
        // On success only StatusCode and HttpStatusCode are set, so SubStatusCode and Message keep
        // whatever the ApiStatus constructor gives them.
        ApiStatus apiStatus = new();
        object? result = null;

        try {
            RaConnectRequest connectRequest = new() {
                PersonIdentifier = personId,
                ActivationCode = activationCode,
            };

            var json = JsonSerializer.Serialize(connectRequest);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            logger.LogDebug("ValidateActivationCodeAsync, Calling backend");
            // Building the URL here also stores the server address in LastUsedServerUrl, which the
            // catch block appends to its message.
            var requestUrl = GetCompleteEnrollmentUrl("/api/ra/v1/connect");
            // Cancelling the token surfaces as a TaskCanceledException with no timeout inner
            // exception, which maps to Canceled and so to the Undetermined sub status below.
            var response = await client.PostAsync(requestUrl, content, cancellationToken);
            logger.LogDebug("Call complete");

            switch (response.StatusCode) {
                case HttpStatusCode.OK:
                    var responseJson = await response.Content.ReadAsStringAsync();
                    // If parsing the body throws, the catch below reports it as an Unknown reason
                    // with the Undetermined sub status.
                    result = CredentialCreateOptions.FromJson(responseJson);
                    apiStatus.StatusCode = ApiStatus.ApiStatusCode.Success;
                    apiStatus.HttpStatusCode = response.StatusCode;
                    break;

                // These labels fall into default, so every non-200 status is handled the same way;
                // a 404, for example, also tries to read an ExtendedApiError.
                case HttpStatusCode.BadRequest:
                case HttpStatusCode.InternalServerError:
                default:
                    var data = await response.Content.ReadAsStringAsync();
                    // A body that is not JSON makes this throw, so the catch runs and
                    // HttpStatusCode is never set for that response.
                    var apierror = JsonSerializer.Deserialize<ExtendedApiError>(data);
                    apiStatus.StatusCode = ApiStatus.ApiStatusCode.Error;
                    apiStatus.HttpStatusCode = response.StatusCode;
                    // A body without a sub status leaves the sub status Undefined.
                    apiStatus.SubStatusCode = (ApiStatus.ApiSubStatusCode)(apierror?.SubStatus?.Code ?? 0);
                    // Only the first server message is kept; no messages gives an empty string.
                    apiStatus.Message = apierror?.Messages?.FirstOrDefault() ?? string.Empty;
                    break;
            }
        }
        catch (Exception ex) {
            var exReason = GetExceptionReason(ex);
            // Timeout and ServerConnectError become NetworkOffline; Canceled and Unknown become
            // Undetermined.
            switch (exReason.ExReason) {
                case ApiExceptionReason.Timeout:
                case ApiExceptionReason.ServerConnectError:
                    apiStatus.SubStatusCode = ApiStatus.ApiSubStatusCode.NetworkOffline;
                    break;
                default:
                    apiStatus.SubStatusCode = ApiStatus.ApiSubStatusCode.Undetermined;
                    break;
            }
            apiStatus.StatusCode = ApiStatus.ApiStatusCode.Error;
            apiStatus.Message = $"{exReason.Message}\n{exReason.ServerUrl}";
            // Clears the result so an Error status never carries a payload.
            result = null;
            logger.LogDebug($"{exReason.Message}");
        }

        logger.LogDebug(apiStatus.ToString());
        return new ApiResult(apiStatus, result);
    }

    /// <summary>
    /// Get the signed registration
    /// </summary>
    /// <param name="createOptions"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<ApiResult> ActivateCertificateAsync (PublicKeyCredentialCreate createOptions, CancellationToken cancellationToken) {
        ApiStatus apiStatus = new();
        object? result = null;

        try {
            var json = JsonSerializer.Serialize(createOptions);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            logger.LogDebug("ActivateCertificateAsync, Calling backend");
            // Resolves to the same NationalAuthenticationServerUrl as the connect call.
            var requestUrl = GetCompleteActivationUrl("/api/ra/v1/activate");
            var response = await client.PostAsync(requestUrl, content, cancellationToken);
            logger.LogDebug("Call complete");

            switch (response.StatusCode) {
                case HttpStatusCode.OK:
                    var responseJson = await response.Content.ReadAsStringAsync();
                    // Only the certificate is returned; a null parse result gives a null result
                    // with a Success status.
                    result = RegistrationResponse.FromJson(responseJson)?.Certificate;
                    apiStatus.StatusCode = ApiStatus.ApiStatusCode.Success;
                    apiStatus.HttpStatusCode = response.StatusCode;
                    break;

                // Unlike the connect call, no sub status is read from the error body here, so
                // SubStatusCode keeps its initial value.
                case HttpStatusCode.BadRequest:
                case HttpStatusCode.Unauthorized:
                case HttpStatusCode.TooManyRequests:
                case HttpStatusCode.InternalServerError:
                    var data = await response.Content.ReadAsStringAsync();
                    var apierror = JsonSerializer.Deserialize<ExtendedApiError>(data);
                    apiStatus.StatusCode = ApiStatus.ApiStatusCode.Error;
                    apiStatus.HttpStatusCode = response.StatusCode;
                    apiStatus.Message = apierror?.Messages?.FirstOrDefault() ?? string.Empty;
                    break;

                default:
                    // Reuses data and apierror declared in the previous case, since all switch
                    // sections share one scope.
                    data = await response.Content.ReadAsStringAsync();
                    apierror = data is null ? null : JsonSerializer.Deserialize<ExtendedApiError>(data);
                    apiStatus.StatusCode = ApiStatus.ApiStatusCode.Error;
                    apiStatus.HttpStatusCode = response.StatusCode;
                    apiStatus.Message = apierror?.Messages?.FirstOrDefault() ?? string.Empty;
                    break;
            }
        }
        catch (Exception ex) {
            // Same mapping as in ValidateActivationCodeAsync: Timeout and ServerConnectError
            // become NetworkOffline, anything else Undetermined.
            var exReason = GetExceptionReason(ex);
            switch (exReason.ExReason) {
                case ApiExceptionReason.Timeout:
                case ApiExceptionReason.ServerConnectError:
                    apiStatus.SubStatusCode = ApiStatus.ApiSubStatusCode.NetworkOffline;
                    break;
                default:
                    apiStatus.SubStatusCode = ApiStatus.ApiSubStatusCode.Undetermined;
                    break;
            }
            apiStatus.StatusCode = ApiStatus.ApiStatusCode.Error;
            apiStatus.Message = $"{exReason.Message}\n{exReason.ServerUrl}";
            result = null;
            logger.LogDebug($"{exReason.Message}");
        }

        logger.LogDebug(apiStatus.ToString());
        return new ApiResult(apiStatus, result);
    }
}
