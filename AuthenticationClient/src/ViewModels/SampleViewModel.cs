/*
 * Backs a MAUI sample page with commands that exercise the authentication client's services using
 * embedded Base64 certificates. Most commands wrap one service call or one Shell navigation in a
 * try block whose catch ignores the exception, so a failing call returns quietly and leaves the
 * page as it was. Certificates are rebuilt from the string constants every time a command runs.
 * The check text is used for revocation checks and card registration, and the activate text is
 * used for activation and for completing an authentication request. Services arrive through the
 * constructor and are kept in readonly fields for the view model's lifetime.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

using AuthenticationClient.Models;
using AuthenticationClient.Services;

using Common.Helpers;
using Common.Models;
using Common.Services;

using CommunityToolkit.Maui.Core.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Tokens.Implementations;
using Tokens.Services;

namespace AuthenticationClient.ViewModels;

public partial class SampleViewModel : BaseViewModel
{
    /// <summary>
    /// The CommunityToolkit source generator turns this field into a public SampleProperty property
    /// that raises change notifications, so bindings should target SampleProperty rather than the
    /// field.
    /// </summary>
    [ObservableProperty]
    private string sampleProperty = "Initial value";

    private const string SampleConstant = "A constant";

    #region Adding heplpers into sampeViewModel for testability

    #region Certificate content

    /// <summary>
    /// Single-line Base64 certificate text, parsed by CertificateHelper.GetCertificateFromString in
    /// CheckCertificateAsync and RegisterCardAsync; both commands parse it again on every run.
    /// </summary>
    private const string CertificateToCheck =
        "MIIDpjCCAo4CCQCfkFQn74Pm6jANBgkqhkiG9w0BAQUFADCBlDELMAkGA1UEBhMC" +
        "U0UxEjAQBgNVBAcMCVN0b2NraG9sbTEMMAoGA1UECgwDQ0dJMQwwCgYDVQQLDANO" +
        "TFMxLjAsBgNVBAMMJW5scy1hcGltb2NrLWZuYS0wMDEuYXp1cmV3ZWJzaXRlcy5u" +
        "ZXQxJTAjBgkqhkiG9w0BCQEWFmNoYXJsaWUub2xzc29uQGNnaS5jb20wHhcNMjAw" +
        "NTI1MDczNTEwWhcNMjUxMTE1MDczNTEwWjCBlDELMAkGA1UEBhMCU0UxEjAQBgNV" +
        "BAcMCVN0b2NraG9sbTEMMAoGA1UECgwDQ0dJMQwwCgYDVQQLDANOTFMxLjAsBgNV" +
        "BAMMJW5scy1hcGltb2NrLWZuYS0wMDEuYXp1cmV3ZWJzaXRlcy5uZXQxJTAjBgkq" +
        "hkiG9w0BCQEWFmNoYXJsaWUub2xzc29uQGNnaS5jb20wggEiMA0GCSqGSIb3DQEB" +
        "AQUAA4IBDwAwggEKAoIBAQCjsntzHg6so5zOrjyPHX7/WRVuIIMADdceNLy7GHNp" +
        "vhu68r0lM1DcKhLnl5qMbMDx4LFDq8+2xrGTdzanDVAdq+bRmEKuo+9uI1OQFo9/" +
        "rF354uEDpS2jJ1yq6otk45W/PLVBQHwxkWaqX7VoSLa/xpFUFDDNfFqv9VYhKjWE" +
        "ViCFL5MbhprLZLQgp44sy4QpkBza+Q4d+FJ+nhyr13Edqj++o5MMbfZhowkQFkWr" +
        "4kN1Wnt8aF/IdGcxnalOWM0Wab+2ISv30riAklUT6cTUr5dCOEgnkTleifG0hitj" +
        "DgPepoQ4mf2Y/LLyayFiiXGNeabrTEkZHxDLoJPs6zEDAgMBAAEwDQYJKoZIhvcN" +
        "AQEFBQADggEBACi4QrpHcdIwLbL5lqUOn9vtnx3OY2wP8RGWqoaSnhHj79HZvego" +
        "u217gGpzcVPH03TtFgel1c+RUjJit3dd4wQ0FO5NG4rn74/RPUOzekItL/9R0uCv" +
        "PX3h9qGEnp+t9vV2/lcIUyu56EOnNtFUzoeIdc6HEVwwno96Px7Ht78L/EQ+1G9u" +
        "HZB3u1rlDIrWdCnTlyioSFVr8CHYNhI/T3qzPCCHoK4bA2A11NWhjYe0lUlxTWIh" +
        "gukcmoOqDFwTgWC+J8WJbgZG+dilfU7c7huS0isCjb2AsLcjc0gOVhEpwSEXGMys" +
        "Y5Ytjk6Xli8WyC8whMNQ7/usecOObX7N5FU=";

    /// <summary>
    /// Base64 certificate text split by "\n" separators; ActivateCertificateAsync passes it
    /// straight to Convert.FromBase64String, which skips white-space characters, so the separators
    /// do not break decoding.
    /// </summary>
    private const string CertificateToActivate =
        "MIIDZjCCAk4CCQDbhhoTaRguuTANBgkqhkiG9w0BAQsFADB1MQswCQYDVQQGEwJT\n" +
        "RTESMBAGA1UECAwJU3RvY2tob2xtMQ4wDAYDVQQKDAVJbmVyYTENMAsGA1UECwwE\n" +
        "VGVzdDEWMBQGA1UEAwwNTXIuIFRlc3QgVXNlcjEbMBkGCSqGSIb3DQEJARYMdGVz\n" +
        "dEB0ZXN0LnNlMB4XDTIyMDkzMDA5MTE0NVoXDTIzMDkzMDA5MTE0NVowdTELMAkG\n" +
        "A1UEBhMCU0UxEjAQBgNVBAgMCVN0b2NraG9sbTEOMAwGA1UECgwFSW5lcmExDTAL\n" +
        "BgNVBAsMBFRlc3QxFjAUBgNVBAMMDU1yLiBUZXN0IFVzZXIxGzAZBgkqhkiG9w0B\n" +
        "CQEWDHRlc3RAdGVzdC5zZTCCASIwDQYJKoZIhvcNAQEBBQADggEPADCCAQoCggEB\n" +
        "ANHvLsbbaCvRkTbSB89F4N3vrHVjTtZ7hpvNVacxNOx34rY6ZxsWj6932+p+09Qx\n" +
        "Ol3ddmVEIvoXzycehhkWSVeppBVkWWWuvc4t9hfFBQ6PsZKXZP0QwYPHolG8e8xN\n" +
        "qbOQN1ZKaN5Vv3pHqvHfENDnnbdKsc9p3PzTLCp1JZAgpnh4NXaa/yXkwD7i1gvL\n" +
        "n35u5xkzsbxixHo/NTYRQ7ikZg1IpekXOhMOMKnY3cnVQ9hAYFqbNERMyZ5rYKZW\n" +
        "MHXft7OLaJ1vLWx8oE6a26wTe8gTBJEbkpGogq+3aLcYyR9f7yKcCszwCfKQEYyD\n" +
        "LwAIcIVCJIjrUCOFmKKFPz8CAwEAATANBgkqhkiG9w0BAQsFAAOCAQEAhtxCaLQI\n" +
        "cLPnneZUvQoKaRdR0WkqvV3Q+H6LZVJsDR+hCSndTNFo1YNUGpvFqtOcgjwjYcOL\n" +
        "fnWZqI3rsyzM73b/vLaABkpTAIbsRfH//mLXj6F0qDJc07NFC6DP1P4MUkI3VTDz\n" +
        "QcP5//c/VJe/FfmGMOttRsZ/IJ5QXQw5tXpwXF7gEH12e1xYE4DAI2PZxjh+aWch\n" +
        "zKupUwjCI9q28rBujV11C/6iqRIkQuo3So6DiD2+43GVN58ZptyD51XJXig4ivvT\n" +
        "kjT09Il6KgJBlVm0x2xshonQ1mpd/Zz5VdImEgUG9u77v6rK0caAsE9T3XcSPA40\n" +
        "ywjvKMM4MihO1Q==";

    private const string CertificateToAuthenticate =
        "MIIDZjCCAk4CCQDbhhoTaRguuTANBgkqhkiG9w0BAQsFADB1MQswCQYDVQQGEwJT\n" +
        "RTESMBAGA1UECAwJU3RvY2tob2xtMQ4wDAYDVQQKDAVJbmVyYTENMAsGA1UECwwE\n" +
        "VGVzdDEWMBQGA1UEAwwNTXIuIFRlc3QgVXNlcjEbMBkGCSqGSIb3DQEJARYMdGVz\n" +
        "dEB0ZXN0LnNlMB4XDTIyMDkzMDA5MTE0NVoXDTIzMDkzMDA5MTE0NVowdTELMAkG\n" +
        "A1UEBhMCU0UxEjAQBgNVBAgMCVN0b2NraG9sbTEOMAwGA1UECgwFSW5lcmExDTAL\n" +
        "BgNVBAsMBFRlc3QxFjAUBgNVBAMMDU1yLiBUZXN0IFVzZXIxGzAZBgkqhkiG9w0B\n" +
        "CQEWDHRlc3RAdGVzdC5zZTCCASIwDQYJKoZIhvcNAQEBBQADggEPADCCAQoCggEB\n" +
        "ANHvLsbbaCvRkTbSB89F4N3vrHVjTtZ7hpvNVacxNOx34rY6ZxsWj6932+p+09Qx\n" +
        "Ol3ddmVEIvoXzycehhkWSVeppBVkWWWuvc4t9hfFBQ6PsZKXZP0QwYPHolG8e8xN\n" +
        "qbOQN1ZKaN5Vv3pHqvHfENDnnbdKsc9p3PzTLCp1JZAgpnh4NXaa/yXkwD7i1gvL\n" +
        "n35u5xkzsbxixHo/NTYRQ7ikZg1IpekXOhMOMKnY3cnVQ9hAYFqbNERMyZ5rYKZW\n" +
        "MHXft7OLaJ1vLWx8oE6a26wTe8gTBJEbkpGogq+3aLcYyR9f7yKcCszwCfKQEYyD\n" +
        "LwAIcIVCJIjrUCOFmKKFPz8CAwEAATANBgkqhkiG9w0BAQsFAAOCAQEAhtxCaLQI\n" +
        "cLPnneZUvQoKaRdR0WkqvV3Q+H6LZVJsDR+hCSndTNFo1YNUGpvFqtOcgjwjYcOL\n" +
        "fnWZqI3rsyzM73b/vLaABkpTAIbsRfH//mLXj6F0qDJc07NFC6DP1P4MUkI3VTDz\n" +
        "QcP5//c/VJe/FfmGMOttRsZ/IJ5QXQw5tXpwXF7gEH12e1xYE4DAI2PZxjh+aWch\n" +
        "zKupUwjCI9q28rBujV11C/6iqRIkQuo3So6DiD2+43GVN58ZptyD51XJXig4ivvT\n" +
        "kjT09Il6KgJBlVm0x2xshonQ1mpd/Zz5VdImEgUG9u77v6rK0caAsE9T3XcSPA40\n" +
        "ywjvKMM4MihO1Q==";

    #endregion

    private readonly ISampleSharedService sampleSharedService;

    private readonly ISamplePlatformService samplePlatformService;
    private readonly IConfigurationService configurationService;
    private readonly IPreferencesService preferencesService;
    private readonly ICertificateService certificateService;
    private readonly IEnrollmentService enrollmentService;
    private readonly IAuthenticationService authenticationService;
    private readonly ICardManagementService cardManagementService;

    /// <summary>
    /// menuService goes only to the base class, and every other dependency is stored unchanged;
    /// none of them are null-checked here.
    /// </summary>
    public SampleViewModel(ISampleSharedService sampleSharedService,
        ISamplePlatformService samplePlatformService,
        IConfigurationService configurationService,
        IPreferencesService preferencesService,
        ICertificateService certificateService,
        IEnrollmentService enrollmentService,
        IAuthenticationService authenticationService,
        ICardManagementService cardManagementService,
        IMenuService menuService)
        : base(menuService)
    {
        this.sampleSharedService = sampleSharedService;
        this.samplePlatformService = samplePlatformService;
        this.configurationService = configurationService;
        this.preferencesService = preferencesService;
        this.certificateService = certificateService;
        this.enrollmentService = enrollmentService;
        this.authenticationService = authenticationService;
        this.cardManagementService = cardManagementService;
    }

    #endregion

    /// <summary>
    /// [RelayCommand] generates an async command property named after the method without its Async
    /// suffix, for example DoSamplingCommand, which the view binds to.
    /// </summary>
    [RelayCommand]
    private async Task DoSamplingAsync()
    {
    }

    [RelayCommand]
    private async Task GetConfigurationAsync()
    {
        try
        {
            // Awaiting inside the try means a faulted task from the service is caught here rather
            // than escaping through the generated command.
            await configurationService.GetConfigurationAsync();
        }
        catch (Exception e)
        {
        }
    }

    [RelayCommand]
    private async Task CheckVersionAsync()
    {
        try
        {
            await configurationService.CheckVersionInfoAsync();
        }
        catch (Exception e)
        {
        }
    }

    [RelayCommand]
    private async Task GetMessagesAsync()
    {
        try
        {
            await configurationService.GetMessagesAsync();
        }
        catch (Exception e)
        {
        }
    }

    [RelayCommand]
    private async Task CheckCertificateAsync()
    {
        try
        {
            X509Certificate2 certificate = CertificateHelper.GetCertificateFromString(CertificateToCheck);
            // The service accepts a list, so the single parsed certificate is wrapped in a
            // one-element list.
            await certificateService.CheckRevocationStatusAsync(
                new List<X509Certificate2>() { certificate });


            JsonSerializerOptions options = new()
            {
                IncludeFields = true
            };
        }
        catch (Exception e)
        {
        }
    }

    [RelayCommand]
    private async Task ActivateCertificateAsync()
    {
        X509Certificate2? certificate = null;
        // Decoding is kept in its own try so that malformed Base64 (FormatException) or unreadable
        // certificate data leaves certificate null.
        try
        {
            certificate = new X509Certificate2(Convert.FromBase64String(CertificateToActivate));
        }
        catch (Exception e)
        {
        }

        // A null certificate means decoding failed, and then the service is not called at all.
        if (certificate != null)
        {
            try
            {
                // The signature helper is created fresh for each activation and is handed to the
                // service together with the certificate.
                MockSignatureHelper mockSignatureHelper = new MockSignatureHelper();
                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                // The token comes from a linked source built over a new source, so cancelling
                // cancellationTokenSource would cancel the token the service receives; nothing in
                // this method triggers cancellation.
                var linkedCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token).Token;
                await enrollmentService.ActivateCertificateAsync(certificate, mockSignatureHelper, linkedCancellationToken);
            }
            catch (Exception e)
            {
            }
        }
    }

    [RelayCommand]
    private async Task CheckPendingRequestsAsync()
    {
        try
        {
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            var linkedCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token).Token;
            // Fixed literal arguments are passed together with the linked token built as in
            // ActivateCertificateAsync.
            await authenticationService.CheckPendingRequestsAsync("0cce115b-b694-44de-b153-dbed0ebe639e", "123", linkedCancellationToken);
        }
        catch (Exception e)
        {
        }
    }

    [RelayCommand]
    private async Task CompleteAuthRequestAsync()
    {
        try
        {
            MockSignatureHelper mockSignatureHelper = new MockSignatureHelper();
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            var linkedCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenSource.Token).Token;
            // This uses the same certificate text as activation, but parses it through
            // CertificateHelper instead of Convert.FromBase64String; it runs inside the try, so a
            // parse failure skips the service call.
            X509Certificate2 certificate = CertificateHelper.GetCertificateFromString(CertificateToActivate);
            await authenticationService.CompleteAuthRequestAsync(certificate, mockSignatureHelper, linkedCancellationToken);
        }
        catch (Exception e)
        {
        }
    }

    [RelayCommand]
    private async Task CancelRequestAsync()
    {
        try
        {
            // Takes no arguments, so whatever request it cancels is kept inside the authentication
            // service.
            await authenticationService.CancelAuthRequestAsync();
        }
        catch (Exception e)
        {
        }
    }

    [RelayCommand]
    private async Task RegisterCardAsync()
    {
        // The IsInitialized guard makes Initialize run only the first time this command runs
        // against the service instance.
        if (!cardManagementService.IsInitialized)
        {
            cardManagementService.Initialize();
        }

        // This call and the initialization above are outside any try block, so exceptions from
        // them propagate out of the command.
        List<IToken> tokens = cardManagementService.GetAvailableTokens(false);
        // With zero tokens the command ends without navigating.
        if (tokens.Count > 0)
        {
            // Builds a list with one registration info, whose UnregisteredCertificates holds the
            // one certificate parsed from CertificateToCheck.
            List<CertificateRegistrationInfo> unregisteredCertificateInfos = new List<CertificateRegistrationInfo>();
            CertificateRegistrationInfo unregisteredCertificateInfo = new CertificateRegistrationInfo();
            X509Certificate2 unregCertificate = CertificateHelper.GetCertificateFromString(CertificateToCheck);
            unregisteredCertificateInfo.UnregisteredCertificates = new List<X509Certificate2>();
            unregisteredCertificateInfo.UnregisteredCertificates.Add(unregCertificate);
            unregisteredCertificateInfos.Add(unregisteredCertificateInfo);
            // Only the first available token is passed on, stored under the key "activeTokenInfo";
            // any further tokens are ignored.
            NavigationParameters navigationParameters = new NavigationParameters("activeTokenInfo", new Tokens.Models.TokenInfo { Token = tokens[0] });
            // The destination receives the certificate list under the "unregCert" key, so renaming
            // either key changes what it finds.
            navigationParameters.AddParameter("unregCert", unregisteredCertificateInfos);
            try
            {
                // The route string is the page class name from nameof, so navigation resolves only
                // if a route is registered under exactly that name.
                await Shell.Current.GoToAsync(nameof(Views.RegisterCard.RegisterCardPage), navigationParameters.GetParameters());
            }
            catch (Exception e)
            {
            }
        }
    }

    [RelayCommand]
    private async Task OpenSettingsPageAsync()
    {
        try
        {
            // Same route-by-class-name rule as RegisterCardAsync; no parameters are passed.
            await Shell.Current.GoToAsync(nameof(Views.Settings.SettingsPage));
        }
        catch (Exception e)
        {
        }
    }

    [RelayCommand]
    private async Task OpenPukPageAsync()
    {
        try
        {
            // Navigates by class name with no parameters, and a failed navigation is caught and
            // ignored like the others.
            await Shell.Current.GoToAsync(nameof(Views.UnblockPin1Page));
        }
        catch (Exception e)
        {
        }
    }
}
