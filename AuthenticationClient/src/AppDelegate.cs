/*
 * Platform application delegate. It builds the MAUI app through MauiProgram, passes opened URLs to
 * App, strips the standard menus and sends the About menu action to App.
 */
using Foundation;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;
using UIKit;

namespace AuthenticationClient;

[Register("AppDelegate")]
public class AppDelegate : MauiUIApplicationDelegate
{
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();

    public override bool OpenUrl(UIApplication application, NSUrl url, NSDictionary options)
    {
        // Returns true once the link is handed to App. Without a running App the base
        // implementation decides. An AbsoluteString that is not a valid absolute URI makes the Uri
        // constructor throw.
        if (Application.Current is App app && url is not null)
        {
            app.HandleOnAppLinkRequestReceived(new Uri(url.AbsoluteString!));
            return true;
        }

        return base.OpenUrl(application, url, options);
    }

    public override void BuildMenu(IUIMenuBuilder builder)
    {
        // The base builds the standard menus first, so the removals below have menus to remove.
        base.BuildMenu(builder);

        // Remove uneccessary menu items
        builder.RemoveMenu(UIMenuIdentifier.File.GetConstant());
        builder.RemoveMenu(UIMenuIdentifier.Edit.GetConstant());
        builder.RemoveMenu(UIMenuIdentifier.Format.GetConstant());

        builder.RemoveMenu(UIMenuIdentifier.View.GetConstant());
        builder.RemoveMenu(UIMenuIdentifier.Window.GetConstant());
        builder.RemoveMenu(UIMenuIdentifier.Help.GetConstant());
    }

    /// <summary>
    /// Binds the standard About menu action to the app's own about page in place of the system
    /// panel.
    /// </summary>
    [Export("orderFrontStandardAboutPanel:")]
    public void DisplayAbout(NSObject withSender)
    {
        (Application.Current as App)?.DisplayAppInformation();
    }
}
