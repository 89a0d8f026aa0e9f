/*
 * End-to-end tests for the authenticate link. Each test creates a pending order through the
 * fixture's HTTP endpoints: OrderAsync posts it and returns its autoStartToken. The test then
 * opens a link carrying that token through MacHost, drives the authentication page's view model,
 * and reads the order's state on the server with OrderStateAsync. Before an action, the platform
 * messages sent so far are counted, so only later ones are searched, such as the hide message that
 * follows a finished or cancelled order.
 */
using AuthenticationClient.Helpers;
using AuthenticationClient.ViewModels;
using AuthenticationClient.Views;
using AuthenticationClient.Views.Authentication;
using Common.Services;
using MacCatalyst;
using Xunit;
using static AuthenticationClient.Tests.AppFixture;
using AppResources = AuthenticationClient.Resources.Languages.App;

namespace AuthenticationClient.Tests;

/// <summary>
/// The App collection gives every test class in it the same AppFixture, and xUnit runs the tests of
/// one collection one after another, so each test meets the app as the previous one left it.
/// </summary>
[Collection("App")]
public class AuthenticationTests(AppFixture app)
{
    [Fact]
    public async Task LinkToPendingOrder_RightPin_CompletesTheOrderReturnsToMainAndHides()
    {
        await app.RegisteredCardAsync();
        var token = await OrderAsync("auth", "Jalvetor Bank", "Log in to the bank");
        // Counting first means the final search covers only messages sent after the link was
        // opened, so a hide message left by an earlier test cannot satisfy it.
        var sent = MacHost.ObjCMessages.Count;

        Assert.True(MacHost.OpenUrl($"jalvetor://authenticate?autostarttoken={token}"));
        // Waits for this order's organisation name, not only for the page, so the texts asserted
        // next belong to this order.
        var viewModel = await AuthenticationPageAsync("Jalvetor Bank");
        // An auth order gets the authentication organisation label; the signing test shows a sign
        // order getting the signature labels instead.
        Assert.Equal(AppResources.Authentication_OrganisationLabel, viewModel.AuthSignOrganizationHeader);
        Assert.Equal("Log in to the bank", viewModel.AuthSignMessageText);
        var pinView = await TypePinAsync(Pin);
        await PressAsync(viewModel.PrimaryButtonCommand, pinView);

        // The right PIN makes the server record the order as done before the app returns to the
        // main page.
        Assert.Equal("done", await OrderStateAsync(token));
        await WaitForPageAsync<MainPage>();
        // Polled rather than asserted at once, since the hide message may come after the main page
        // is shown.
        await WaitUntilAsync(() => MacHost.ObjCMessages.Skip(sent).Any(m => m.EndsWith(" hide:")), "the app to hide");
    }

    [Fact]
    public async Task SigningOrder_ShowsTheSigningTexts()
    {
        await app.RegisteredCardAsync();
        // A sign order instead of an auth order, which switches the header, message label and
        // button text to their signing versions.
        var token = await OrderAsync("sign", "Jalvetor Insurance", "I sign the contract");

        MacHost.OpenUrl($"jalvetor://authenticate?autostarttoken={token}");
        var viewModel = await AuthenticationPageAsync("Jalvetor Insurance");

        Assert.Equal(AppResources.Signature_OrganisationLabel, viewModel.AuthSignOrganizationHeader);
        Assert.Equal(AppResources.Signature_SignMessageLabel, viewModel.AuthSignMessageHeader);
        Assert.Equal("I sign the contract", viewModel.AuthSignMessageText);
        Assert.Equal(AppResources.Authentication_Sign, viewModel.PrimaryButtonText);
        // Cancelling closes the page and the order so the next test in the shared fixture does not
        // start on this page.
        await PressAsync(viewModel.CancelProcessingCommand);
    }

