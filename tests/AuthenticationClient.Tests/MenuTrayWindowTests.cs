/*
 * Drives the menu bar, the tray icon and the window of the Mac Catalyst app. MenuItem walks the
 * current page's MenuBarItems by their texts on the UI thread, and ClickAsync waits for an item
 * and runs its relay command. Each test then waits for the effect. The debugging test checks the
 * stored flag and which log levels reach the log file. The switcher test checks the stored
 * environment, the server URL used by the reload and the window title. The tray and window test
 * reads the platform messages MacHost records and the window's size and behaviours, then swaps the
 * application handler to see Exit's terminate request. Stored settings and the handler are
 * restored in finally blocks.
 */
using AuthenticationClient.Helpers;
using AuthenticationClient.Views;
using Common.Api;
using Common.Services;
using MacCatalyst;
using Microsoft.Extensions.Logging;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Handlers;
using UIKit;
using Xunit;
using static AuthenticationClient.Tests.AppFixture;
using AppResources = AuthenticationClient.Resources.Languages.App;

namespace AuthenticationClient.Tests;

/// <summary>The menu bar MenuService builds on each page, the tray icon and the window.</summary>
[Collection("App")]
public class MenuTrayWindowTests(AppFixture app)
{
    [Fact]
    public async Task Debugging_TogglesTheStoredDebugModeAndTheLogLevel_ShowsAndClearsTheLogs()
    {
        await app.RegisteredCardAsync();
        var preferences = Get<IPreferencesService>();
        // Read first so the loop can go to the opposite state and back, and the finally block can
        // restore whatever it was.
        var debugOn = LoggerHelper.IsDebugModeEnabled();
        try
        {
            // Two passes: with debug mode off at the start, the first pass activates it and the
            // second deactivates it, ending where the test began.
            foreach (var on in new[] { !debugOn, debugOn })
            {
                // The submenu offers Activate while the mode is off and Deactivate while it is on,
                // so the item clicked depends on the target state.
                await ClickAsync(AppResources.Menu_Options, AppResources.Menu_Options_Debugging,
                    on ? AppResources.Menu_Options_DebuggingActivate : AppResources.Menu_Options_DebuggingDeactivate);
                // The opposite item appearing shows the menu bar was rebuilt after the toggle.
                await WaitUntilAsync(() => MenuItem(AppResources.Menu_Options, AppResources.Menu_Options_Debugging,
                    on ? AppResources.Menu_Options_DebuggingDeactivate : AppResources.Menu_Options_DebuggingActivate) != null, "the menu to follow");
                Assert.Equal(on, LoggerHelper.IsDebugModeEnabled());
                Assert.Equal(on, await preferences.GetDebugginModeEnabledAsync());
                // Debug lines reach the file only while debug mode is on; Information lines reach
                // it in both states.
                Assert.Equal(on, await LogsAsync(LogLevel.Debug));
                Assert.True(await LogsAsync(LogLevel.Information));
            }

            var shown = MacHost.LauncherUrls.Count;
            await ClickAsync(AppResources.Menu_Options, AppResources.Menu_Options_Debugging, AppResources.Menu_Options_DebuggingShowLogs);
            await WaitUntilAsync(() => MacHost.LauncherUrls.Count > shown, "the log folder to be shown");
            // The launcher is asked for the folder holding the log file, not for the file itself.
            Assert.Equal(Path.GetDirectoryName(LogFile), MacHost.LauncherUrls.Last().LocalPath);

            // A unique line is written and waited for, so clearing is shown to remove content that
            // really was in the file.
            var marker = Log(LogLevel.Information);
            await WaitUntilAsync(() => ReadLog().Contains(marker), "the log line");
            await ClickAsync(AppResources.Menu_Options, AppResources.Menu_Options_Debugging, AppResources.Menu_Options_DebuggingClearLogs);
            Assert.DoesNotContain(marker, ReadLog());

            // After clearing, the logger must still write to the file, and the file must hold no
            // NUL character, as it would if writing went on at an old offset past the truncated
            // end.
            Assert.True(await LogsAsync(LogLevel.Information));
            Assert.DoesNotContain("\0", ReadLog(), StringComparison.Ordinal);
        }
        finally
        {
            // Restores both the logger's mode and the stored preference to their values before the
            // test.
            LoggerHelper.ToggleDebugMode(debugOn);
            await preferences.SetDebugginModeEnabledAsync(debugOn);
        }
    }

