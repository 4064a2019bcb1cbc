using System;
using System.Runtime.InteropServices;

namespace Velvaro.Mac;

/// <summary>The macOS C functions the app calls: CoreGraphics event taps and keyboard events,
/// the CoreFoundation run loop, arrays and strings, and Carbon's input sources.</summary>
internal static class Interop
{
    const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    const string Carbon = "/System/Library/Frameworks/Carbon.framework/Carbon";

    public const int kCGSessionEventTap = 1, kCGAnnotatedSessionEventTap = 2, kCGHeadInsertEventTap = 0;
    public const int kCGEventTapOptionDefault = 0, kCGEventKeyDown = 10, kCGKeyboardEventKeycode = 9;
    public const uint kCFStringEncodingUTF8 = 0x08000100;

    public delegate IntPtr CGEventTapCallBack(IntPtr proxy, uint type, IntPtr ev, IntPtr userInfo);

    [DllImport(CoreGraphics)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool CGPreflightListenEventAccess();

    [DllImport(CoreGraphics)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool CGRequestListenEventAccess();

    [DllImport(CoreGraphics)]
    public static extern IntPtr CGEventTapCreate(int tap, int place, int options, ulong eventsOfInterest,
        CGEventTapCallBack callback, IntPtr userInfo);

    [DllImport(CoreGraphics)]
    public static extern void CGEventTapEnable(IntPtr tap, [MarshalAs(UnmanagedType.I1)] bool enable);

    [DllImport(CoreGraphics)]
    public static extern long CGEventGetIntegerValueField(IntPtr ev, int field);

    [DllImport(CoreGraphics)]
    public static extern ulong CGEventGetFlags(IntPtr ev);

    [DllImport(CoreGraphics)]
    public static extern void CGEventSetFlags(IntPtr ev, ulong flags);

    [DllImport(CoreGraphics)]
    public static extern IntPtr CGEventCreateKeyboardEvent(IntPtr source, ushort keycode, [MarshalAs(UnmanagedType.I1)] bool keyDown);

    [DllImport(CoreGraphics, CharSet = CharSet.Unicode)]
    public static extern void CGEventKeyboardSetUnicodeString(IntPtr ev, nuint length, string text);

    [DllImport(CoreGraphics)]
    public static extern void CGEventPost(int tap, IntPtr ev);

    [DllImport(CoreFoundation)]
    public static extern IntPtr CFMachPortCreateRunLoopSource(IntPtr allocator, IntPtr port, nint order);

    [DllImport(CoreFoundation)]
    public static extern void CFMachPortInvalidate(IntPtr port);

    [DllImport(CoreFoundation)]
    public static extern IntPtr CFRunLoopGetMain();

    [DllImport(CoreFoundation)]
    public static extern void CFRunLoopAddSource(IntPtr runLoop, IntPtr source, IntPtr mode);

    [DllImport(CoreFoundation)]
    public static extern void CFRelease(IntPtr cf);

    [DllImport(CoreFoundation)]
    public static extern nint CFArrayGetCount(IntPtr array);

    [DllImport(CoreFoundation)]
    public static extern IntPtr CFArrayGetValueAtIndex(IntPtr array, nint index);

    [DllImport(CoreFoundation, CharSet = CharSet.Ansi)]
    public static extern IntPtr CFStringCreateWithCString(IntPtr allocator, string text, uint encoding);

    [DllImport(CoreFoundation)]
    [return: MarshalAs(UnmanagedType.I1)]
    public static extern bool CFStringGetCString(IntPtr text, byte[] buffer, nint size, uint encoding);

    [DllImport(Carbon)]
    public static extern IntPtr TISCopyCurrentKeyboardInputSource();

    [DllImport(Carbon)]
    public static extern IntPtr TISCopyInputSourceForLanguage(IntPtr language);

    [DllImport(Carbon)]
    public static extern int TISSelectInputSource(IntPtr source);

    [DllImport(Carbon)]
    public static extern IntPtr TISGetInputSourceProperty(IntPtr source, IntPtr key);

    public static readonly IntPtr kCFRunLoopCommonModes = Constant(CoreFoundation, "kCFRunLoopCommonModes");
    public static readonly IntPtr kTISPropertyInputSourceLanguages = Constant(Carbon, "kTISPropertyInputSourceLanguages");

    /// <summary>A framework's exported constant (a CFStringRef).</summary>
    static IntPtr Constant(string framework, string name) =>
        Marshal.ReadIntPtr(NativeLibrary.GetExport(NativeLibrary.Load(framework, typeof(Interop).Assembly, null), name));
}
