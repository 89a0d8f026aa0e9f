// Stands in for the Objective-C runtime of macOS (/usr/lib/libobjc.dylib): the imports of the native stand-in
// native/objc.c (built into libobjc.so beside this assembly) and the resolver that maps the dylib path to it.
using System.Reflection;
using System.Runtime.InteropServices;

namespace ObjCRuntime;

internal static class Messaging
{
    internal const string LibObjC = "/usr/lib/libobjc.dylib";

    private static readonly HashSet<Assembly> resolvedAssemblies = new();

    static Messaging()
    {
        UseStandIn(typeof(Messaging).Assembly);
    }

    /// <summary>
    /// Maps the macOS path of libobjc, as the assembly's imports name it, to the native stand-in.
    /// </summary>
    internal static void UseStandIn(Assembly assembly)
    {
        lock (resolvedAssemblies)
        {
            if (!resolvedAssemblies.Add(assembly))
            {
                return;
            }

            NativeLibrary.SetDllImportResolver(assembly, (name, _, _) =>
                name == LibObjC ? NativeLibrary.Load(Path.Combine(Path.GetDirectoryName(typeof(Messaging).Assembly.Location)!, "libobjc.so")) : IntPtr.Zero);
        }
    }

    [DllImport(LibObjC)]
    internal static extern IntPtr objc_getClass(string name);

    [DllImport(LibObjC)]
    internal static extern IntPtr sel_registerName(string name);

    [DllImport(LibObjC)]
    internal static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector);

    [DllImport(LibObjC)]
    internal static extern IntPtr objc_stub_record(int index);

    [DllImport(LibObjC)]
    internal static extern IntPtr objc_stub_label(IntPtr handle);

    [DllImport(LibObjC)]
    internal static extern IntPtr objc_stub_click(out IntPtr sender, out IntPtr action);
}
