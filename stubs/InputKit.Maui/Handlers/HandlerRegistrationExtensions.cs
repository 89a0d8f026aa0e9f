// Stands in for InputKit.Handlers' registration: the CheckBox is a plain ContentView, so no handler is added.
using Microsoft.Maui.Hosting;

namespace InputKit.Handlers;

public static class HandlerRegistrationExtensions
{
    public static IMauiHandlersCollection AddInputKitHandlers(this IMauiHandlersCollection handlers) => handlers;
}
