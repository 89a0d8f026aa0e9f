// Stands in for Foundation.NSObject (Microsoft.MacCatalyst): an object with a native handle from the runtime stand-in.
using System.Reflection;
using ObjCRuntime;

namespace Foundation;

public class NSObject
{
    public NSObject()
    {
        // The subclass's own imports of libobjc reach the runtime stand-in too.
        Messaging.UseStandIn(GetType().Assembly);
        var className = GetType().GetCustomAttribute<RegisterAttribute>()?.Name ?? GetType().Name;
        Handle = Messaging.objc_msgSend(Class.GetHandle(className), Selector.GetHandle("new"));
        Runtime.Register(this);
    }

    internal NSObject(IntPtr handle)
    {
        Handle = handle;
    }

    public IntPtr Handle { get; }

    public NSObject? PerformSelector(Selector selector) => Runtime.GetNSObject(Messaging.objc_msgSend(Handle, selector.Handle));
}
