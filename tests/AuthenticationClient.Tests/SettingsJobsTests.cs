using AuthenticationClient.Helpers.Controls;
using AuthenticationClient.ViewModels;
using AuthenticationClient.Views;
using AuthenticationClient.Views.Settings;
using Common.Services;
using MacCatalyst;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Tokens.Models;
using Xunit;
using static AuthenticationClient.Tests.AppFixture;
using AppResources = AuthenticationClient.Resources.Languages.App;

namespace AuthenticationClient.Tests;

/// <summary>Settings, the active card and About, reached as the user reaches them.</summary>
[Collection("App")]
public class SettingsJobsTests(AppFixture app)
{
    [Fact]
    public async Task Settings_ShowsVersionAndPerson_LinksOpenTheirUrls_AndItsItemsOpenTheirPages()
    {
        await app.RegisteredCardAsync();
        var settings = Get<ILocalConfigurationService>();
        await OpenSettingsAsync();

        Assert.Equal(AppInfo.Current.VersionString, Find<Label>("SettingsAppVersionText").Text);
        Assert.Equal("Anna Andersson", Find<Label>("SettingsGotoActiveIdentityButton").Text);

        var opened = MacHost.BrowserUrls.Count;
        await TapAsync("SettingsTestJalvetorIdButton");
        await TapAsync("SettingsGoToJalvetorPortalButton");
        await TapAsync("SettingsGoToMyPagesButton");
        // The URLs must open in the order the links were tapped.
        Assert.Equal([settings.JalvetorTestUrl, settings.JalvetorPortalUrl, settings.JalvetorMyPagesUrl],
            MacHost.BrowserUrls.Skip(opened).Select(u => u.OriginalString));

        await TapAsync("SettingsChangePin1Button");
        await WaitForPageAsync<ChangePin1Page>();
        // The view model must get the same instance as the main screen's active card, not a copy.
        Assert.Same(Main.ActiveTokenInfo, ViewModel<ChangePin1ViewModel>().ActiveTokenInfo);
        await BackAsync<SettingsPage>();
        await TapAsync("SettingsGotoActiveIdentityButton");
        await WaitForPageAsync<ActiveJalvetorPage>();
        await BackAsync<SettingsPage>();
        await TapAsync("SettingsAboutJalvetorButton");
        await WaitForPageAsync<AboutJalvetorPage>();
        await ReloadAsync();
    }

    [Fact]
    public async Task ActiveCard_ListsTheCertificates_AndChoosingTheOtherCardMakesItActiveOnTheMainScreen()
    {
        await app.RegisteredCardAsync();
        try
        {
            await MakeCardAsync("--label", "Jalvetor Second Card");
            await WaitForPageAsync<MainPage>();
            var anna = Main.ActiveTokenInfo;
            // With two cards connected, the one that is not active is Bertil's.
            var bertil = Main.ConnectedTokens.Single(t => t != anna);
            await OpenSettingsAsync();
            await TapAsync("SettingsGotoActiveIdentityButton");
            await WaitForPageAsync<ActiveJalvetorPage>();

            var certificate = anna.Certificates[PinType.Authentication].Single();
            await WaitUntilAsync(() => CertificateTexts().Count == 1, "the card's certificate on the page");
            Assert.Equal(new[]
            {
                "Anna Andersson", "197001011234", "Jalvetor Test CA", "Jalvetor Test Org",
                MacHost.Invoke(() => certificate.NotBefore.ToString()), MacHost.Invoke(() => certificate.NotAfter.ToString()),
                AppResources.Revocation_Status_Accepted, AppResources.LevelOfAssurance_Level3,
            }, CertificateTexts().Single());

            // The dropdown lists both cards by name; choosing Bertil's closes it and returns to the main screen.
            var dropdown = Find<DropdownControl>("IdentitySelectionControl");
            Assert.True(dropdown.IsVisible);
            Assert.Equal("Anna Andersson", MacHost.Invoke(() => dropdown.FindByName<Label>("dropDownDisplayName").Text));
            await PressAsync(dropdown.ToggleDropdownCommand);
            // The dropdown's list lives in the topmost modal page.
            var list = MacHost.Invoke(() => Shell.Current.Navigation.ModalStack.Last().GetVisualTreeDescendants().OfType<ListView>().Single());
            Assert.Equal(Main.ConnectedTokens, list.ItemsSource);
            MacHost.Invoke(() => list.SelectedItem = bertil);
            await WaitUntilAsync(() => dropdown.ToggleImage == "chevron_down.png", "the dropdown to close");
            await MacHost.InvokeAsync(() => Task.Delay(200));

            await WaitForPageAsync<MainPage>();
            await WaitUntilAsync(() => Main.ActiveTokenInfo == bertil, "Bertil's card to be the active card");
            // The list's modal page must be closed once a card is chosen.
            Assert.Empty(MacHost.Invoke(() => Shell.Current.Navigation.ModalStack));
            Assert.Equal("Bertil Berglund", MacHost.Invoke(() => Find<PageHeaderView>("MainPageHeaderView").FindByName<Label>("headerText").Text));
            await OpenSettingsAsync();
            Assert.Equal("Bertil Berglund", Find<Label>("SettingsGotoActiveIdentityButton").Text);
        }
        finally
        {
            // Making the default card again leaves a single card for later tests.
            await MakeCardAsync();
            await ReloadAsync();
        }
    }

