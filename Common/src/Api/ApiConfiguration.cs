/*
 * Queries a backend for the app's version check, client configuration and user messages, each over
 * an HTTP GET built from a path template and URL-escaped arguments. All three methods follow one
 * path: escape the inputs, build the address with GetCompleteConfigurationUrl, send the request
 * through the inherited client, then turn the status code into an ApiStatus. A 200 response
 * deserializes the method's own payload type, and any other status deserializes an
 * ExtendedApiError instead. Each method returns an ApiResult that pairs the status with that
 * payload, which stays null on error. Network and JSON exceptions are not caught here, so they
 * reach the caller.
 */
using System.Text.Json;
using Common.Helpers;
using Common.Models.Api;
using Common.Extensions;
using Microsoft.Extensions.Logging;

namespace Common.Api;

public class ApiConfiguration : ApiHandler
{
    public ApiConfiguration(IHttpClientHelper httpClientHelper,
        ILogger logger,
        string baseUrl) : base(httpClientHelper, logger)
    {
        // The root address is stored in the inherited baseUrl field as given, with no validation
        // or trimming.
        this.baseUrl = baseUrl;
    }

    public async Task<ApiResult> CheckVersionInfo(string appVersion, string osVersion, string osType, string deviceType, string deviceModel)
    {
        ApiStatus apiStatus = new ApiStatus();
        VersionCheckResponse? versionCheck = null;

        // Each argument is escaped before it enters the query string, so a model such as "iPhone
        // 12" becomes "iPhone%2012"; a null argument makes EscapeDataString throw before any
        // request is sent.
        string[] urlFormat = new[] { Uri.EscapeDataString(appVersion), Uri.EscapeDataString(osVersion), Uri.EscapeDataString(osType), Uri.EscapeDataString(deviceType), Uri.EscapeDataString(deviceModel) };

        logger.LogDebug("CheckVersionInfo, Calling backend");

        // The indices {0} to {4} in the template must match the order of urlFormat.
        string completeUrl = GetCompleteConfigurationUrl("/api/version-check/v2/valid?appVersion={0}&osVersion={1}&osType={2}&deviceType={3}&deviceModel={4}", urlFormat);
        var response = await client.GetAsync(completeUrl);

        logger.LogDebug("Call complete");

        switch (response.StatusCode)
        {
            case System.Net.HttpStatusCode.OK:
                string jsonContent = await response.Content.ReadAsStringAsync();
                // A body of the JSON literal null yields a null payload even though the status is
                // Success; malformed JSON throws JsonException.
                versionCheck = JsonSerializer.Deserialize<VersionCheckResponse>(jsonContent);
                apiStatus.StatusCode = ApiStatus.ApiStatusCode.Success;
                apiStatus.HttpStatusCode = response.StatusCode;
                break;

            case System.Net.HttpStatusCode.BadRequest:
            case System.Net.HttpStatusCode.NotFound:
            case System.Net.HttpStatusCode.InternalServerError:
                apiStatus.StatusCode = ApiStatus.ApiStatusCode.Error;
                apiStatus.HttpStatusCode = response.StatusCode;
                jsonContent = await response.Content.ReadAsStringAsync();
                var error = JsonSerializer.Deserialize<ExtendedApiError>(jsonContent);
                // Only the first server message is kept, and a missing body object or message list
                // leaves the message empty instead of null.
                apiStatus.Message = error?.Messages?.FirstOrDefault() ?? string.Empty;
                break;

            // Every other status, such as 401 or 503, is mapped the same way as the listed errors,
            // so callers can only tell them apart through HttpStatusCode.
            default:
                apiStatus.StatusCode = ApiStatus.ApiStatusCode.Error;
                apiStatus.HttpStatusCode = response.StatusCode;
                jsonContent = await response.Content.ReadAsStringAsync();
                error = JsonSerializer.Deserialize<ExtendedApiError>(jsonContent);
                apiStatus.Message = error?.Messages?.FirstOrDefault() ?? string.Empty;
                break;
        }

        logger.LogDebug(apiStatus.ToString());
        // versionCheck is still null here on every error branch.
        return new ApiResult(apiStatus, versionCheck);
    }

