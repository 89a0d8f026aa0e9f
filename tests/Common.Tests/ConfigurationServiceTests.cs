using Common.Api;
using Common.Helpers;
using Common.Models.Api;
using Common.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Common.Tests;

[Collection("server")]
public class ConfigurationServiceTests : IAsyncLifetime
{
    private static readonly string ConfigSigner = File.ReadAllText(
        Path.Combine(AppContext.BaseDirectory, "config-signer.b64")).Trim();

    private readonly ServerFixture server;
    private readonly PreferencesService preferences = new(NullLogger.Instance);

    public ConfigurationServiceTests(ServerFixture server)
    {
        this.server = server;
    }

    public Task InitializeAsync() => server.ResetAsync();

    public Task DisposeAsync() => Task.CompletedTask;

    /// <summary>
    /// Every instance shares the one preferences store, so stored configuration carries over
    /// between calls within a test.
    /// </summary>
    private ConfigurationService Service(string signer) => new(new HttpClientHelper(), preferences,
        new TestLocalConfiguration { AuthenticationBaseUrl = server.BaseUrl, ConfigurationSigners = [signer] }, NullLogger.Instance);

    [Fact]
    public async Task GetConfiguration_StoresSignedConfiguration_ThenReportsItUnchanged()
    {
        await server.PostAsync<object>("/stub/config", new { minPinLength = 4, maxPinLength = 12 });
        var service = Service(ConfigSigner);

        var first = await service.GetConfigurationAsync();
        // The second fetch gets the same configuration and must see it as already stored.
        var second = await service.GetConfigurationAsync();

        Assert.Equal(GetConfigurationResultCode.ValidateOk, first.ResultCode);
        Assert.Equal(GetConfigurationResultCode.ConfigurationUnchanged, second.ResultCode);
        Assert.Equal(((ushort)4, (ushort)12), await preferences.GetPinCodeLengthsAsync());
        Assert.Equal(TimeSpan.FromDays(30), await preferences.GetCertExpirationNoticeAsync());
        Assert.Equal(TimeSpan.FromDays(7), await preferences.GetConfigurationExpirationTimespanAsync());
        // A valid configuration repoints the national server URL, and ResetAsync sets it back
        // before the next test.
        Assert.Equal(server.BaseUrl, ApiHandler.NationalAuthenticationServerUrl);
    }

    [Fact]
    public async Task GetConfiguration_SignedByUnlistedKey_IsRefusedAndNothingStored()
    {
        // A fresh card certificate serves as a signer the service does not list.
        var otherSigner = Convert.ToBase64String(new TestCard().Certificate.RawData);

        var result = await Service(otherSigner).GetConfigurationAsync();

        Assert.Equal(GetConfigurationResultCode.ErrorOccurred, result.ResultCode);
        Assert.True(string.IsNullOrEmpty(await preferences.GetConfigurationHashAsync()));
        // Zero for both lengths is what an empty preferences store gives back.
        Assert.Equal(((ushort)0, (ushort)0), await preferences.GetPinCodeLengthsAsync());
    }

    [Fact]
    public async Task CheckVersionInfo_ReportsWhatTheServerAllows()
    {
        // TestDeviceInfo reports OS 15.0, which is under 16.0, so the OS is refused. App version
        // 1.0.0 meets 1.0.
        await server.PostAsync<object>("/stub/version", new { minOsVersion = "16.0", minAppVersion = "1.0" });

        var result = await Service(ConfigSigner).CheckVersionInfoAsync();

        Assert.Equal(CheckVersionResultCode.CheckVersionSucceeded, result.ResultCode);
        Assert.Equal((false, true), (result.AllowOsVersion, result.AllowAppVersion));
    }

    [Fact]
    public async Task GetMessages_ReturnsTheServersMessages()
    {
        await server.PostAsync<object>("/stub/messages", new[] { new { title = "Maintenance", message = "Down tonight" } });

        var messages = await Service(ConfigSigner).GetMessagesAsync();

        var message = Assert.Single(messages!);
        Assert.Equal(("Maintenance", "Down tonight"), (message.Title, message.Message));
    }
}
