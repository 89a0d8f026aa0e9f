// Stands in for UIKit.IUIMenuBuilder and UIMenuIdentifier (Microsoft.MacCatalyst): the app menu bar's system menus
// by their identifiers ("com.apple.menu.file", ...), and the builder the host hands to BuildMenu.
using Foundation;

namespace UIKit;

public interface IUIMenuBuilder
{
    void RemoveMenu(NSString removedIdentifier);
}

public enum UIMenuIdentifier
{
    Application,
    File,
    Edit,
    Format,
    View,
    Window,
    Help
}

public static class UIMenuIdentifierExtensions
{
    public static NSString GetConstant(this UIMenuIdentifier self) => new("com.apple.menu." + self.ToString().ToLowerInvariant());
}
