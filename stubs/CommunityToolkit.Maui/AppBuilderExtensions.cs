// Stands in for CommunityToolkit.Maui.AppBuilderExtensions: the toolkit's converters need no handlers or services,
// so there is nothing to register.
using Microsoft.Maui.Hosting;

namespace CommunityToolkit.Maui;

public static class AppBuilderExtensions
{
    public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
}
