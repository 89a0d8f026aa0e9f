/*
 * Calls the configuration endpoints at the authentication base URL taken from local configuration:
 * a version check with platform and device details, retrieval of a signed configuration, and user
 * messages. Configuration retrieval sends the stored hash. A changed configuration arrives as a
 * JWT, which is checked against the locally configured signer certificates before its values are
 * written to preferences. Afterwards, the stored trusted certificates become the HTTP client's SSL
 * trust list and the shared ApiHandler national server URL is set.
 */
using Common.Api;
using Common.Helpers;
using Common.Models.Api;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Common.Services;

public class ConfigurationService : IConfigurationService
{
    private const char TrailingSlash = '/';
    private const string DevTestVersionNumber = "0.0.0";

    private readonly ILocalConfigurationService localConfigurationService;
    private readonly IPreferencesService preferencesService;
    private readonly IHttpClientHelper httpClientHelper;
    private readonly ILogger logger;

    public ConfigurationService(IHttpClientHelper httpClientHelper, IPreferencesService prefService, ILocalConfigurationService localConfigurationService, ILogger logger)
    {
        this.httpClientHelper = httpClientHelper;
        preferencesService = prefService;
        this.localConfigurationService = localConfigurationService;
        this.logger = logger;
    }

    #region Im-/Public
    /// <summary>
    /// Undoes the SSL trust list that GetConfigurationAsync applies to the HTTP client.
    /// </summary>
    public void ClearTrustList()
    {
        httpClientHelper.ClearSslTrustList();
    }

    public async Task<CheckVersionResult> CheckVersionInfoAsync()
    {
        // The OS name and device idiom are upper-cased before sending, so a Phone idiom is sent as
        // PHONE.
        var osName = PlatformHelper.OSName.ToUpperInvariant();
        var osVersion = PlatformHelper.OSVersion;
        var appVersion = VersionTracking.CurrentVersion;
        var deviceIdiom = DeviceInfo.Idiom.ToString().ToUpper();
        var deviceModel = DeviceInfo.Model;

        logger.LogDebug("Checking version");

        var apiConf = new ApiConfiguration(httpClientHelper, logger, localConfigurationService.AuthenticationBaseUrl);
        var apiResult = await apiConf.CheckVersionInfo(appVersion, osVersion, osName, deviceIdiom, deviceModel);

        // Any failure becomes ErrorOccurred. On success the VersionCheckResponse is wrapped as the
        // result, or null is wrapped if the payload has another type.
        if (apiResult.ApiStatus.StatusCode != ApiStatus.ApiStatusCode.Success)
        {
            logger.LogDebug("Status not Success, returning AppVersionNotOK (HTTP {code})", apiResult.ApiStatus.HttpStatusCode);
            return new CheckVersionResult(CheckVersionResultCode.ErrorOccurred);
        }

        var versionCheckResponse = apiResult.ValueObject as VersionCheckResponse;
        var response = new CheckVersionResult(versionCheckResponse);

        logger.LogDebug("Version checked, result = {result}", JsonSerializer.Serialize(response));

        return response;
    }