    [Fact]
    public async Task EnvironmentSwitcher_TestQaProd_StoresSwitchesRetitlesAndReloadsAgainstThatServer_HelpOpensTheManual()
    {
        await app.RegisteredCardAsync();
        var preferences = Get<IPreferencesService>();
        var settings = Get<ILocalConfigurationService>();
        var options = AppResources.Menu_Options;
        try
        {
            // The environment menu is absent until the switcher is activated.
            Assert.Null(MenuItem(options, AppResources.Menu_Options_EnvironmentSwitcher));
            await ClickAsync(options, AppResources.Menu_Options_ActivateEnvironmentSwitcher);
            await WaitUntilAsync(() => MenuItem(options, AppResources.Menu_Options_EnvironmentSwitcher) != null, "the environment menu");
            Assert.True(await preferences.GetMenuEnvironmentSwitcherStateAsync());

            foreach (var (item, environment, port) in new[] { ("Test", "test", 5082), ("QA", "qa", 5083), ("Prod", "production", 5084) })
            {
                // Clearing the URL first means the wait passes only once a request made after this
                // click has used the new port.
                ApiHandler.LastUsedServerUrl = "";
                await ClickAsync(options, AppResources.Menu_Options_EnvironmentSwitcher, item);
                await WaitUntilAsync(() => ApiHandler.LastUsedServerUrl == $"http://127.0.0.1:{port}", $"a reload against port {port}");
                // Lets the reload finish before the stored values, the title and the page are
                // checked.
                await WaitIdleAsync();
                Assert.Equal(environment, await preferences.GetActiveEnvironmentAsync());
                Assert.Equal($"http://127.0.0.1:{port}", settings.AuthenticationBaseUrl);
                // Production keeps the plain app name as the title, and other environments add the
                // configuration name in brackets, such as (QA) for QA.
                Assert.Equal(environment == "production" ? AppInfo.Current.Name : $"{AppInfo.Current.Name} ({settings.ConfigurationName})", Title);
                Assert.IsType<MainPage>(CurrentPage);
            }

            // Turned off, the switcher goes back to production.
            await ClickAsync(options, AppResources.Menu_Options_EnvironmentSwitcher, "QA");
            await WaitUntilAsync(() => Title.EndsWith("(QA)"), "the QA title");
            await WaitIdleAsync();
            await ClickAsync(options, AppResources.Menu_Options_DeactivateEnvironmentSwitcher);
            await WaitUntilAsync(() => MenuItem(options, AppResources.Menu_Options_EnvironmentSwitcher) == null, "the environment menu to go");
            await WaitIdleAsync();
            Assert.False(await preferences.GetMenuEnvironmentSwitcherStateAsync());
            Assert.Equal("production", await preferences.GetActiveEnvironmentAsync());
            Assert.Equal(AppInfo.Current.Name, Title);

            // Counted first, so the URL this click adds can be told apart from earlier ones.
            var opened = MacHost.BrowserUrls.Count;
            await ClickAsync(AppResources.Menu_Help, AppResources.Menu_Help_UserManual);
            await WaitUntilAsync(() => MacHost.BrowserUrls.Count > opened, "the user manual");
            Assert.Equal(settings.JalvetorUserGuideUrl, MacHost.BrowserUrls.Last().OriginalString);
        }
        finally
        {
            // Leaves the switcher off and production stored and active in the local settings, then
            // reloads so later tests run against production.
            await preferences.SetMenuEnvironmentSwitcherStateAsync(false);
            await preferences.SetActiveEnvironmentAsync("production");
            settings.SwitchActiveEnvironmentSettings("production");
            await ReloadAsync();
        }
    }

