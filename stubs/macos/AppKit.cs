// Stand-in for the AppKit types that Velvaro.Mac calls; not macOS. The status item, sounds,
// opened URLs and the front app are played and printed by Host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using Foundation;

namespace AppKit;

public abstract class NSApplicationDelegate : NSObject
{
    public virtual void DidFinishLaunching(NSNotification notification) { }
    public virtual void WillTerminate(NSNotification notification) { }
}

public sealed class NSApplication : NSObject
{
    public static NSApplication SharedApplication { get; } = new();
    public NSApplicationDelegate? Delegate { get; set; }

    /// <summary>Maps the macOS framework paths that the app's P/Invokes name to macos.c.</summary>
    public static void Init() =>
        AssemblyLoadContext.Default.ResolvingUnmanagedDll += (_, name) =>
            name.StartsWith("/System/Library/Frameworks/")
                ? NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libmacos.so"))
                : IntPtr.Zero;

    public void Run()
    {
        Delegate?.DidFinishLaunching(new NSNotification());
        Host.Run();
        Terminate(this);
    }

    public void Terminate(NSObject? sender)
    {
        Delegate?.WillTerminate(new NSNotification());
        Host.Show();
        Environment.Exit(0);
    }
}

public enum NSStatusItemLength { Variable = -1 }

public sealed class NSStatusBar
{
    public static NSStatusBar SystemStatusBar { get; } = new();
    internal NSStatusItem? Item;

    public NSStatusItem CreateStatusItem(NSStatusItemLength length) => Item = new NSStatusItem();
}

public sealed class NSStatusItem : NSObject
{
    public NSMenu? Menu { get; set; }
    public NSStatusBarButton Button { get; } = new();
}

public sealed class NSStatusBarButton : NSObject
{
    string _title = "";
    public string ToolTip { get; set; } = "";

    public string Title
    {
        get => _title;
        set { if (_title != value) Console.WriteLine($"status: {value}"); _title = value; }
    }
}

public enum NSCellStateValue { Off, On }

public class NSMenuDelegate : NSObject
{
    public virtual void MenuWillOpen(NSMenu menu) { }
}

public sealed class NSMenu : NSObject
{
    public readonly List<NSMenuItem> Items = new();
    public NSMenuDelegate? Delegate { get; set; }

    public void AddItem(NSMenuItem item) => Items.Add(item);
}

public sealed class NSMenuItem : NSObject
{
    public string Title { get; set; }
    public bool Enabled { get; set; } = true;
    public NSCellStateValue State { get; set; }
    public NSMenu? Submenu { get; set; }
    public bool IsSeparatorItem { get; private init; }
    public event EventHandler? Activated;

    public NSMenuItem(string title) => Title = title;

    public NSMenuItem(string title, EventHandler handler) : this(title) => Activated += handler;

    public NSMenuItem(string title, string charCode, EventHandler handler) : this(title, handler) { }

    public static NSMenuItem SeparatorItem => new("") { IsSeparatorItem = true };

    internal void Click() => Activated?.Invoke(this, EventArgs.Empty);
}

public sealed class NSRunningApplication(string name) : NSObject
{
    public string LocalizedName { get; } = name;
}

public sealed class NSWorkspaceApplicationEventArgs(NSRunningApplication app) : EventArgs
{
    public NSRunningApplication Application { get; } = app;
}

public sealed class NSWorkspace : NSObject
{
    public static NSWorkspace SharedWorkspace { get; } = new();
    public NSRunningApplication? FrontmostApplication { get; internal set; }

    public bool OpenUrl(NSUrl url)
    {
        Console.WriteLine($"open: {url}");
        return true;
    }

    public static class Notifications
    {
        internal static event EventHandler<NSWorkspaceApplicationEventArgs>? DidActivate;

        public static NSObject ObserveDidActivateApplication(EventHandler<NSWorkspaceApplicationEventArgs> handler)
        {
            DidActivate += handler;
            return new NSObject();
        }

        internal static void Activate(NSRunningApplication app) => DidActivate?.Invoke(SharedWorkspace, new(app));
    }
}

public sealed class NSSound(string name) : NSObject
{
    public static NSSound? FromName(string name) => new(name);

    public bool Play()
    {
        Console.WriteLine($"sound: {name}");
        return true;
    }
}

public sealed class NSPasteboard : NSObject
{
    public const string NSPasteboardTypeString = "public.utf8-plain-text";
    public static NSPasteboard GeneralPasteboard { get; } = new();
    readonly Dictionary<string, string> _items = new();
    public long ChangeCount { get; private set; }

    public long ClearContents()
    {
        _items.Clear();
        return ++ChangeCount;
    }

    public bool SetStringForType(string text, string type)
    {
        _items[type] = text;
        return true;
    }

    public string? GetStringForType(string type) => _items.GetValueOrDefault(type);
}