    public async Task<GetConfigurationResult> GetConfigurationAsync()
    {
        // Hash of the last saved configuration. When the reply's config string is empty, the
        // result is ConfigurationUnchanged below.
        var hash = await preferencesService.GetConfigurationHashAsync();

        var result = new GetConfigurationResult();

        logger.LogDebug("Retrieving configuration");

        var apiConf = new ApiConfiguration(httpClientHelper, logger, localConfigurationService.AuthenticationBaseUrl);

        var apiResult = await apiConf.GetConfiguration(hash);

        // Only an API failure returns early; every other outcome, an invalid signature included,
        // still applies the stored trust list and server URL below.
        if (apiResult.ApiStatus.StatusCode != ApiStatus.ApiStatusCode.Success)
        {
            logger.LogDebug("Status not Success, returning false");
            result.ResultCode = GetConfigurationResultCode.ErrorOccurred;
            return result;
        }

        var configurationContainer = apiResult.ValueObject as ConfigurationContainer;
        if (configurationContainer == null)
        {
            result.ResultCode = GetConfigurationResultCode.GetNotOk;
        }
        else if (!string.IsNullOrEmpty(configurationContainer.config))
        {
            // The JWT is accepted only if JwtHelper validates it against these signer
            // certificates; a null result maps to ErrorOccurred.
            var configurationSigners = new List<X509Certificate2>();
            foreach (var configSigner in localConfigurationService.ConfigurationSigners)
            {
                configurationSigners.Add(CertificateHelper.GetCertificateFromString(configSigner));
            }
            var jwt = JwtHelper.ValidateConfigJwt(configurationContainer.config, configurationSigners);
            if (jwt != null)
            {
                var configurationValues = JwtHelper.GetConfigValues(jwt);
                // When no values can be read, the result code keeps the value
                // GetConfigurationResult starts with.
                if (configurationValues != null)
                {
                    // The seven writes start as the list is built and run concurrently. ValidateOk
                    // needs all of them to return true, and a single false gives ValidateNotOk.
                    // The new hash is stored together with the values.
                    var tasks = new List<Task<bool>>()
                {
                    preferencesService.SetPinCodeLengthsAsync((configurationValues.MinPinLength, configurationValues.MaxPinLength)),
                    preferencesService.SetTrustedCertificatesAsync(configurationValues.Trusted),
                    preferencesService.SetConfigurationHashAsync(configurationContainer.hash),
                    preferencesService.SetCertExpirationNoticeAsync(configurationValues.CertExpirationNotice),
                    preferencesService.SetConfigSignatureAsync(configurationValues.ConfigurationHash),
                    preferencesService.SetConfigurationExpirationTimespanAsync(configurationValues.ConfigurationExpirationTimespan),
                    preferencesService.SetConfigurationLastRetrievalDatetimeAsync(DateTime.Now)
                };

                    // Stored trusted servers are removed before the writes are awaited.
                    preferencesService.RemoveTrustedServers();
                    var writeResults = await Task.WhenAll(tasks);
                    var successes = writeResults.All(x => x);

                    if (successes)
                    {
                        result.ResultCode = GetConfigurationResultCode.ValidateOk;
                    }
                    else
                    {
                        result.ResultCode = GetConfigurationResultCode.ValidateNotOk;
                    }
                }

            }
            else
            {
                result.ResultCode = GetConfigurationResultCode.ErrorOccurred;
            }
        }
        else
        {
            result.ResultCode = GetConfigurationResultCode.ConfigurationUnchanged;
        }

        //apply configuration (trusted servers)
        var servers = await preferencesService.GetTrustedCertificatesAsync();
        // These are the certificates preferences hold now: the new ones after a successful write,
        // the earlier ones otherwise. A null or empty list leaves the client's current trust list
        // as it is.
        if (servers != null && servers.Count > 0)
        {
            httpClientHelper.SetSslTrustList(servers);
        }

        ApiHandler.NationalAuthenticationServerUrl = localConfigurationService.AuthenticationBaseUrl;

        logger.LogDebug("Config saved & activated (result={result})", result.ResultCode);

        return result;
    }

    public async Task<List<UserMessage>?> GetMessagesAsync()
    {
        logger.LogDebug("Retrieving messages");

        var os = PlatformHelper.OSName.ToUpperInvariant();
        var apiConf = new ApiConfiguration(httpClientHelper, logger, localConfigurationService.AuthenticationBaseUrl);
        
        var apiResult = await apiConf.GetMessages(os);

        // Returns null on failure, so callers can tell a failed call apart from an empty message
        // list.
        if (apiResult.ApiStatus.StatusCode != ApiStatus.ApiStatusCode.Success)
        {
            logger.LogDebug("Status not Success, returning null");
            return null;
        }

        var messages = apiResult.ValueObject as List<UserMessage>;

        logger.LogDebug("# of messages retrieved: {number}", messages?.Count.ToString() ?? "null");

        return messages;
    }

    public async Task<CheckPinCodeResult> CheckPinCodeAsync(string pinClientHashed, CancellationToken cancellationToken)
    {
        throw new NotImplementedException("Method not implemented for desktop platforms");
    }

    public async Task<UpdatePinCodeResult> UpdatePinCodeAsync(string pinClientHashed, string newPinClientHashed, CancellationToken cancellationToken)
    {
        throw new NotImplementedException("Method not implemented for desktop platforms");
    }

    public async Task<bool> UpdateBiometricAuthSecretAsync(string pinClientHashed, string pinServerHashed, CancellationToken cancellationToken)
    {
        throw new NotImplementedException("Method not implemented for desktop platforms");
    }
    #endregion
}
