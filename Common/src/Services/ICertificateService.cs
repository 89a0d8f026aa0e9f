/*
 * Declares a revocation status lookup that returns statuses for a list of certificates.
 */
using Common.Models;
using System.Security.Cryptography.X509Certificates;

namespace Common.Services;

public interface ICertificateService
{
    Task<Dictionary<string, CertificateStatus>> CheckRevocationStatusAsync(List<X509Certificate2> x509Certificates);
}
