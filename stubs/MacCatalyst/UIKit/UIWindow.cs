// Stands in for UIKit.UIWindow, UIWindowScene and UISceneWindowingBehaviors (Microsoft.MacCatalyst): the platform
// window of the headless host, its scene's title, and whether the window's close and minimise buttons are enabled.
namespace UIKit;

public class UIWindow
{
    public UIWindowScene? WindowScene { get; } = new();
}

public class UIWindowScene
{
    public string Title { get; set; } = string.Empty;

    public UISceneWindowingBehaviors? WindowingBehaviors { get; } = new();
}

public class UISceneWindowingBehaviors
{
    public bool Closable { get; set; } = true;

    public bool Miniaturizable { get; set; } = true;
}
