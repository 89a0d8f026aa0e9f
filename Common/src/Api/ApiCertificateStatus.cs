/*
 * Asks a backend service for the revocation status of certificates. Each certificate is exported
 * as DER, base64-encoded and posted in a JSON array, and the reply is wrapped in an ApiResult. A
 * 200 response gives parsed CertificateStatusData with a success status. Any other code gives an
 * error status, the first message from the error body, and no data. The HTTP client and logger
 * come from the ApiHandler base.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Common.Helpers;
using Common.Models;
using Common.Models.Api;
using Microsoft.Extensions.Logging;

namespace Common.Api;

public class ApiCertificateStatus : ApiHandler
{
    public ApiCertificateStatus(IHttpClientHelper httpClientHelper, ILogger logger) : base(httpClientHelper, logger)
    {
    }

    public async Task<ApiResult> CheckRevocationStatusAsync(List<X509Certificate2> x509Certificates)
    {
        var apiStatus = new ApiStatus();
        // Stays null unless the backend answers 200, so an error result carries no data.
        object? certificateStatusData = null;

        var revocationStatusRequest = new RevocationStatusRequest();
        var certificates = new List<string>();
        foreach (var cert in x509Certificates)
        {
            // X509ContentType.Cert exports the certificate without a private key. A null encoding
            // becomes an empty string, so there is still one entry per input certificate, in the
            // same order.
            var base64Encoded = Base64Helper.Base64Encode(
                cert.Export(X509ContentType.Cert)
            ) ?? string.Empty;
            certificates.Add(base64Encoded);
        }

        revocationStatusRequest.Certificates = certificates.ToArray();

        var json = JsonSerializer.Serialize(revocationStatusRequest);

        var content = new StringContent(json, Encoding.UTF8, "application/json");

        logger.LogDebug("CheckRevocationStatusAsync, Calling backend");
        var url = GetCompleteAuthenticationUrl("/api/certificate-status/v2/status");
        var response = await client.PostAsync(url, content);
        logger.LogDebug("Call complete");

        switch (response.StatusCode)
        {
            case HttpStatusCode.OK:
                
                var responseJson = await response.Content.ReadAsStringAsync();
                certificateStatusData = CertificateStatusData.FromJson(responseJson);
                apiStatus.StatusCode = ApiStatus.ApiStatusCode.Success;
                apiStatus.HttpStatusCode =  response.StatusCode;
                break;
            
            default:
                var error = await response.Content.ReadAsStringAsync();
                var parsedError = JsonSerializer.Deserialize<ExtendedApiError>(error);
                
                apiStatus.StatusCode = ApiStatus.ApiStatusCode.Error;
                apiStatus.HttpStatusCode = response.StatusCode;
                // If the error body has no messages, the message is an empty string rather than
                // null.
                apiStatus.Message =  parsedError?.Messages?.FirstOrDefault() ?? string.Empty;
                break;
        }
        logger.LogDebug(apiStatus.ToString());

        return new ApiResult(apiStatus, certificateStatusData);
    }

}
