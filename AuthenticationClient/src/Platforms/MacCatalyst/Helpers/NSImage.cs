/*
 * Wraps an AppKit NSImage loaded from a file path, using raw Objective-C messages through
 * ObjCHelper. The constructor turns the path into an NSString, allocates an NSImage and
 * initializes it from that file. Each property keeps its value in a field and forwards every set
 * to the native image.
 */
using CoreGraphics;
using ObjCRuntime;

namespace AuthenticationClient.Platforms.MacCatalyst.Helpers;

/// <summary>
/// The few members of AppKit's NSImage the tray icon needs, sent as Objective-C messages.
/// </summary>
public class NSImage
{
    private const string ClassName = "NSImage";
    private const string StringClassName = "NSString";
    private const string StringWithUTF8StringSelectorName = "stringWithUTF8String:";
    private const string AllocSelectorName = "alloc";
    private const string InitWithContentsOfFileSelectorName = "initWithContentsOfFile:";
    private const string SetTemplateSelectorName = "setTemplate:";
    private const string SetSizeSelectorName = "setSize:";

    private bool template;
    private CGSize size;

    public IntPtr Handle { get; }

    public NSImage(string path)
    {
        IntPtr pathString = ObjCHelper.IntPointerObjectiveCMessageSendString(Class.GetHandle(StringClassName), Selector.GetHandle(StringWithUTF8StringSelectorName), path);
        IntPtr image = ObjCHelper.IntPointerObjectiveCMessageSend(Class.GetHandle(ClassName), Selector.GetHandle(AllocSelectorName));
        Handle = ObjCHelper.IntPointerObjectiveCMessageSendIntPointer(image, Selector.GetHandle(InitWithContentsOfFileSelectorName), pathString);
    }

    public bool Template
    {
        // The getters return the last value set through this wrapper, not a value read back from
        // the native image; before any set they give false and an empty size.
        get => template;
        set
        {
            template = value;
            ObjCHelper.VoidObjectiveCMessageSendBool(Handle, Selector.GetHandle(SetTemplateSelectorName), value);
        }
    }

    public CGSize Size
    {
        get => size;
        set
        {
            size = value;
            ObjCHelper.VoidObjectiveCMessageSendSize(Handle, Selector.GetHandle(SetSizeSelectorName), value.Width, value.Height);
        }
    }
}
