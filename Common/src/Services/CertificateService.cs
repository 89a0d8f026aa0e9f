/*
 * Sends the given certificates to the server and returns its answer as a dictionary of
 * CertificateStatus keyed by string. A failed call and a payload of any other type both yield an
 * empty dictionary, so callers cannot tell either case apart from a reply with no statuses.
 */
using Common.Api;
using Common.Helpers;
using Common.Models;
using Common.Models.Api;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography.X509Certificates;

namespace Common.Services;

public class CertificateService : ICertificateService
{
    private readonly IHttpClientHelper httpClientHelper;
    private readonly ILogger logger;

    public CertificateService(IHttpClientHelper httpClientHelper, ILogger logger)
    {
        this.httpClientHelper = httpClientHelper;
        this.logger = logger;
    }

    public async Task<Dictionary<string, CertificateStatus>> CheckRevocationStatusAsync(List<X509Certificate2> x509Certificates)
    {
        logger.LogDebug("Checking certificate's revocation status");

        var api = new ApiCertificateStatus(httpClientHelper, logger);

        var result = await api.CheckRevocationStatusAsync(x509Certificates);

        if (result.ApiStatus.StatusCode != ApiStatus.ApiStatusCode.Success)
        {
            logger.LogDebug("Failed call to server");
            return new Dictionary<string, CertificateStatus>();
        }

        logger.LogDebug("Successful call to backend on {url}", ApiHandler.LastUsedServerUrl);

        return result.ValueObject as Dictionary<string, CertificateStatus> ?? new Dictionary<string, CertificateStatus>();
    }    
}
