/*
 * Each test opens its page, types into named PIN entry views and presses a view model command,
 * then checks the result on the card itself. Login opens a session on the active token with a PIN
 * and gives back the error message, or null on success. Tests that change the card recreate it
 * with MakeCardAsync and reload in a finally block, so later tests find the card with Pin again.
 * The test that changes the server configuration also resets the server there.
 */
using AuthenticationClient.Helpers;
using AuthenticationClient.ViewModels;
using AuthenticationClient.Views;
using AuthenticationClient.Views.Settings;
using Common.Services;
using MacCatalyst;
using Tokens.Models;
using Xunit;
using static AuthenticationClient.Tests.AppFixture;
using static AuthenticationClient.Tests.SettingsJobsTests;
using AppResources = AuthenticationClient.Resources.Languages.App;
using SecureString = Common.Models.SecureString;

namespace AuthenticationClient.Tests;

/// <summary>Changing the card's PIN from Settings and unblocking a blocked PIN with the PUK.</summary>
[Collection("App")]
public class PinJobsTests(AppFixture app)
{
    /// <summary>
    /// The PUK the unblock test uses as the right one; 87654321 is used as a wrong one.
    /// </summary>
    private const string Puk = "12345678";

    [Fact]
    public async Task ChangePin_RightCurrentPin_ChangesTheCardsPinAndShowsTheConfirmation()
    {
        await app.RegisteredCardAsync();
        try
        {
            var viewModel = await ChangePinPageAsync();
            await ChangePinAsync(viewModel, Pin, "654321");

            await WaitForPageAsync<ChangePin1ConfirmationPage>();
            // After the change the old PIN is refused with the wrong-PIN message and the new one
            // logs in.
            Assert.Equal(AppResources.Authentication_WrongPin, Login(Pin));
            Assert.Null(Login("654321"));
        }
        finally
        {
            // Recreates the card whether or not the test passed, so its PIN is Pin again for later
            // tests.
            await MakeCardAsync();
            await ReloadAsync();
        }
    }

    [Fact]
    public async Task ChangePin_WrongCurrentPin_ShowsItsMessageAndChangesNothing()
    {
        await app.RegisteredCardAsync();
        var viewModel = await ChangePinPageAsync();
        // 111111 is the wrong current PIN; the new PIN itself would be valid.
        await ChangePinAsync(viewModel, "111111", "654321");

        Assert.IsType<ChangePin1Page>(CurrentPage);
        Assert.True(viewModel.PinHasErrors);
        Assert.Equal(AppResources.Authentication_WrongPin, viewModel.PinErrorMessage);
        Assert.Null(Login(Pin));
        // Reloaded to leave the change-PIN page for the next test.
        await ReloadAsync();
    }

    [Fact]
    public async Task ChangePin_NewPinTheCardRefuses_ShowsTheCardErrorAndChangesNothing()
    {
        await app.RegisteredCardAsync();
        try
        {
            // The configuration allows a three-digit PIN; the card takes no PIN shorter than four.
            await app.PostAsync("/stub/config", new { minPinLength = 3 });
            // Reloaded so the app takes up the new minimum before the page reads its PIN lengths.
            await ReloadAsync();
            var viewModel = await ChangePinPageAsync();
            await ChangePinAsync(viewModel, Pin, "123");

            Assert.IsType<ChangePin1Page>(CurrentPage);
            Assert.True(viewModel.NewPinHasErrors);
            // The card's refusal shows on the new-PIN field as the general unexpected card error.
            Assert.Equal(AppResources.General_UnexpectedCardError, viewModel.NewPinErrorMessage);
            Assert.Null(Login(Pin));
        }
        finally
        {
            // The reset brings back the configured minimum before the card is recreated.
            await app.ResetServerAsync();
            await MakeCardAsync();
            await ReloadAsync();
        }
    }

    [Fact]
    public async Task ChangePin_PinsOutsideTheRules_AreRefused()
    {
        await app.RegisteredCardAsync();
        var viewModel = await ChangePinPageAsync();
        // The configured limits are six to eight, read as uints.
        Assert.Equal(((uint)6, (uint)8), (viewModel.MinPinLength, viewModel.MaxPinLength));

        // A current PIN shorter than the minimum leaves the new PIN's field disabled.
        await EnterAsync("12345", "currentPinCodeEntryView");
        Assert.False(viewModel.IsPinCodeTextLengthValid);
        // The new PIN's field is looked up by name on the UI thread, where its IsEnabled is read.
        Assert.False(MacHost.Invoke(() => CurrentPage.FindByName<Helpers.Controls.PinCodeEntryView>("newPinCodeEntryView").IsEnabled));

        await EnterAsync(Pin, "currentPinCodeEntryView");
        // Each pair breaks one rule: 12345 is one short of six, 123456789 one over eight, 12a456
        // holds a letter, and 654321 and 654322 do not match.
        foreach (var (newPin, confirmPin) in new[] { ("12345", "12345"), ("123456789", "123456789"), ("12a456", "12a456"), ("654321", "654322") })
        {
            await EnterAsync(newPin, "newPinCodeEntryView");
            if (viewModel.IsNewPinCodeTextValid)
                await EnterAsync(confirmPin, "repeatPinCodeEntryView");
            // The command must be disabled; the message names the pair if it was accepted.
            Assert.False(viewModel.ExecutePinChangeCommand.CanExecute(null), $"{newPin}/{confirmPin} accepted");
            // Calls the change directly on the UI thread, past the command's CanExecute, and it
            // must still leave the page as it is.
            await MacHost.InvokeAsync(() => viewModel.ExecutePinChangeAsync());
            Assert.IsType<ChangePin1Page>(CurrentPage);
        }

        // After all attempts the card still takes Pin.
        Assert.Null(Login(Pin));
        await ReloadAsync();
    }

