// Stands in for ObjCRuntime.Runtime (Microsoft.MacCatalyst): the managed object of a native handle, and the call of a
// managed method exported under a selector, as the runtime does when it sends a message to a managed object.
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using Foundation;

namespace ObjCRuntime;

public static class Runtime
{
    private static readonly ConcurrentDictionary<IntPtr, NSObject> objects = new();

    /// <summary>
    /// The managed object of the handle: the one created with it, else a new wrapper. Null for a null handle.
    /// </summary>
    public static NSObject? GetNSObject(IntPtr handle) =>
        handle == IntPtr.Zero ? null : objects.GetOrAdd(handle, h => new NSObject(h));

    /// <summary>
    /// The runtime stand-in's label of a handle: "+Name" for a class, "receiver.selector" for what a message returned.
    /// </summary>
    internal static string GetLabel(IntPtr handle) => Marshal.PtrToStringUTF8(Messaging.objc_stub_label(handle))!;

    internal static void Register(NSObject managedObject) => objects[managedObject.Handle] = managedObject;

    /// <summary>
    /// Calls the method of the target that is exported under the selector, with the argument if it takes one.
    /// </summary>
    internal static void SendMessage(NSObject target, string selector, object? argument)
    {
        for (var type = target.GetType(); type is not null; type = type.BaseType)
        {
            var method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .FirstOrDefault(m => m.GetCustomAttribute<ExportAttribute>()?.Selector == selector);
            if (method is not null)
            {
                method.Invoke(target, method.GetParameters().Length == 0 ? null : new[] { argument });
                return;
            }
        }

        throw new InvalidOperationException($"{target.GetType().Name} does not respond to {selector}");
    }
}