    public async Task<ApiResult> GetConfiguration(string hashValue)
    {
        ApiStatus apiStatus = new ApiStatus();
        ConfigurationContainer? result = null;

        // Null or blank input becomes an empty hash and other input is trimmed, so " abc " is sent
        // as "abc"; in every case the query still carries hash= and nothing is thrown.
        hashValue = string.IsNullOrWhiteSpace(hashValue) ? "" : hashValue.Trim();
        var urlFormat = new[] { Uri.EscapeDataString(hashValue) };
        logger.LogDebug("GetConfiguration, Calling backend");

        string completeUrl = GetCompleteConfigurationUrl("/api/client-configuration/v2/config?hash={0}", urlFormat);
        var response = await client.GetAsync(completeUrl);

        logger.LogDebug("Call complete");

        switch (response.StatusCode)
        {
            case System.Net.HttpStatusCode.OK:
                string jsonContent = await response.Content.ReadAsStringAsync();
                result = JsonSerializer.Deserialize<ConfigurationContainer>(jsonContent);
                apiStatus.StatusCode = ApiStatus.ApiStatusCode.Success;
                apiStatus.HttpStatusCode = response.StatusCode;
                break;

            case System.Net.HttpStatusCode.BadRequest:
            case System.Net.HttpStatusCode.NotFound:
            case System.Net.HttpStatusCode.InternalServerError:
                apiStatus.StatusCode = ApiStatus.ApiStatusCode.Error;
                apiStatus.HttpStatusCode = response.StatusCode;
                jsonContent = await response.Content.ReadAsStringAsync();
                var error = JsonSerializer.Deserialize<ExtendedApiError>(jsonContent);
                apiStatus.Message = error?.Messages?.FirstOrDefault() ?? string.Empty;
                break;

            default:
                apiStatus.StatusCode = ApiStatus.ApiStatusCode.Error;
                apiStatus.HttpStatusCode = response.StatusCode;
                jsonContent = await response.Content.ReadAsStringAsync();
                error = JsonSerializer.Deserialize<ExtendedApiError>(jsonContent);
                apiStatus.Message = error?.Messages?.FirstOrDefault() ?? string.Empty;
                break;
        }

        logger.LogDebug(apiStatus.ToString());
        return new ApiResult(apiStatus, result);
    }

    public async Task<ApiResult> GetMessages(string osPlatform)
    {
        ApiStatus apiStatus = new ApiStatus();
        List<UserMessage>? result = null;

        // The platform is upper-cased before escaping, so "ios" is sent as "IOS"; unlike
        // GetConfiguration there is no null guard, and a null platform throws
        // NullReferenceException.
        var urlFormat = new[] { Uri.EscapeDataString(osPlatform.ToUpperInvariant()) };
        logger.LogDebug("GetMessages, Calling backend");

        string completeUrl = GetCompleteConfigurationUrl("/api/client-messages/v1/messages?platform={0}", urlFormat);
        var response = await client.GetAsync(completeUrl);

        logger.LogDebug("Call complete");

        switch (response.StatusCode)
        {
            case System.Net.HttpStatusCode.OK:
                string jsonContent = await response.Content.ReadAsStringAsync();
                // The body is expected to be a JSON array; an empty array gives an empty list
                // rather than null.
                result = JsonSerializer.Deserialize<List<UserMessage>>(jsonContent);
                apiStatus.StatusCode = ApiStatus.ApiStatusCode.Success;
                apiStatus.HttpStatusCode = response.StatusCode;
                break;

            // Only 500 is listed here, but 400 and 404 reach the default branch and end with the
            // same Error status and message.
            case System.Net.HttpStatusCode.InternalServerError:
                apiStatus.StatusCode = ApiStatus.ApiStatusCode.Error;
                apiStatus.HttpStatusCode = response.StatusCode;
                jsonContent = await response.Content.ReadAsStringAsync();
                var error = JsonSerializer.Deserialize<ExtendedApiError>(jsonContent);
                apiStatus.Message = error?.Messages?.FirstOrDefault() ?? string.Empty;
                break;

            default:
                apiStatus.StatusCode = ApiStatus.ApiStatusCode.Error;
                apiStatus.HttpStatusCode = response.StatusCode;
                jsonContent = await response.Content.ReadAsStringAsync();
                error = JsonSerializer.Deserialize<ExtendedApiError>(jsonContent);
                apiStatus.Message = error?.Messages?.FirstOrDefault() ?? string.Empty;
                break;
        }

        logger.LogDebug(apiStatus.ToString());
        return new ApiResult(apiStatus, result);
    }
}
