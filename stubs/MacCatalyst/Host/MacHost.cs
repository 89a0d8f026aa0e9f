// Stands in for macOS running a Mac Catalyst app: UIApplication.Main lands here. It installs the platform side of MAUI
// Essentials and the main-thread dispatcher, creates the app delegate, builds the MauiApp, creates the window (so Shell
// and its pages appear as on screen), lets the delegate build the menu bar, hands the app's links to
// AppDelegate.OpenUrl, and runs the main loop until the app quits.
//
// Links: each URL on the command line is opened after launch, as macOS does for the app's URL scheme; when the app is
// the process's entry assembly, standard input lines "open <url>" open further links and "quit" quits the app.
// Tests start the app on a thread with Start, and reach it through the members below.
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Foundation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Networking;
using ObjCRuntime;
using UIKit;

namespace MacCatalyst;

public static class MacHost
{
    private static MainLoop? loop;
    private static TaskCompletionSource launched = new();
    private static MenuBuilder menuBuilder = new();
    private static MauiUIApplicationDelegate? appDelegate;

    internal static ConnectivityStandIn Connectivity { get; } = new();

    internal static BrowserStandIn Browser { get; } = new();

    internal static LauncherStandIn Launcher { get; } = new();

    public static MauiApp? MauiApp { get; private set; }

    public static Window? Window { get; private set; }

    /// <summary>
    /// Every address the app asked the browser to open, in order.
    /// </summary>
    public static List<Uri> BrowserUrls => Browser.OpenedUrls;

    /// <summary>
    /// Every folder or file the app asked the launcher (Finder) to open, in order.
    /// </summary>
    public static List<Uri> LauncherUrls => Launcher.OpenedUrls;

    /// <summary>
    /// The system menus the delegate's BuildMenu removed ("com.apple.menu.file", ...).
    /// </summary>
    public static IReadOnlyList<string> RemovedMenus => menuBuilder.Removed;

    /// <summary>
    /// The Objective-C messages the app sent, one "receiver selector [argument]" line each.
    /// </summary>
    public static IReadOnlyList<string> ObjCMessages
    {
        get
        {
            var messages = new List<string>();
            for (IntPtr record; (record = Messaging.objc_stub_record(messages.Count)) != IntPtr.Zero;)
            {
                messages.Add(Marshal.PtrToStringUTF8(record)!);
            }

            return messages;
        }
    }

    public static NetworkAccess NetworkAccess
    {
        get => Connectivity.NetworkAccess;
        set => Connectivity.NetworkAccess = value;
    }

    public static bool IsRunning { get; private set; }

