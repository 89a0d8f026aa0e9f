// Stands in for ObjCRuntime.Class (Microsoft.MacCatalyst): the handle of an Objective-C class, from the runtime stand-in.
namespace ObjCRuntime;

public static class Class
{
    public static IntPtr GetHandle(string name) => Messaging.objc_getClass(name);
}
