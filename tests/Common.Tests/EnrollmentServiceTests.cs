using System.Net;
using System.Net.Http.Json;
using Common.Api;
using Common.Helpers;
using Common.Models.Api;
using Common.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Common.Tests;

[Collection("server")]
public class EnrollmentServiceTests : IAsyncLifetime
{
    private readonly ServerFixture server;
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own service and preferences.
    /// </summary>
    private readonly EnrollmentService service = new(new HttpClientHelper(), new PreferencesService(NullLogger.Instance), NullLogger.Instance);

    public EnrollmentServiceTests(ServerFixture server)
    {
        this.server = server;
    }

    public Task InitializeAsync() => server.ResetAsync();

    public Task DisposeAsync() => Task.CompletedTask;

    [Fact]
    public async Task ActivateCertificate_RegistersTheCardsCredentialId()
    {
        var card = new TestCard();

        var result = await service.ActivateCertificateAsync(card.Certificate, card, CancellationToken.None);

        Assert.Equal(EnrollmentRegisterResult.ActivationSuccessful, result);
        var registered = await server.SideChannel.GetFromJsonAsync<string[]>("/stub/registrations");
        Assert.Equal([Fido2NetLib.Base64Url.Encode(CertificateHelper.GetCredentialId(card.Certificate))], registered);
    }

    /// <summary>
    /// The server-down case uses an unreachable URL, and ResetAsync sets the URL back before the
    /// next test.
    /// </summary>
    [Theory]
    [InlineData("", false, EnrollmentSessionResult.WrongPersonId)]
    [InlineData("197001011234", true, EnrollmentSessionResult.ErrorOccurred)]
    [InlineData("197001011234", false, EnrollmentSessionResult.SessionExists)]
    public async Task ValidateActivationCode_MapsTheConnectReply(string personId, bool serverDown, EnrollmentSessionResult expected)
    {
        if (serverDown)
            ApiHandler.NationalAuthenticationServerUrl = "http://127.0.0.1:9";

        var result = await service.ValidateActivationCodeAsync(personId, null, CancellationToken.None);

        Assert.Equal(expected, result);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Connect_ATimeoutIsNetworkOffline_ARejectionWithoutSubStatusKeepsItsMessage(bool timesOut)
    {
        // When timesOut is set, the handler waits until cancelled, so only the 300 ms client
        // timeout ends the call. That timeout is expected to map to NetworkOffline.
        var http = new AnsweringHttp(async (_, cancellationToken, _) =>
        {
            if (timesOut)
                await Task.Delay(Timeout.Infinite, cancellationToken);
            // A 400 reply with a messages array but no sub-status must keep its message text.
            return new HttpResponseMessage(HttpStatusCode.BadRequest) { Content = new StringContent("{\"messages\":[\"activation closed\"]}") };
        }, TimeSpan.FromMilliseconds(300));

        var status = (await new ApiEnrollment(http, NullLogger.Instance).ValidateActivationCodeAsync("197001011234", null!, CancellationToken.None)).ApiStatus;

        Assert.Equal(timesOut ? ApiStatus.ApiSubStatusCode.NetworkOffline : ApiStatus.ApiSubStatusCode.Undefined, status.SubStatusCode);
        if (!timesOut)
            Assert.Equal("activation closed", status.Message);
    }
}
