/*
 * Checks that the main screen follows the card: with no card it shows the insert-card status and
 * no token info, and with the card back it shows the holder's name and the ready status. Removing
 * the card while another page is open, here card registration, navigates back to the main screen.
 */
using AuthenticationClient.Views;
using AuthenticationClient.Views.RegisterCard;
using Xunit;
using static AuthenticationClient.Tests.AppFixture;
using AppResources = AuthenticationClient.Resources.Languages.App;

namespace AuthenticationClient.Tests;

[Collection("App")]
public class CardChangeTests(AppFixture app)
{
    [Fact]
    public async Task CardRemovedAndInserted_TheMainScreenFollows()
    {
        await app.RegisteredCardAsync();
        // Reloaded so the main page shows the registered card before it is removed.
        await ReloadAsync();

        await RemoveCardsAsync();
        Assert.IsType<MainPage>(CurrentPage);
        Assert.False(Main.IsTokenAvailable);
        Assert.Null(Main.ActiveTokenInfo);
        Assert.Equal(AppResources.Main_InsertCard, Main.CurrentStatusText);

        // remove: false puts the card back, which also leaves it inserted for later tests.
        await RemoveCardsAsync(remove: false);
        Assert.IsType<MainPage>(CurrentPage);
        Assert.Equal("Anna Andersson", Main.ActiveTokenInfo.PersonDisplayName);
        Assert.Equal(AppResources.Main_ClientReady, Main.CurrentStatusText);
    }

    [Fact]
    public async Task CardRemovedOnAnotherPage_ReturnsToTheMainScreen()
    {
        // After a reset the reload lands on the registration page, which gives the test a page
        // other than the main one to remove the card from.
        await app.ResetServerAsync();
        await ReloadAsync();
        await WaitForPageAsync<RegisterCardPage>();

        await RemoveCardsAsync();

        Assert.IsType<MainPage>(CurrentPage);
        Assert.Equal(AppResources.Main_InsertCard, Main.CurrentStatusText);
        await RemoveCardsAsync(remove: false);
    }
}
