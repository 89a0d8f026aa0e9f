using Common.Helpers;
using Common.Models.Api;

using System.Net.Http.Headers;
using System.Net.Sockets;

using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Common.Api;

/// <summary>
/// Base for API clients. It maps URLs onto the shared server address and maps transport exceptions
/// to reason codes.
/// </summary>
public abstract class ApiHandler {

    /// <summary>
    /// Header string to be used in http requests
    /// </summary>
    private const string HeaderCorrelationId = "correlationId";

    private const string ApiTimeout = "A timeout occurred while connecting to the server";
    private const string ApiServerConnectError = "An error occurred while connecting to the server";
    private const string ApiCanceled = "The connection to the server was interrupted";
    private const string ApiUnknown = "An unknown error has occurred while communicating with the server.\n({0})";

    protected HttpClient client;
    protected ILogger logger;
    protected string baseUrl = string.Empty;

    /// <summary>
    /// These are static and shared by every handler. The last used URL is recorded so a later error
    /// can report which server failed.
    /// </summary>
    public static string NationalAuthenticationServerUrl { get; set; } = string.Empty;
    public static string LastUsedServerUrl { get; set; } = string.Empty;
    public static string CurrentTransactionId { get; set; } = string.Empty;

    public ApiHandler (IHttpClientHelper httpClientHelper, ILogger logger) {
        client = httpClientHelper.HttpClient;
        this.logger = logger;
        // The correlation header is set on the shared client's default headers at construction.
        // It goes out on every later request from that client, until another handler replaces it
        // with the current transaction id, or removes it when there is none.
        client.DefaultRequestHeaders.Remove(HeaderCorrelationId);
        if (!String.IsNullOrEmpty(CurrentTransactionId)) {
            client.DefaultRequestHeaders.Add(HeaderCorrelationId, CurrentTransactionId);
        }
    }

    #region Helper methods

    /// <summary>
    /// Get the complete url for the given API endpoint
    /// </summary>
    /// <param name="apiUrl">the api enpoint</param>
    /// <returns></returns>
    protected string GetCompleteEnrollmentUrl (string apiUrl) {
        // Records the server before returning, so GetExceptionReason can report the URL of the
        // failing call.
        LastUsedServerUrl = NationalAuthenticationServerUrl;
        return LastUsedServerUrl + apiUrl;
    }

    /// <summary>
    /// Get the complete url for the given API endpoint
    /// </summary>
    /// <param name="apiUrl">the api enpoint</param>
    /// <returns></returns>
    protected string GetCompleteActivationUrl (string apiUrl) {
        LastUsedServerUrl = NationalAuthenticationServerUrl;
        return LastUsedServerUrl + apiUrl;
    }

    /// <summary>
    /// Get the complete url for the given API endpoint
    /// </summary>
    /// <param name="apiUrl">the api enpoint</param>
    /// <returns></returns>
    protected string GetCompleteAuthenticationUrl (string apiUrl) {
        LastUsedServerUrl = NationalAuthenticationServerUrl;
        return LastUsedServerUrl + apiUrl;
    }

    /// <summary>
    /// Get the complete url for the given API endpoint
    /// </summary>
    /// <param name="apiUrl">the api enpoint</param>
    /// <param name="parameters">any url parameters for the string</param>
    /// <returns></returns>
    protected string GetCompleteAuthenticationUrl (string apiUrl, string[] parameters) {
        string url = GetCompleteAuthenticationUrl(apiUrl);

        // The apiUrl carries format placeholders, such as {0}, that are filled from the
        // parameters. Fewer parameters than placeholders throws FormatException.
        return string.Format(url, parameters);
    }

    /// <summary>
    /// Get the complete url for the given API endpoint
    /// </summary>
    /// <param name="apiUrl">the api enpoint</param>
    /// <returns></returns>
    protected string GetCompleteConfigurationUrl (string apiUrl) {
        // Configuration calls use the instance baseUrl instead of the static server URL. That
        // baseUrl is empty unless a subclass sets it.
        LastUsedServerUrl = baseUrl;
        return LastUsedServerUrl + apiUrl;
    }

    /// <summary>
    /// Get the complete url for the given API endpoint
    /// </summary>
    /// <param name="apiUrl">the api enpoint</param>
    /// <param name="parameters">any url parameters for the string</param>
    /// <returns></returns>
    protected string GetCompleteConfigurationUrl (string apiUrl, string[] parameters) {
        string url = GetCompleteConfigurationUrl(apiUrl);

        return string.Format(url, parameters);
    }

    protected string GetCompletePinUrl (string apiUrl) {
        LastUsedServerUrl = NationalAuthenticationServerUrl;
        return LastUsedServerUrl + apiUrl;
    }

    /// <summary>
    /// Get the complete url for the given API endpoint
    /// </summary>
    /// <returns></returns>
    public string GetBaseUri () {
        Uri uri = new(NationalAuthenticationServerUrl);
        return uri.GetLeftPart(UriPartial.Authority);
    }

    /// <summary>
    /// Map known exceptions to a reason code
    /// </summary>
    /// <param name="ex">the exception to map</param>
    /// <returns>error tuple</returns>
    public static (ApiExceptionReason ExReason, string Message, string ServerUrl) GetExceptionReason (Exception ex) {
        switch (ex) {
            case TaskCanceledException:
                // HttpClient reports its own timeout as a TaskCanceledException. An inner timeout,
                // IO or socket exception marks that case; with no such inner exception, it is
                // treated as a real cancellation.
                switch (ex.InnerException) {
                    case TimeoutException:
                    case IOException:
                        return (ApiExceptionReason.Timeout, ApiTimeout, LastUsedServerUrl);
                    case SocketException socketException:
                        if (socketException.SocketErrorCode == SocketError.TimedOut) {
                            return (ApiExceptionReason.Timeout, ApiTimeout, LastUsedServerUrl);
                        }
                        return (ApiExceptionReason.ServerConnectError, ApiServerConnectError, LastUsedServerUrl);
                }
                return (ApiExceptionReason.Canceled, ApiCanceled, LastUsedServerUrl);

            case HttpRequestException httpRequestException: {
                    switch (httpRequestException.InnerException) {
                        case SocketException se:
                            if (se.SocketErrorCode == SocketError.TimedOut) {
                                return (ApiExceptionReason.Timeout, ApiTimeout, LastUsedServerUrl);
                            }
                            return (ApiExceptionReason.ServerConnectError, ApiServerConnectError, LastUsedServerUrl);
                        default:
                            return (ApiExceptionReason.ServerConnectError, ApiServerConnectError, LastUsedServerUrl);
                    }
                }
            // HttpClient throws this for an invalid request URI, for example when the server URL
            // is empty and the URL is relative.
            case InvalidOperationException:
                return (ApiExceptionReason.ServerConnectError, ApiServerConnectError, LastUsedServerUrl);
        }
        // Any other exception gets its message wrapped in the generic text. A null exception gives
        // an empty detail.
        return (ApiExceptionReason.Unknown, string.Format(ApiUnknown, ex?.Message), LastUsedServerUrl);
    }

    public enum ApiExceptionReason {
        Timeout,
        ServerConnectError,
        Canceled,
        Unknown,
    }
    #endregion
}
