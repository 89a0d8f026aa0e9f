/*
 * Tests the notice for a card whose certificate expires soon: MakeCardAsync with --expiring
 * creates such a card and returns its serial. Pressing the notice's button moves to card
 * registration in both tests. Only with the do-not-show box checked is the serial stored among the
 * hidden expiring token IDs, and then the next run of the app opens without the notice.
 */
using AuthenticationClient.Helpers;
using AuthenticationClient.Views;
using AuthenticationClient.Views.RegisterCard;
using Common.Services;
using MacCatalyst;
using Xunit;
using static AuthenticationClient.Tests.AppFixture;
using AppResources = AuthenticationClient.Resources.Languages.App;

namespace AuthenticationClient.Tests;

[Collection("App")]
public class ExpiringCertificateTests(AppFixture app)
{
    [Fact]
    public async Task ExpiresSoon_DoNotShowAndButton_StoresTheSerialAndTheNoticeIsNotShownAgain()
    {
        await app.ResetServerAsync();
        var serial = await MakeCardAsync("--expiring");

        Assert.IsType<MainPage>(CurrentPage);
        Assert.Equal(GenericMessageState.CredentialExpiresSoon, Main.CurrentMessageState);
        Assert.True(Main.IsDaysToExpireStateVisible);
        Assert.Equal(AppResources.Common_CredentialExpiresSoon_Button, Main.PrimaryButtonText);

        // The box is checked on the UI thread before the button is pressed, because the button's
        // command reads its state.
        MacHost.Invoke(() => Find<CheckBox>("MainDoNotShowDaysToExpireCheckBox").IsChecked = true);
        await PressAsync(Main.PrimaryButtonCommand);

        // The ! asserts that a list was stored; the other test uses ?? [] because nothing may have
        // been stored there.
        Assert.Contains(serial, (await Get<IPreferencesService>().GetHiddenExpiringTokenIdsAsync())!);
        await WaitForPageAsync<RegisterCardPage>();
        Assert.Contains("page=RegisterCardPage state=None", RunAppAgain());
    }

    [Fact]
    public async Task ExpiresSoon_ButtonWithoutDoNotShow_MovesOnButTheNoticeReturnsOnTheNextRun()
    {
        await app.ResetServerAsync();
        var serial = await MakeCardAsync("--expiring");
        Assert.Equal(GenericMessageState.CredentialExpiresSoon, Main.CurrentMessageState);

        await PressAsync(Main.PrimaryButtonCommand);

        Assert.DoesNotContain(serial, await Get<IPreferencesService>().GetHiddenExpiringTokenIdsAsync() ?? []);
        await WaitForPageAsync<RegisterCardPage>();
        // With no stored serial, a new run shows the notice on the main page again.
        Assert.Contains("page=MainPage state=CredentialExpiresSoon", RunAppAgain());
    }
}
