// Stands in for ObjCRuntime.Selector (Microsoft.MacCatalyst): a selector registered with the runtime stand-in.
namespace ObjCRuntime;

public class Selector
{
    public Selector(string name)
    {
        Name = name;
        Handle = GetHandle(name);
    }

    public IntPtr Handle { get; }

    internal string Name { get; }

    public static IntPtr GetHandle(string name) => Messaging.sel_registerName(name);
}
