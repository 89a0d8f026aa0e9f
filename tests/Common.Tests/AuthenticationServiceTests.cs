using System.Net;
using System.Net.Http.Json;
using Common.Api;
using Common.Helpers;
using Common.Models.Fido2;
using Common.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Common.Tests;

/// <summary>
/// One ServerFixture is shared by every test in the "server" collection, and InitializeAsync resets
/// it before each test.
/// </summary>
[Collection("server")]
public class AuthenticationServiceTests : IAsyncLifetime
{
    private readonly ServerFixture server;
    private readonly HttpClientHelper http = new();
    private readonly PreferencesService preferences = new(NullLogger.Instance);
    private readonly TestCard card = new();
    private readonly AuthenticationService service;

    public AuthenticationServiceTests(ServerFixture server)
    {
        this.server = server;
        service = new AuthenticationService(http, preferences, NullLogger.Instance);
    }

    public Task InitializeAsync() => server.ResetAsync();

    public Task DisposeAsync() => Task.CompletedTask;

    private string CredentialId => Convert.ToBase64String(CertificateHelper.GetCredentialId(card.Certificate));

    /// <summary>
    /// The real enrollment flow is used so the server knows the credential the same way a live
    /// registration would leave it.
    /// </summary>
    private async Task RegisterCardAsync()
    {
        var enrollment = new EnrollmentService(http, preferences, NullLogger.Instance);
        Assert.Equal(EnrollmentRegisterResult.ActivationSuccessful,
            await enrollment.ActivateCertificateAsync(card.Certificate, card, CancellationToken.None));
    }

    /// <summary>
    /// The stub creates a pending order and returns its autoStartToken and its id, which is what
    /// the service later reports as the transaction id.
    /// </summary>
    private async Task<(string Token, string Id)> CreateOrderAsync(string kind)
    {
        var order = await server.PostAsync<Dictionary<string, string>>("/stub/orders",
            new { kind, name = "Jalvetor Test Org", message = "Sign the agreement" });
        return (order!["autoStartToken"], order["id"]);
    }

    /// <summary>
    /// The order state is read straight from the stub, so it does not depend on what the service
    /// reports.
    /// </summary>
    private async Task<string> OrderStateAsync(string token) =>
        (await server.SideChannel.GetFromJsonAsync<Dictionary<string, string>>("/stub/orders/" + token))!["state"];

    [Theory]
    [InlineData(false, false, AuthenticationSessionResult.MissingCredential)]
    [InlineData(true, false, AuthenticationSessionResult.NoSessionExists)]
    [InlineData(true, true, AuthenticationSessionResult.RevokedCredential)]
    public async Task CheckPendingRequests_MapsTheRegistrationCheck(bool registered, bool revoked, AuthenticationSessionResult expected)
    {
        if (registered)
            await RegisterCardAsync();
        if (revoked)
            await server.PostAsync<object>("/stub/revoke", new { thumbprint = card.Thumbprint });

        var result = await service.CheckPendingRequestsAsync([CredentialId], CancellationToken.None);

        Assert.Equal(expected, result.ResultCode);
        // Only MissingCredential returns the credential ids, and they come back in Base64Url form.
        if (expected == AuthenticationSessionResult.MissingCredential)
            Assert.Equal([Fido2NetLib.Base64Url.Encode(CertificateHelper.GetCredentialId(card.Certificate))], result.CredentialIds);
    }

    [Fact]
    public async Task PendingSignRequest_IsShownSignedAndCompleted()
    {
        await RegisterCardAsync();
        var (token, id) = await CreateOrderAsync("sign");

        var check = await service.CheckPendingRequestsAsync(token, CredentialId, CancellationToken.None);

        Assert.Equal(AuthenticationSessionResult.SessionExists, check.ResultCode);
        var request = Assert.IsType<OobSignExtensionRequest>(service.GetAuthSessionExtensions()[0]);
        Assert.Equal(("Jalvetor Test Org", "Sign the agreement"), (request.Name, request.Message));
        Assert.Equal(id, service.GetTransactionId());
        Assert.Equal([CredentialId], service.GetAuthRequestAllowedCredentialIds());

        var completed = await service.CompleteAuthRequestAsync(card.Certificate, card, CancellationToken.None);

        Assert.Equal(AuthenticationSessionResult.SessionCompleted, completed);
        Assert.Equal("done", await OrderStateAsync(token));
    }

    [Fact]
    public async Task CompleteAnsweredWithNoContent_CompletesTheRequest()
    {
        await RegisterCardAsync();
        var (token, _) = await CreateOrderAsync("auth");
        // The request is forwarded to the real stub, then a successful /complete reply is replaced
        // by an empty 204. This checks that a success with no body still counts as completed.
        var noContent = new AnsweringHttp(async (request, _, server) =>
        {
            var response = await server();
            return request.RequestUri!.AbsolutePath.EndsWith("/complete") && response.IsSuccessStatusCode
                ? new HttpResponseMessage(HttpStatusCode.NoContent)
                : response;
        });
        var noContentService = new AuthenticationService(noContent, preferences, NullLogger.Instance);
        await noContentService.CheckPendingRequestsAsync(token, CredentialId, CancellationToken.None);

        var completed = await noContentService.CompleteAuthRequestAsync(card.Certificate, card, CancellationToken.None);

        Assert.Equal(AuthenticationSessionResult.SessionCompleted, completed);
        Assert.Equal("done", await OrderStateAsync(token));
    }

    [Fact]
    public async Task CancelAuthRequest_CancelsTheFetchedOrder()
    {
        await RegisterCardAsync();
        var (token, _) = await CreateOrderAsync("auth");
        // A cancel needs an order the service has already fetched.
        await service.CheckPendingRequestsAsync(token, CredentialId, CancellationToken.None);

        Assert.True(await service.CancelAuthRequestAsync());
        Assert.Equal("cancelled", await OrderStateAsync(token));
    }
}
