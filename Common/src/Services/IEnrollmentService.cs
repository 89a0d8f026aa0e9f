/*
 * Declares certificate activation, which takes a nullable certificate, a signature helper and a
 * cancellation token.
 */
using System.Security.Cryptography.X509Certificates;
using Common.Helpers;

namespace Common.Services;

public interface IEnrollmentService
{
    Task<EnrollmentRegisterResult> ActivateCertificateAsync(X509Certificate2? certificate, ISignatureHelper signatureHelper, CancellationToken cancellationToken);
}
