/*
 * Shares one HttpClient among all instances. Its handler checks each server certificate in
 * ValidateServerCertificate against a static trust list. SetSslTrustList and ClearSslTrustList
 * swap that list under trustLock, and the callback reads the current list under the same lock. A
 * change therefore applies to the next TLS handshake without rebuilding the client.
 */
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Common.Helpers;

/// <summary>
/// Owns the one HttpClient all API calls share. Without a trust list the server certificate is
/// checked as the system does; with one, it must chain to a certificate of that list.
/// </summary>
public class HttpClientHelper : IHttpClientHelper {
    private static readonly object trustLock = new();
    private static X509Certificate2Collection trustList = new();
    private static readonly HttpClient httpClient = new(new HttpClientHandler {
        ServerCertificateCustomValidationCallback = ValidateServerCertificate
    });

    public HttpClient HttpClient => httpClient;

    public void ClearSslTrustList () {
        lock (trustLock) {
            trustList = new X509Certificate2Collection();
        }
    }

    public void SetSslTrustList (List<string> certStrings) {
        var certificates = new X509Certificate2Collection();
        foreach (var certString in certStrings) {
            // If a string throws while being parsed, the exception leaves before the lock, so the
            // previous list stays in force.
            certificates.Add(CertificateHelper.GetCertificateFromString(certString));
        }
        lock (trustLock) {
            trustList = certificates;
        }
    }

    private static bool ValidateServerCertificate (HttpRequestMessage request, X509Certificate2? certificate, X509Chain? chain, SslPolicyErrors errors) {
        X509Certificate2Collection trusted;
        lock (trustLock) {
            trusted = trustList;
        }
        if (trusted.Count == 0) {
            return errors == SslPolicyErrors.None;
        }
        // With a list, the system's chain errors are ignored, but a host name mismatch still
        // rejects the certificate.
        if (certificate == null || (errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0) {
            return false;
        }
        using var trustChain = new X509Chain();
        trustChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        trustChain.ChainPolicy.CustomTrustStore.AddRange(trusted);
        trustChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        if (chain != null) {
            foreach (var element in chain.ChainElements) {
                // The certificates the server sent serve as intermediates, so the custom chain can
                // reach a listed root.
                trustChain.ChainPolicy.ExtraStore.Add(element.Certificate);
            }
        }
        return trustChain.Build(certificate);
    }
}