    [Fact]
    public async Task TrayAndWindow_TrayShowsTheApp_WindowHasItsFixedSizeDisabledButtonsAndTitle_ExitQuits()
    {
        // Built at start (menus removed, tray icon set up, app shown); a click on the icon shows the app.
        Assert.Equal(new[] { "file", "edit", "format", "view", "window", "help" }.Select(m => $"com.apple.menu.{m}"), MacHost.RemovedMenus);
        var messages = MacHost.ObjCMessages;
        // A recorded message ends with its selector and arguments, so these suffix matches find
        // the tray button's action and image and the activation at start.
        Assert.Contains(messages, m => m.EndsWith(".button setAction: handleButtonClick:"));
        Assert.Contains(messages, m => m.EndsWith(".button setImage: NSImage"));
        Assert.Contains(messages, m => m.EndsWith("sharedApplication activateIgnoringOtherApps: 1"));
        var sent = messages.Count;
        MacHost.ClickStatusItem();
        // Each message is split once at its first space and the first word is dropped; a click
        // must read the activation policy, set it to 0 and activate the app, in this order and
        // with nothing else.
        Assert.Equal(new[] { "activationPolicy", "setActivationPolicy: 0", "activateIgnoringOtherApps: 1" },
            MacHost.ObjCMessages.Skip(sent).Select(m => m.Split(' ', 2)[1]));

        var window = MacHost.Window!;
        var resources = Application.Current!.Resources;
        Assert.Equal((int)resources["DefaultAppWindowWidth"], window.Width);
        // Minimum and maximum equal the size from the app's resources in both directions, so the
        // window cannot be resized.
        Assert.Equal((window.Width, window.Width), (window.MinimumWidth, window.MaximumWidth));
        Assert.Equal((int)resources["DefaultAppWindowHeight"], window.Height);
        Assert.Equal((window.Height, window.Height), (window.MinimumHeight, window.MaximumHeight));

        // The buttons are disabled while the window has its platform window; without one nothing is touched.
        var behaviors = Behaviors(window);
        Assert.False(behaviors.Closable || behaviors.Miniaturizable);
        var handler = window.Handler!;
        // The handler is removed and put back on the UI thread, and close and minimise must still
        // be disabled on the new platform window.
        MacHost.Invoke(() => window.Handler = null);
        MacHost.Invoke(() => window.Handler = handler);
        behaviors = Behaviors(window);
        Assert.False(behaviors.Closable || behaviors.Miniaturizable);

        // Saved so the title can be set back after the check, since later checks compare the
        // window title.
        var title = Title;
        var app = (App)Application.Current;
        await app.SetWindowTitle("Jalvetor title");
        Assert.Equal("Jalvetor title", Title);
        await app.SetWindowTitle(title);

        // Exit asks the platform to terminate the app; a recorder stands in for the host's handler, which would end
        // the shared app's main loop.
        var host = app.Handler!;
        var recorder = new TerminateRecorder();
        MacHost.Invoke(() =>
        {
            // The recorder is given the host's MAUI context before the application is connected to
            // it.
            recorder.SetMauiContext(host.MauiContext!);
            app.Handler = recorder;
        });
        try
        {
            await PressAsync(Main.ExitAppCommand);
        }
        finally
        {
            // Restored even when pressing Exit throws, so later tests keep the real application
            // handler.
            MacHost.Invoke(() => app.Handler = host);
        }

        // Set only by the recorder's Terminate mapping, so it shows that Exit sent the terminate
        // command to the handler.
        Assert.True(recorder.Terminated);
    }

