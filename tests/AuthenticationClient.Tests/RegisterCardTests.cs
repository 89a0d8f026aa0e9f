using System.Buffers.Text;
using System.Security.Cryptography;
using AuthenticationClient.ViewModels;
using AuthenticationClient.Views;
using AuthenticationClient.Views.RegisterCard;
using Tokens.Models;
using Xunit;
using static AuthenticationClient.Tests.AppFixture;
using AppResources = AuthenticationClient.Resources.Languages.App;

namespace AuthenticationClient.Tests;

[Collection("App")]
public class RegisterCardTests(AppFixture app)
{
    [Fact]
    public async Task UnregisteredCard_RightPin_RegistersItsCertificateAndReturnsToMain()
    {
        await app.ResetServerAsync();
        await MakeCardAsync();
        await ReloadAsync();
        await WaitForPageAsync<RegisterCardPage>();
        var viewModel = ViewModel<RegisterCardViewModel>();

        await TypePinAsync(Pin);
        await PressAsync(viewModel.PrimaryButtonCommand);

        await WaitForPageAsync<MainPage>();
        var certificate = Main.ActiveTokenInfo.Certificates[PinType.Authentication].Single();
        var registrations = await app.GetAsync("/stub/registrations");
        // The server keys a registration by the unpadded base64url of the SHA-256 of the
        // certificate's DER bytes; 32 bytes give 43 characters.
        Assert.Equal([Base64Url.EncodeToString(SHA256.HashData(certificate.RawData))], registrations.EnumerateArray().Select(id => id.GetString()));
        // After a reload the main page opens and not registration, so the registration was stored.
        await ReloadAsync();
        Assert.IsType<MainPage>(CurrentPage);
        Assert.Equal(AppResources.Main_ClientReady, Main.CurrentStatusText);
    }

    [Fact]
    public async Task WrongPin_ShowsItsMessageAndLeavesTheCardUnregistered()
    {
        await app.ResetServerAsync();
        // No new card is made; the server reset leaves the existing card unregistered.
        await ReloadAsync();
        await WaitForPageAsync<RegisterCardPage>();
        var viewModel = ViewModel<RegisterCardViewModel>();

        await TypePinAsync("654321");
        await PressAsync(viewModel.PrimaryButtonCommand);

        Assert.IsType<RegisterCardPage>(CurrentPage);
        Assert.True(viewModel.PinHasErrors);
        Assert.Equal(AppResources.Authentication_WrongPin, viewModel.PinErrorMessage);
        Assert.Empty((await app.GetAsync("/stub/registrations")).EnumerateArray());
    }

    [Fact]
    public async Task PinField_FollowsTheConfiguredMinimum_AndAnUnsentPinDoesNotStopThePageOpeningAgain()
    {
        await app.ResetServerAsync();
        await app.PostAsync("/stub/config", new { minPinLength = 7 });
        await ReloadAsync();
        await WaitForPageAsync<RegisterCardPage>();
        var viewModel = ViewModel<RegisterCardViewModel>();

        await TypePinAsync("123456");
        // Six digits is below the configured minimum of 7.
        Assert.False(viewModel.AuthenticateCommand.CanExecute(null));
        await TypePinAsync("1234567");
        Assert.True(viewModel.AuthenticateCommand.CanExecute(null));

        // A PIN typed but never sent must not keep the registration page from opening again.
        await ReloadAsync();
        await WaitForPageAsync<RegisterCardPage>();
    }
}