    [Fact]
    public async Task UnblockPin_BlockedCard_WrongPukShowsItsMessage_RightPukSetsTheNewPin()
    {
        await app.ResetServerAsync();
        try
        {
            // --blocked creates a card whose authentication PIN is blocked, so the reload opens
            // the unblock page.
            await MakeCardAsync("--blocked");
            await ReloadAsync();
            await WaitForPageAsync<UnblockPin1Page>();
            var viewModel = ViewModel<UnblockPin1ViewModel>();
            Assert.True(Main.ActiveTokenInfo.Token.IsPinBlocked(PinType.Authentication));

            var opened = MacHost.BrowserUrls.Count;
            await PressAsync(viewModel.GoToPukInformationUrlCommand);
            // The PUK information link must add exactly one browser URL, the configured page for a
            // locked PIN.
            Assert.Equal(Get<ILocalConfigurationService>().JalvetorInfoPinLockedUrl, MacHost.BrowserUrls.Skip(opened).Single().OriginalString);

            // A wrong PUK, with the new PIN typed the same in both fields so only the PUK can
            // fail.
            await TypePinAsync("87654321", "pukCodeEntryView");
            await TypePinAsync("654321", "newPinCodeEntryView");
            await TypePinAsync("654321", "confirmPinCodeEntryView");
            await PressAsync(viewModel.ExecutePinUnlockCommand);
            Assert.IsType<UnblockPin1Page>(CurrentPage);
            Assert.True(viewModel.PukHasErrors);
            Assert.Equal(AppResources.PUK_Wrong_Code, viewModel.PukErrorMessage);
            // A wrong PUK flags the PUK field and the PIN stays blocked.
            Assert.True(Main.ActiveTokenInfo.Token.IsPinBlocked(PinType.Authentication));

            // Only the PUK is retyped; the new PIN fields keep their text from the first attempt.
            await TypePinAsync(Puk, "pukCodeEntryView");
            await PressAsync(viewModel.ExecutePinUnlockCommand);
            await WaitForPageAsync<UnblockPin1ConfirmationPage>();
            // The right PUK unblocks the PIN and sets 654321, so Pin is refused and 654321 logs
            // in.
            Assert.False(Main.ActiveTokenInfo.Token.IsPinBlocked(PinType.Authentication));
            Assert.Equal(AppResources.Authentication_WrongPin, Login(Pin));
            Assert.Null(Login("654321"));
        }
        finally
        {
            await MakeCardAsync();
            await ReloadAsync();
        }
    }

    private static async Task<ChangePin1ViewModel> ChangePinPageAsync()
    {
        await OpenSettingsAsync();
        await TapAsync("SettingsChangePin1Button");
        await WaitForPageAsync<ChangePin1Page>();
        var viewModel = ViewModel<ChangePin1ViewModel>();
        // Waits until MaxPinLength is non-zero, so the length checks run against the configured
        // limits.
        await WaitUntilAsync(() => viewModel.MaxPinLength > 0, "the configured PIN lengths");
        return viewModel;
    }

    /// <summary>Enters the current PIN and the new one twice, then presses the change button.</summary>
    private static async Task ChangePinAsync(ChangePin1ViewModel viewModel, string currentPin, string newPin)
    {
        await EnterAsync(currentPin, "currentPinCodeEntryView");
        await EnterAsync(newPin, "newPinCodeEntryView");
        await EnterAsync(newPin, "repeatPinCodeEntryView");
        await PressAsync(viewModel.ExecutePinChangeCommand);
    }

    /// <summary>
    /// Empties the field, then types the PIN: the view model keeps the entries' texts of a visit that did not change
    /// the PIN, and a field given the same text again does not change.
    /// </summary>
    private static async Task EnterAsync(string pin, string field)
    {
        await TypePinAsync("", field);
        await TypePinAsync(pin, field);
    }

    /// <summary>Logs in to the active card with the PIN (and out again); the error message, null when it logs in.</summary>
    private static string? Login(string pin)
    {
        // The helper wraps the token of the card that is active now.
        var helper = new TokenHelper(Main.ActiveTokenInfo.Token);
        var message = helper.LoginToToken(PinType.Authentication, new SecureString { PasswordEntered = pin });
        // Logout runs whether or not the login succeeded, so each call leaves the card logged out.
        helper.LogoutFromToken();
        return message;
    }
}
