using System.Net.Http;

namespace Common.Helpers;

/// <summary>
/// Http customization helper
/// </summary>
public interface IHttpClientHelper {
    /// <summary>
    /// Returns platform independent base http client handler's properties
    /// </summary>
    HttpClient HttpClient { get; }

    /// <summary>
    /// Clears trust list for verifying certificates which are used on SSL
    /// </summary>
    void ClearSslTrustList ();

    /// <summary>
    /// Sets trust list for verifying certificates which are used on SSL
    /// </summary>
    void SetSslTrustList (List<string> certStrings);
}