    [Fact]
    public async Task About_FromSettingsMainScreenAndAppMenu_ItsLinksOpenTheirUrls()
    {
        await app.RegisteredCardAsync();
        var settings = Get<ILocalConfigurationService>();
        await OpenSettingsAsync();
        await TapAsync("SettingsAboutJalvetorButton");
        await WaitForPageAsync<AboutJalvetorPage>();

        var opened = MacHost.BrowserUrls.Count;
        await TapAsync("AboutUserManualLink");
        await TapAsync("AboutLicenseInformationLink");
        Assert.Equal([settings.JalvetorUserGuideUrl, settings.JalvetorLicenseUrl], MacHost.BrowserUrls.Skip(opened).Select(u => u.OriginalString));

        await ReloadAsync();
        await TapAsync("MainAboutLink");
        await WaitForPageAsync<AboutJalvetorPage>();

        await ReloadAsync();
        // The standard About action of the app menu must also open the app's own About page.
        MacHost.SendAction("orderFrontStandardAboutPanel:");
        await WaitForPageAsync<AboutJalvetorPage>();
        await ReloadAsync();
    }

    /// <summary>The main screen's settings button, as the user presses it.</summary>
    internal static async Task OpenSettingsAsync()
    {
        await PressAsync(MacHost.Invoke(() => Find<PageHeaderView>("MainPageHeaderView").SettingsButtonTapCommand));
        await WaitForPageAsync<SettingsPage>();
    }

    /// <summary>Taps the element with this AutomationId on the page on screen.</summary>
    internal static Task TapAsync(string automationId) =>
        PressAsync(MacHost.Invoke(() => (CommunityToolkit.Mvvm.Input.IRelayCommand)Find<View>(automationId).GestureRecognizers.OfType<TapGestureRecognizer>().Single().Command));

    internal static async Task BackAsync<T>() where T : Page
    {
        // Goes back through the view model's command, as the page's back button does.
        await PressAsync(((BaseViewModel)CurrentPage.BindingContext).GoBackCommand);
        await WaitForPageAsync<T>();
    }

    /// <summary>
    /// Returns one array of label texts for each certificate view, in visual order.
    /// </summary>
    private static List<string[]> CertificateTexts() => MacHost.Invoke(() => CurrentPage.GetVisualTreeDescendants()
        .OfType<ActiveUserInfoView>()
        .Select(view => view.GetVisualTreeDescendants().OfType<Label>().Select(label => label.Text).ToArray())
        .ToList());
}