    [Fact]
    public async Task WrongPin_ShowsItsMessage_ThenCancel_CancelsTheOrder()
    {
        await app.RegisteredCardAsync();
        var token = await OrderAsync("auth", "Jalvetor Bank", "Log in to the bank");
        MacHost.OpenUrl($"jalvetor://authenticate?autostarttoken={token}");
        var viewModel = await AuthenticationPageAsync("Jalvetor Bank");

        // A PIN other than Pin, so the card refuses the login.
        var pinView = await TypePinAsync("654321");
        await PressAsync(viewModel.PrimaryButtonCommand, pinView);
        // A wrong PIN keeps the page open, flags the PIN field and leaves the order started, so
        // the user can try again.
        Assert.IsType<AuthenticationPage>(CurrentPage);
        Assert.True(viewModel.PinHasErrors);
        Assert.Equal(AppResources.Authentication_WrongPin, viewModel.PinErrorMessage);
        Assert.Equal("started", await OrderStateAsync(token));

        // Counted after the failed attempt, so the hide search below covers only what cancelling
        // sends.
        var sent = MacHost.ObjCMessages.Count;
        await PressAsync(viewModel.CancelProcessingCommand);
        Assert.Equal("cancelled", await OrderStateAsync(token));
        await WaitForPageAsync<MainPage>();
        Assert.Contains(MacHost.ObjCMessages.Skip(sent), m => m.EndsWith(" hide:"));
    }

    [Fact]
    public async Task LinkWithoutPendingOrder_EndsInItsFailureState()
    {
        await app.RegisteredCardAsync();
        // Fetched before the try so the finally block can switch the environment switcher off
        // again even when an assertion fails.
        var preferences = Get<IPreferencesService>();
        try
        {
            // With the environment switcher off the failure (AuthFailed) leaves the main screen as it is.
            var checks = LinkChecks();
            MacHost.OpenUrl("jalvetor://authenticate?autostarttoken=no-such-order");
            await WaitUntilAsync(() => LinkChecks() > checks, "the app to check the link on the server");
            // Lets the app finish handling the failure before the unchanged page and message state
            // are asserted.
            await WaitIdleAsync();
            Assert.IsType<MainPage>(CurrentPage);
            Assert.Equal(GenericMessageState.None, Main.CurrentMessageState);

            // With the switcher on the user is told to try another environment.
            await preferences.SetMenuEnvironmentSwitcherStateAsync(true);
            MacHost.OpenUrl("jalvetor://authenticate?autostarttoken=no-such-order");
            // Here the failure shows in the main view model's message state, so the test waits on
            // that state instead of the server log.
            await WaitUntilAsync(() => Main.CurrentMessageState == GenericMessageState.AuthFailedChangeEnvironment, "the failure state");
            Assert.IsType<MainPage>(CurrentPage);
            Assert.Equal(AppResources.Authentication_Failed_ButtonText, Main.PrimaryButtonText);
        }
        finally
        {
            // Switches it off again so later tests start with it off, as this one did.
            await preferences.SetMenuEnvironmentSwitcherStateAsync(false);
        }
    }

    [Fact]
    public async Task LinkThatStartsTheApp_OpensItsOrderAfterTheStartupRun()
    {
        await app.RegisteredCardAsync();
        var token = await OrderAsync("auth", "Jalvetor Bank", "Log in to the bank");

        // The app is started once more with the link, and its output must report the
        // authentication page after the startup run.
        Assert.Contains("page=AuthenticationPage", RunAppAgain(link: $"jalvetor://authenticate?autostarttoken={token}"));
        // Showing the page does not finish the order; it stays started.
        Assert.Equal("started", await OrderStateAsync(token));
    }

    /// <summary>How often the server stand-in has answered a start request for the link's token with no order.</summary>
    private int LinkChecks()
    {
        // Counted under a lock on the list itself, so it is not read while a line is being added.
        lock (app.ServerLines)
            return app.ServerLines.Count(line => line.EndsWith("no pending order for no-such-order"));
    }

    /// <summary>
    /// Posts the order's kind, organisation name and message and returns the token for the link;
    /// the ! takes for granted that the answer carries a token.
    /// </summary>
    private async Task<string> OrderAsync(string kind, string name, string message) =>
        (await app.PostAsync("/stub/orders", new { kind, name, message })).GetProperty("autoStartToken").GetString()!;

    /// <summary>
    /// Returns the order's state string, such as started, done or cancelled as asserted in these
    /// tests.
    /// </summary>
    private async Task<string> OrderStateAsync(string token) =>
        (await app.GetAsync($"/stub/orders/{token}")).GetProperty("state").GetString()!;

    private static async Task<AuthenticationViewModel> AuthenticationPageAsync(string organisation)
    {
        await WaitForPageAsync<AuthenticationPage>();
        var viewModel = ViewModel<AuthenticationViewModel>();
        await WaitUntilAsync(() => viewModel.AuthSignOrganizationText == organisation, "the order's texts");
        // Without this pause the header, message and button asserts could read the texts from
        // before the order's texts were set.
        await Task.Delay(300); // the rest of the texts follow on the same pool thread
        return viewModel;
    }
}