    /// <summary>
    /// The title of the key window's scene, which SetWindowTitle and the environment switcher
    /// change in these tests.
    /// </summary>
    private static string Title => UIApplication.SharedApplication.KeyWindow!.WindowScene!.Title;

    /// <summary>
    /// Reads the behaviours from the UIWindow behind the window's handler, so the window must have
    /// a handler when this is called.
    /// </summary>
    private static UISceneWindowingBehaviors Behaviors(Window window) =>
        ((UIWindow)window.Handler!.PlatformView!).WindowScene!.WindowingBehaviors!;

    /// <summary>
    /// Resolved against the current directory and made absolute so it can be compared with the
    /// launcher URL's local path.
    /// </summary>
    private static string LogFile => Path.GetFullPath(Path.Combine("Logs", "AuthenticationClient.log"));

    private static string ReadLog()
    {
        // ReadWrite and Delete sharing let the file be read while the logger holds it open for
        // writing or while it is being cleared.
        using var reader = new StreamReader(new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        return reader.ReadToEnd();
    }

    private static string Log(LogLevel level)
    {
        // A GUID in N format, 32 hex digits with no dashes, so a search can never match a line
        // from an earlier call.
        var marker = Guid.NewGuid().ToString("N");
        LoggerHelper.Logger!.Log(level, "Menu test {marker}", marker);
        return marker;
    }

    /// <summary>Whether a line logged at this level reaches the log file (an Information line logged after it shows the sink has written).</summary>
    private static async Task<bool> LogsAsync(LogLevel level)
    {
        var marker = Log(level);
        // Once the later Information line is in the file, a missing marker means its level was
        // filtered out, not that it has not been written yet.
        var after = Log(LogLevel.Information);
        await WaitUntilAsync(() => ReadLog().Contains(after), "the log file");
        return ReadLog().Contains(marker);
    }

    /// <summary>The menu item at this path in the menu bar of the page on screen, or null.</summary>
    private static MenuItem? MenuItem(params string[] path) => MacHost.Invoke(() =>
    {
        IEnumerable<object> items = CurrentPage.MenuBarItems;
        object? item = null;
        foreach (var text in path)
        {
            // A level may hold MenuBarItems or MenuItems, so the text is read through either type.
            item = items.FirstOrDefault(i => (i as MenuItem)?.Text == text || (i as MenuBarItem)?.Text == text);
            // The match's children become the next level; a leaf or no match gives an empty list,
            // so any remaining path steps end in null.
            items = item as IEnumerable<IMenuElement> ?? Enumerable.Empty<IMenuElement>();
        }

        // A path ending at a MenuBarItem gives null, since only a MenuItem is returned.
        return item as MenuItem;
    });

    /// <summary>Clicks the menu item at this path and waits for its command.</summary>
    private static async Task ClickAsync(params string[] path)
    {
        // Waits because the menu bar may be rebuilt after an earlier click, then looks the item up
        // again to use the current instance.
        await WaitUntilAsync(() => MenuItem(path) != null, string.Join(" > ", path));
        // The cast throws for any command that is not a CommunityToolkit relay command, so
        // ClickAsync only works on items built with one.
        await PressAsync((CommunityToolkit.Mvvm.Input.IRelayCommand)MenuItem(path)!.Command);
    }

    /// <summary>
    /// Chains a command mapper onto the standard ApplicationHandler mapper and overrides Terminate,
    /// so terminating only sets Terminated and the app keeps running.
    /// </summary>
    private sealed class TerminateRecorder() : ApplicationHandler(null, new CommandMapper<IApplication, ApplicationHandler>(CommandMapper)
    {
        ["Terminate"] = (handler, _, _) => ((TerminateRecorder)handler).Terminated = true,
    })
    {
        public bool Terminated { get; private set; }

        // The handler's platform element is the shared UIApplication.
        protected override object CreatePlatformElement() => UIApplication.SharedApplication;
    }
}
