using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AuthenticationClient.Helpers;
using AuthenticationClient.Views;
using Common.Services;
using MacCatalyst;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using Tokens.Models;
using Xunit;
using static AuthenticationClient.Tests.AppFixture;
using AppResources = AuthenticationClient.Resources.Languages.App;

namespace AuthenticationClient.Tests;

/// <summary>
/// Tests in the "App" collection share one running app and run one at a time, so each test puts
/// back any server or network state it changes.
/// </summary>
[Collection("App")]
public class StartupTests(AppFixture app)
{
    [Fact]
    public async Task RegisteredValidCard_EndsOnTheMainScreenReadyWithThePersonsName()
    {
        // The card must be registered before the reload, because startup checks it against the
        // server.
        await app.RegisteredCardAsync();

        await ReloadAsync();

        Assert.IsType<MainPage>(CurrentPage);
        Assert.False(Main.IsBusy);
        Assert.Equal(GenericMessageState.None, Main.CurrentMessageState);
        Assert.Equal(AppResources.Main_ClientReady, Main.CurrentStatusText);
        Assert.Equal("Anna Andersson", Main.ActiveTokenInfo.PersonDisplayName);
        // A second run of the app has to reach the same screen and state, which shows the result
        // does not depend on in-process state.
        Assert.Contains("page=MainPage state=None status=Ready name=Anna Andersson", RunAppAgain());
    }

    [Fact]
    public async Task EachFailingStep_EndsInItsMessageState()
    {
        await app.RegisteredCardAsync();
        // Kept outside the try so the finally can delete the temporary copy of the server, but
        // only if one was made.
        string? foreignServer = null;
        try
        {
            // Minimums one major version above the app's version and the OS version the host reports.
            await app.PostAsync("/stub/version", new { minAppVersion = $"{AppInfo.Current.Version.Major + 1}.0" });
            Assert.Equal(GenericMessageState.AppInvalidAppVersion, await ReloadStateAsync());
            await app.PostAsync("/stub/version", new { minOsVersion = $"{DeviceInfo.Current.Version.Major + 1}.0" });
            Assert.Equal(GenericMessageState.AppInvalidOsVersion, await ReloadStateAsync());
            // An empty body sets no minimums, so the version checks pass again for the steps that
            // follow.
            await app.PostAsync("/stub/version", new { });

            // Network access is restored right after this step and again in the finally, in case
            // an assertion fails first.
            MacHost.NetworkAccess = NetworkAccess.None;
            Assert.Equal(GenericMessageState.GenericNoNetworkConnection, await ReloadStateAsync());
            MacHost.NetworkAccess = NetworkAccess.Internet;

            await RemoveCardsAsync();
            Assert.Equal(GenericMessageState.None, await ReloadStateAsync());
            Assert.Equal(AppResources.Main_InsertCard, Main.CurrentStatusText);
            Assert.Null(Main.ActiveTokenInfo);
            // The card goes back in because the revocation step reads its certificate from
            // Main.ActiveTokenInfo.
            await RemoveCardsAsync(remove: false);

            var certificate = Main.ActiveTokenInfo.Certificates[PinType.Authentication].Single();
            // The thumbprint is lowercased to match the form TestCard.Thumbprint sends to the same
            // stub endpoint.
            await app.PostAsync("/stub/revoke", new { thumbprint = certificate.Thumbprint.ToLowerInvariant() });
            Assert.Equal(GenericMessageState.CardManagementMissingValidCertificates, await ReloadStateAsync());

            // The server unreachable: the configuration can't be fetched.
            app.StopServer();
            Assert.Equal(GenericMessageState.AppCantGetConfiguration, await ReloadStateAsync());

            // A first start (no configuration cached) against a server whose configuration signer the app doesn't trust.
            await Get<IPreferencesService>().SetConfigurationLastRetrievalDatetimeAsync(DateTime.MinValue);
            app.StartServer(foreignServer = ForeignSignerServer());
            Assert.Equal(GenericMessageState.AppCantGetConfiguration, await ReloadStateAsync());
        }
        finally
        {
            // The normal server and network are restored so later tests in the collection start
            // from a working setup.
            MacHost.NetworkAccess = NetworkAccess.Internet;
            app.StopServer();
            app.StartServer(ServerDll);
            if (foreignServer != null)
                Directory.Delete(Path.GetDirectoryName(foreignServer)!, true);
        }
    }

    [Fact]
    public void NoPkcs11Library_EndsInMissingSoftware()
    {
        Assert.Contains("state=CardManagementMissingSoftware", RunAppAgain(softHsmConf: "/nonexistent/softhsm2.conf"));
    }

    /// <summary>
    /// Every failure is expected to end on MainPage with a message state, never on another page.
    /// </summary>
    private static async Task<GenericMessageState> ReloadStateAsync()
    {
        await ReloadAsync();
        Assert.IsType<MainPage>(CurrentPage);
        return Main.CurrentMessageState;
    }

    /// <summary>A copy of the server stand-in that signs its configuration with a key of its own.</summary>
    private static string ForeignSignerServer()
    {
        // The whole server directory is copied so the copy runs as it is, apart from its signing
        // key.
        var from = Path.GetDirectoryName(ServerDll)!;
        var to = Directory.CreateTempSubdirectory("foreign-signer-").FullName;
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            // Paths are mirrored by swapping the root prefix, and File.Copy needs the target
            // directory to exist first.
            Directory.CreateDirectory(Path.GetDirectoryName(file.Replace(from, to))!);
            File.Copy(file, file.Replace(from, to));
        }

        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Foreign Config Signer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The start of validity is set a day back so the certificate is already valid when the
        // copied server loads it.
        using var signer = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        // Only keys/config-signer.pfx is overwritten, with the password "test", so the copy signs
        // with a key the app does not list.
        File.WriteAllBytes(Path.Combine(to, "keys", "config-signer.pfx"), signer.Export(X509ContentType.Pfx, "test"));
        return Path.Combine(to, Path.GetFileName(ServerDll));
    }
}
