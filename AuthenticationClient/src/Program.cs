/*
 * Process entry point that starts UIKit with AppDelegate as the app delegate.
 */
using UIKit;

namespace AuthenticationClient;

public class Program
{
    private static void Main(string[] args)
    {
        UIApplication.Main(args, null, typeof(AppDelegate));
    }
}
