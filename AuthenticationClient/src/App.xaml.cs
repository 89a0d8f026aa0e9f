/*
 * Application object for the client. At start it brings up the tray service, installs AppShell as
 * the root page and forces the light theme. Each window is locked to a fixed size taken from app
 * resources, and its close and minimize buttons are disabled once the native window exists. App
 * links arrive from AppDelegate and are stored in JalvetorUrl, then announced through
 * WeakReferenceMessenger. ReloadClient sends its message the same way.
 */
using AuthenticationClient.Helpers;
using AuthenticationClient.Services;
using AuthenticationClient.Views.RegisterCard;
using Common.Helpers;
using Common.Models;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;

using AuthenticationClient.Helpers.Messages;

namespace AuthenticationClient;

public partial class App : Application
{
    /// <summary>
    /// Resource keys read by CreateWindow. Their values must be boxed ints, because CreateWindow
    /// unboxes them with an int cast.
    /// </summary>
    private const string DefaultAppWindowWidth = "DefaultAppWindowWidth";
    private const string DefaultAppWindowHeight = "DefaultAppWindowHeight";
    private ILogger? logger;

    /// <summary>
    /// Gets and sets if the app has been switched from another app.
    /// </summary>
    public bool HasBeenSwitchedFromOtherApp
    {
        get => _hasBeenSwitchedFromOtherApp;
        set
        {
            _hasBeenSwitchedFromOtherApp = value;
            // Clearing the flag also drops the stored link by replacing JalvetorUrl with one built
            // from an empty string. Setting the flag to true leaves JalvetorUrl as it is.
            if (!_hasBeenSwitchedFromOtherApp)
            {
                JalvetorUrl = new JalvetorUrl("");
            }
        }
    }
    private bool _hasBeenSwitchedFromOtherApp;

    /// <summary>
    /// Gets and sets current url from link.
    /// </summary>
    public JalvetorUrl JalvetorUrl { get; set; } = new JalvetorUrl("");

	public App(ITrayService trayService, ILogger logger)
	{
		InitializeComponent();
        this.logger = logger;

        trayService.Initialize();
        // Clicking the tray icon brings the window back, and the window is also shown once right
        // away.
        trayService.ClickHandler = () =>
        {
            trayService.ShowApplication();
        };

        trayService.ShowApplication();

        MainPage = new AppShell();

        // sets app theme to light mode
        Application.Current!.UserAppTheme = AppTheme.Light;
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        int windowWidth = 0;
        int windowHeight = 0;

        // An absent key leaves that size at 0, so the window's size, minimum and maximum all
        // become 0.
        if (Current!.Resources.TryGetValue(DefaultAppWindowWidth, out var widthObject))
        {
            windowWidth = (int)widthObject;
        }

        if (Current!.Resources.TryGetValue(DefaultAppWindowHeight, out var heightObject))
        {
            windowHeight = (int)heightObject;
        }

        var window = base.CreateWindow(activationState);

        // Each dimension gets the same minimum, maximum and current value, so the user cannot
        // resize the window.
        window.Width = windowWidth;
        window.MinimumWidth = windowWidth;
        window.MaximumWidth = windowWidth;

        window.Height = windowHeight;
        window.MinimumHeight = windowHeight;
        window.MaximumHeight = windowHeight;

        // The native window exists only after the handler is attached, so the buttons are disabled
        // from HandlerChanged and not here.
        window.HandlerChanged += WindowHandlerChanged;

        return window;
    }

    private void WindowHandlerChanged(object? sender, EventArgs eventArgs)
    {
        // Only a UIKit-backed window is handled. Any other sender, or a window without a handler,
        // is ignored.
        if ((sender as Window)?.Handler?.PlatformView is not UIKit.UIWindow platformWindow) return;

        // A null WindowScene or WindowingBehaviors throws at the null-forgiving access. The
        // exception is logged here instead of escaping the event.
        try
        {
            platformWindow.WindowScene!.WindowingBehaviors!.Closable = false;
            platformWindow.WindowScene!.WindowingBehaviors!.Miniaturizable = false;
        }
        catch (Exception ex) 
        {
            logger?.LogError(ex, "Exception when disabling the close & minimize buttons");
        }
    }

    protected override void OnAppLinkRequestReceived(Uri uri)
    {
        var data = uri.ToString();
        logger?.LogInformation("Url scheme data received: {uri}", data);

        // The flag is set before the URL because setting it does not clear the link. The message
        // goes out last, so listeners read the new JalvetorUrl.
        HasBeenSwitchedFromOtherApp = true;

        JalvetorUrl = new JalvetorUrl(data);

        logger?.LogDebug("Broadcasting AppLinkRequestReceivedMessage to listeners");

        WeakReferenceMessenger.Default.Send(new AppLinkRequestReceivedMessage());

    }

    /// <summary>
    /// Public entry used by AppDelegate.OpenUrl, because the override it calls is protected.
    /// </summary>
    public void HandleOnAppLinkRequestReceived(Uri uri)
    {
        OnAppLinkRequestReceived(uri);
    }

    public void ExitApplication()
    {
        Quit();
    }

    public void DisplayAppInformation()
    {
        // Navigation is dispatched so that it runs on the UI thread. The route name is registered
        // in AppShell.
        Dispatcher.DispatchAsync(async () => await Shell.Current.GoToAsync(nameof(Views.Settings.AboutJalvetorPage)));
    }

    public Task SetWindowTitle(string title)
    {
        // The returned task completes once the dispatched work has run, whether or not the title
        // was set. A failure, such as a missing key window, is swallowed and never reaches the
        // caller.
        var tcs = new TaskCompletionSource();
        Dispatcher.DispatchAsync(() =>
        {
            try
            {
                UIKit.UIApplication.SharedApplication.KeyWindow!.WindowScene!.Title = title;
                tcs.TrySetResult();
            }
            catch
            {
                tcs.TrySetResult();
            }
        });

        return tcs.Task;
    }

    public void ReloadClient()
    {
        logger?.LogDebug("Broadcasting AppReloadMessage to listeners");
        
        // The default messenger holds its recipients weakly, so only listeners that are still
        // alive and registered receive this.
        WeakReferenceMessenger.Default.Send(new AppReloadMessage());
    }
}
