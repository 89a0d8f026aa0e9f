using System.Runtime.InteropServices;

namespace AuthenticationClient.Platforms.MacCatalyst.Helpers;

/// <summary>
/// objc_msgSend in the forms the AppKit calls need, since Mac Catalyst has no AppKit binding. Each
/// name tells the return type, then the argument type after the receiver and the selector.
/// </summary>
public static class ObjCHelper
{
    private const string ObjectiveCLibrary = "/usr/lib/libobjc.dylib";
    private const string MessageSendEntryPoint = "objc_msgSend";

    [DllImport(ObjectiveCLibrary, EntryPoint = MessageSendEntryPoint)]
    public static extern IntPtr IntPointerObjectiveCMessageSendNfloat(IntPtr receiver, IntPtr selector, NFloat argument);

    [DllImport(ObjectiveCLibrary, EntryPoint = MessageSendEntryPoint)]
    public static extern IntPtr IntPointerObjectiveCMessageSend(IntPtr receiver, IntPtr selector);

    [DllImport(ObjectiveCLibrary, EntryPoint = MessageSendEntryPoint)]
    public static extern IntPtr IntPointerObjectiveCMessageSendIntPointer(IntPtr receiver, IntPtr selector, IntPtr argument);

    [DllImport(ObjectiveCLibrary, EntryPoint = MessageSendEntryPoint)]
    public static extern IntPtr IntPointerObjectiveCMessageSendString(IntPtr receiver, IntPtr selector, [MarshalAs(UnmanagedType.LPUTF8Str)] string argument);

    [DllImport(ObjectiveCLibrary, EntryPoint = MessageSendEntryPoint)]
    public static extern void VoidObjectiveCMessageSendIntPointer(IntPtr receiver, IntPtr selector, IntPtr argument);

    [DllImport(ObjectiveCLibrary, EntryPoint = MessageSendEntryPoint)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool BoolObjectiveCMessageSendLong(IntPtr receiver, IntPtr selector, long argument);

    [DllImport(ObjectiveCLibrary, EntryPoint = MessageSendEntryPoint)]
    public static extern void VoidObjectiveCMessageSendBool(IntPtr receiver, IntPtr selector, [MarshalAs(UnmanagedType.I1)] bool argument);

    /// <summary>
    /// A CGSize travels in two floating-point registers, as two doubles do.
    /// </summary>
    [DllImport(ObjectiveCLibrary, EntryPoint = MessageSendEntryPoint)]
    public static extern void VoidObjectiveCMessageSendSize(IntPtr receiver, IntPtr selector, double width, double height);

    [DllImport(ObjectiveCLibrary, EntryPoint = MessageSendEntryPoint)]
    public static extern void VoidObjectiveCMessageSend(IntPtr receiver, IntPtr selector);
}