    /// <summary>
    /// Runs UIApplication.Main on a new thread and waits until the app has launched.
    /// </summary>
    public static Thread Start(string[] args, Type delegateClass, TimeSpan? timeout = null)
    {
        launched = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                UIApplication.Main(args, null, delegateClass);
            }
            catch (Exception ex)
            {
                launched.TrySetException(ex);
            }
        }) { Name = "Main", IsBackground = true };
        thread.Start();
        if (!((IAsyncResult)launched.Task).AsyncWaitHandle.WaitOne(timeout ?? TimeSpan.FromSeconds(60)))
        {
            throw new TimeoutException("The app did not finish launching");
        }

        launched.Task.GetAwaiter().GetResult();
        return thread;
    }

    /// <summary>
    /// Runs the action on the main thread and waits for it.
    /// </summary>
    public static void Invoke(Action action) => MainThread.InvokeOnMainThreadAsync(action).GetAwaiter().GetResult();

    public static T Invoke<T>(Func<T> func) => MainThread.InvokeOnMainThreadAsync(func).GetAwaiter().GetResult();

    /// <summary>
    /// Runs the asynchronous work on the main thread; its continuations stay there.
    /// </summary>
    public static Task InvokeAsync(Func<Task> func) => MainThread.InvokeOnMainThreadAsync(func);

    /// <summary>
    /// Hands a link to the app delegate as macOS does when a link with the app's URL scheme is opened.
    /// </summary>
    public static bool OpenUrl(string url) =>
        Invoke(() => appDelegate!.OpenUrl(UIApplication.SharedApplication, new NSUrl(url), new NSDictionary()));

    /// <summary>
    /// Sends a menu item's action up the responder chain to the app delegate, e.g. "orderFrontStandardAboutPanel:".
    /// </summary>
    public static void SendAction(string selector) => Invoke(() => Runtime.SendMessage(appDelegate!, selector, null));

    /// <summary>
    /// Clicks the control that was last given a target and an action (the status bar button).
    /// </summary>
    public static void ClickStatusItem()
    {
        var target = Messaging.objc_stub_click(out var sender, out var action);
        Invoke(() => Runtime.SendMessage(Runtime.GetNSObject(target)!, Marshal.PtrToStringUTF8(action)!, Runtime.GetNSObject(sender)));
    }

    /// <summary>
    /// Posts a notification of the shared NSApplication, e.g. "NSApplicationDidHideNotification".
    /// </summary>
    public static void PostNotification(string name) =>
        Invoke(() => NSNotificationCenter.DefaultCenter.Post(name, "+NSApplication.sharedApplication"));

    /// <summary>
    /// Quits the app as Application.Quit does and waits until its main loop has ended.
    /// </summary>
    public static void Quit(Thread? mainThread = null, TimeSpan? timeout = null)
    {
        if (IsRunning)
        {
            Invoke(() => Microsoft.Maui.Controls.Application.Current!.Quit());
        }

        mainThread?.Join(timeout ?? TimeSpan.FromSeconds(30));
    }

    internal static void Run(string[] args, Type delegateClass)
    {
        if (launched.Task.IsCompleted)
        {
            launched = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        Messaging.UseStandIn(delegateClass.Assembly);
        loop = new MainLoop();
        SynchronizationContext.SetSynchronizationContext(loop);
        Essentials.Install(loop, delegateClass.Assembly);
        DispatcherProvider.SetCurrent(loop);

        Exception? launchError = null;
        loop.Post(_ =>
        {
            try
            {
                Launch(args, delegateClass);
            }
            catch (Exception ex)
            {
                launchError = ex;
                launched.TrySetException(ex);
                loop.Stop();
            }
        }, null);

        if (Assembly.GetEntryAssembly() == delegateClass.Assembly)
        {
            new Thread(ReadStandardInput) { Name = "Links", IsBackground = true }.Start();
        }

        IsRunning = true;
        try
        {
            loop.Run();
        }
        finally
        {
            IsRunning = false;
        }

        if (launchError is not null)
        {
            ExceptionDispatchInfo.Capture(launchError).Throw();
        }
    }

    private static void Launch(string[] args, Type delegateClass)
    {
        appDelegate = (MauiUIApplicationDelegate)Activator.CreateInstance(delegateClass)!;
        MauiApp = appDelegate.FinishLaunching();

        var services = MauiApp.Services;
        var applicationContext = new MauiContext(services);
        var applicationHandler = new HostApplicationHandler(loop!);
        applicationHandler.SetMauiContext(applicationContext);
        applicationHandler.SetVirtualView(((IPlatformApplication)appDelegate).Application);

        // The window gets its own scope, as MAUI makes one per platform window.
        var windowContext = new MauiContext(services.CreateScope().ServiceProvider);
        foreach (var scopedService in windowContext.Services.GetServices<IMauiInitializeScopedService>())
        {
            scopedService.Initialize(windowContext.Services);
        }

        Window = (Window)((IPlatformApplication)appDelegate).Application.CreateWindow(new ActivationState(windowContext));
        var windowHandler = new HostWindowHandler();
        windowHandler.SetMauiContext(windowContext);
        windowHandler.SetVirtualView(Window);
        UIApplication.SharedApplication.KeyWindow = windowHandler.PlatformView;
        ((IWindow)Window).Created();
        ((IWindow)Window).Activated();

        // On screen, Shell's platform view loads the page of the section it shows, which makes the page appear.
        if (Window.Page is Shell { CurrentItem.CurrentItem.CurrentItem: IShellContentController content })
        {
            content.GetOrCreateContent();
        }

        menuBuilder = new MenuBuilder();
        appDelegate.BuildMenu(menuBuilder);
        launched.TrySetResult();

        foreach (var url in args.Where(a => a.Contains("://")))
        {
            loop!.Post(_ => appDelegate.OpenUrl(UIApplication.SharedApplication, new NSUrl(url), new NSDictionary()), null);
        }
    }

    private static void ReadStandardInput()
    {
        for (string? line; (line = Console.In.ReadLine()) is not null;)
        {
            var parts = line.Trim().Split(' ', 2);
            if (parts[0] == "open" && parts.Length == 2)
            {
                OpenUrl(parts[1].Trim());
            }
            else if (parts[0] == "quit")
            {
                Quit();
            }
        }
    }

    private sealed class MenuBuilder : IUIMenuBuilder
    {
        public List<string> Removed { get; } = new();

        public void RemoveMenu(NSString removedIdentifier) => Removed.Add(removedIdentifier.ToString());
    }
}
