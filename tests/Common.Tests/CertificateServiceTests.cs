using Common.Helpers;
using Common.Models;
using Common.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Common.Tests;

[Collection("server")]
public class CertificateServiceTests : IAsyncLifetime
{
    private readonly ServerFixture server;

    public CertificateServiceTests(ServerFixture server)
    {
        this.server = server;
    }

    public Task InitializeAsync() => server.ResetAsync();

    public Task DisposeAsync() => Task.CompletedTask;

    [Fact]
    public async Task CheckRevocationStatus_KeysStatusesByThumbprint()
    {
        // With validDays -1 the certificate expired yesterday, while its start date stays ten days
        // back.
        TestCard valid = new(), expired = new(validDays: -1), revoked = new();
        await server.PostAsync<object>("/stub/revoke", new { thumbprint = revoked.Thumbprint });
        var service = new CertificateService(new HttpClientHelper(), NullLogger.Instance);

        // The result is keyed by lowercase thumbprint, the form TestCard.Thumbprint gives.
        var statuses = await service.CheckRevocationStatusAsync([valid.Certificate, expired.Certificate, revoked.Certificate]);

        // All three are expected back, including the expired and the revoked one.
        Assert.Equal(3, statuses.Count);
        Assert.Equal(CredentialStatus.Accepted, statuses[valid.Thumbprint].RevocationStatus.Status);
        Assert.Equal(LevelOfAssuranceType.Level3, statuses[valid.Thumbprint].LevelOfAssurance);
        Assert.Equal((CredentialStatus.Invalid, RevocationReason.Expired),
            (statuses[expired.Thumbprint].RevocationStatus.Status, statuses[expired.Thumbprint].RevocationStatus.Reason));
        Assert.Equal((CredentialStatus.Revoked, RevocationReason.Revoked),
            (statuses[revoked.Thumbprint].RevocationStatus.Status, statuses[revoked.Thumbprint].RevocationStatus.Reason));
    }
}
