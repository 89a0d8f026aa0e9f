/*
 * Tests the server messages shown for the card. Two messages are posted to the server, and a
 * reload opens the messages page at the first one. The next and previous commands move between
 * them, with the position shown as 1 / 2 and the scroll flags off at each end. Closing with the
 * do-not-show-again box checked hides the message on display, so the next run lists only the other
 * one.
 */
using AuthenticationClient.ViewModels;
using AuthenticationClient.Views;
using AuthenticationClient.Views.Messages;
using MacCatalyst;
using Xunit;
using static AuthenticationClient.Tests.AppFixture;

namespace AuthenticationClient.Tests;

[Collection("App")]
public class MessagesTests(AppFixture app)
{
    [Fact]
    public async Task ServerMessages_OpenForTheCard_MoveBetween_AndDoNotShowAgainHidesOneOnTheNextRun()
    {
        await app.RegisteredCardAsync();
        await app.PostAsync("/stub/messages", new[]
        {
            new { title = "Planned maintenance", message = "Sunday 02-04" },
            new { title = "New card readers", message = "Update your reader" },
        });

        await ReloadAsync();
        await WaitForPageAsync<ShowMessagesPage>();
        var viewModel = ViewModel<ShowMessagesViewModel>();
        // Waits on the first title, since the messages can arrive after the page is shown.
        await WaitUntilAsync(() => viewModel.CurrentUserMessage?.Title == "Planned maintenance", "the first message");
        Assert.Equal("1 / 2", viewModel.UserMessageNavString);
        // At position one of two there is nothing before, so scrolling backward is off.
        Assert.False(viewModel.UserMessageCanScrollBackward);

        await PressAsync(viewModel.ShowNextMessageCommand);
        Assert.Equal("New card readers", viewModel.CurrentUserMessage!.Title);
        Assert.Equal("2 / 2", viewModel.UserMessageNavString);
        Assert.False(viewModel.UserMessageCanScrollForward);
        await PressAsync(viewModel.ShowPreviousMessageCommand);
        Assert.Equal("Planned maintenance", viewModel.CurrentUserMessage!.Title);

        // Checked on the UI thread while the first message is shown, so that message is the one
        // hidden on close.
        MacHost.Invoke(() => Find<InputKit.Shared.Controls.CheckBox>("MessagesDoNotShowAgainInput").IsChecked = true);
        await PressAsync(viewModel.CloseCommand);
        await WaitForPageAsync<MainPage>();

        var nextRun = RunAppAgain();
        Assert.Contains("page=ShowMessagesPage", nextRun);
        // The next run's output must name the messages page and end with the remaining message
        // alone.
        Assert.EndsWith("messages=New card readers", nextRun.TrimEnd());
    }
}
