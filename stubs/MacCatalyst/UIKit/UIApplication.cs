// Stands in for UIKit.UIApplication (Microsoft.MacCatalyst): Main starts the headless host (MacCatalyst.MacHost) in
// place of UIApplicationMain; SharedApplication.KeyWindow is the host's window.
using MacCatalyst;

namespace UIKit;

public class UIApplication
{
    public static UIApplication SharedApplication { get; } = new();

    public UIWindow? KeyWindow { get; internal set; }

    /// <summary>
    /// Runs the app on the calling thread, which becomes its main thread, until the app quits.
    /// </summary>
    public static void Main(string[] args, string? principalClassName, Type delegateClass)
    {
        MacHost.Run(args, delegateClass);
    }
}
