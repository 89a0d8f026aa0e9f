// Stands in for Microsoft.Maui.MauiUIApplicationDelegate (Microsoft.Maui on Apple targets): the app delegate that
// builds the MauiApp, is asked to open the app's links, and builds the menu bar.
using Foundation;
using Microsoft.Maui.Hosting;
using UIKit;

namespace Microsoft.Maui;

public abstract class MauiUIApplicationDelegate : NSObject, IPlatformApplication
{
    private IServiceProvider services = null!;
    private IApplication application = null!;

    IServiceProvider IPlatformApplication.Services => services;

    IApplication IPlatformApplication.Application => application;

    protected abstract MauiApp CreateMauiApp();

    public virtual bool OpenUrl(UIApplication application, NSUrl url, NSDictionary options) => false;

    /// <summary>
    /// The system menus are already in the builder; the app's own menu bar items stay on its pages.
    /// </summary>
    public virtual void BuildMenu(IUIMenuBuilder builder)
    {
    }

    /// <summary>
    /// What the delegate does as the app finishes launching: builds the MauiApp and resolves its application.
    /// </summary>
    internal MauiApp FinishLaunching()
    {
        var mauiApp = CreateMauiApp();
        services = mauiApp.Services;
        application = services.GetRequiredService<IApplication>();
        IPlatformApplication.Current = this;
        return mauiApp;
    }
}
