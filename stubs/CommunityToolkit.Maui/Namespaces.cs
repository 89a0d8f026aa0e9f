// Stands in for the CommunityToolkit.Maui namespaces that the app names in using lines but takes nothing from
// (CommunityToolkit.Maui.Core comes with Core.Extensions); a namespace exists only where a type is declared.
namespace CommunityToolkit.Maui.Core.Views
{
    internal static class NamespaceMarker
    {
    }
}

namespace CommunityToolkit.Maui.Animations
{
    internal static class NamespaceMarker
    {
    }
}
