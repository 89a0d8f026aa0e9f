// Stands in for Foundation.NSBundle (Microsoft.MacCatalyst): the main bundle is the folder the app runs from.
namespace Foundation;

public class NSBundle
{
    public static NSBundle MainBundle { get; } = new();

    public string BundlePath => Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
}
