using System.Runtime.ExceptionServices;
using AuthenticationClient.ViewModels;
using AuthenticationClient.Views;
using AuthenticationClient.Views.Authentication;
using AuthenticationClient.Views.RegisterCard;
using AuthenticationClient.Views.Settings;
using CommunityToolkit.Mvvm.Input;
using MacCatalyst;
using Microsoft.Maui.Controls;
using Xunit;
using static AuthenticationClient.Tests.AppFixture;

namespace AuthenticationClient.Tests;

/// <summary>The developers' sample page (in DI, with no route).</summary>
[Collection("App")]
public class SampleJobsTests(AppFixture app)
{
    [Fact]
    public async Task SamplePage_EachCommandCallsItsServiceWithoutThrowing_AndOpensItsPages()
    {
        // A pending request on the registered card gives the complete and cancel commands a session to act on.
        await app.RegisteredCardAsync();
        // The order's autoStartToken feeds the deep link, which opens the request on the card.
        var token = (await app.PostAsync("/stub/orders", new { kind = "auth", name = "Jalvetor Bank", message = "Log in" }))
            .GetProperty("autoStartToken").GetString();
        MacHost.OpenUrl($"jalvetor://authenticate?autostarttoken={token}");
        await WaitForPageAsync<AuthenticationPage>();

        var viewModel = await OpenSamplePageAsync();
        var thrown = new List<Exception>();
        // First-chance events also fire for exceptions that are caught later, so only those with
        // app frames in the stack trace are kept.
        EventHandler<FirstChanceExceptionEventArgs> record = (_, e) =>
        {
            if (e.Exception.StackTrace?.Contains(" Common.") == true || e.Exception.StackTrace?.Contains(" AuthenticationClient.") == true)
                lock (thrown)
                    thrown.Add(e.Exception);
        };
        AppDomain.CurrentDomain.FirstChanceException += record;
        try
        {
            foreach (var command in new IAsyncRelayCommand[]
            {
                viewModel.DoSamplingCommand, viewModel.GetConfigurationCommand, viewModel.CheckVersionCommand,
                viewModel.GetMessagesCommand, viewModel.CheckCertificateCommand, viewModel.ActivateCertificateCommand,
                viewModel.CheckPendingRequestsCommand, viewModel.CompleteAuthRequestCommand, viewModel.CancelRequestCommand,
            })
            {
                await PressAsync(command);
            }
        }
        finally
        {
            // Unsubscribed in finally so that later tests' exceptions are not recorded here.
            AppDomain.CurrentDomain.FirstChanceException -= record;
        }

        Assert.Empty(thrown);
        // CancelRequestCommand ran last, so the order must end up cancelled.
        Assert.Equal("cancelled", (await app.GetAsync($"/stub/orders/{token}")).GetProperty("state").GetString());

        // The page's navigation commands: card registration for the card in the reader, Settings, the PUK page.
        await PressAsync(viewModel.RegisterCardCommand);
        await WaitForPageAsync<RegisterCardPage>();
        Assert.Equal(Main.ActiveTokenInfo.Token.GetSerialNumber(), ViewModel<RegisterCardViewModel>().ActiveTokenInfo.Token.GetSerialNumber());
        // Each navigation leaves the sample page, so it is pushed again before each command.
        await PressAsync((await OpenSamplePageAsync()).OpenSettingsPageCommand);
        await WaitForPageAsync<SettingsPage>();
        await PressAsync((await OpenSamplePageAsync()).OpenPukPageCommand);
        await WaitForPageAsync<UnblockPin1Page>();
        await ReloadAsync();
    }

    private static async Task<SampleViewModel> OpenSamplePageAsync()
    {
        // The page is resolved from DI because it has no route.
        var page = Get<SamplePage>();
        await MacHost.InvokeAsync(() => Shell.Current.Navigation.PushAsync(page));
        await WaitForPageAsync<SamplePage>();
        return (SampleViewModel)page.BindingContext;
    }
}
