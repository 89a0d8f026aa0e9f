// Stands in for MAUI's application and window handlers on Mac Catalyst (Microsoft.Maui.Handlers on Apple targets):
// the application handler ends the main loop on Quit; the window handler gives the window its UIWindow and the
// MauiContext through which Shell resolves its pages.
using Microsoft.Maui;
using Microsoft.Maui.Handlers;
using UIKit;

namespace MacCatalyst;

internal sealed class HostApplicationHandler : ApplicationHandler
{
    public HostApplicationHandler(MainLoop loop)
        : base(null, new CommandMapper<IApplication, ApplicationHandler>(CommandMapper) { ["Terminate"] = (_, _, _) => loop.Stop() })
    {
    }

    protected override object CreatePlatformElement() => UIApplication.SharedApplication;
}

internal sealed class HostWindowHandler : ElementHandler<IWindow, UIWindow>
{
    public HostWindowHandler()
        : base(new PropertyMapper<IWindow, HostWindowHandler>())
    {
    }

    protected override UIWindow CreatePlatformElement() => new();
}
