// Stand-in for the user and the screen; not macOS. Reads one command a line from stdin,
// presses keys through macos.c (and so through the app's event tap), keeps the focused text
// field, and prints what a user would see. Commands are listed in the README.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using AppKit;
using Foundation;

static class Host
{
    internal static readonly ConcurrentQueue<Action> MainQueue = new();
    internal static readonly List<NSTimer> Timers = new();

    // What each key (by macOS key code) types on the US and the Hebrew input source.
    const string Us = "asdfhgzxcv§bqweryt123465=97-80]ou[ip\rlj'k;\\,/nm.\t `";
    const string UsShift = "ASDFHGZXCV±BQWERYT!@#$^%+(&_*)}OU{IP\rLJ\"K:|<?NM>\t ~";
    const string He = "שדגכיעזסבה§נ/'קרטא123465=97-80[םו]ןפ\rךח,לף\\ת.מצץ\t ;";
    const string HeShift = "ASDFHGZXCV±BQWERYT!@#$^%+)&_*(}OU{IP\rLJ\"K:|<?NM>\t ~";
    const ulong Shift = 0x20000, Control = 0x40000, Option = 0x80000, Command = 0x100000;
    static readonly Dictionary<string, ushort> Named = new()
    {
        ["return"] = 36, ["tab"] = 48, ["space"] = 49, ["backspace"] = 51, ["escape"] = 53,
        ["left"] = 123, ["right"] = 124, ["down"] = 125, ["up"] = 126,
    };

    static string _text = "", _shownText = "", _shownLanguage = "en";
    static int _caret, _anchor;

    [DllImport("macos")] static extern IntPtr stub_press(ushort keycode, ulong flags);
    [DllImport("macos")] static extern IntPtr stub_next_posted();
    [DllImport("macos")] static extern IntPtr stub_language();
    [DllImport("macos")] static extern void stub_select_language(string language);
    [DllImport("macos")] static extern uint CGEventGetType(IntPtr e);
    [DllImport("macos")] static extern long CGEventGetIntegerValueField(IntPtr e, uint field);
    [DllImport("macos")] static extern ulong CGEventGetFlags(IntPtr e);
    [DllImport("macos", CharSet = CharSet.Unicode)] static extern void CGEventKeyboardGetUnicodeString(IntPtr e, nuint max, out nuint length, char[] text);
    [DllImport("macos")] static extern void CFRelease(IntPtr cf);

    internal static void Run()
    {
        string? line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            var (verb, arg) = line.IndexOf(' ') is var i and > 0 ? (line[..i], line[(i + 1)..]) : (line.Trim(), "");
            switch (verb)
            {
                case "type":
                    foreach (var c in arg)
                        if (Us.IndexOf(c) is var k and >= 0) Press((ushort)k, 0);
                        else if (UsShift.IndexOf(c) is var s and >= 0) Press((ushort)s, Shift);
                        else Console.WriteLine($"no US key types '{c}'");
                    break;
                case "key": Key(arg); break;
                case "layout": stub_select_language(arg == "he" ? "he" : "en"); break;
                case "app":
                    NSWorkspace.SharedWorkspace.FrontmostApplication = new NSRunningApplication(arg);
                    NSWorkspace.Notifications.Activate(NSWorkspace.SharedWorkspace.FrontmostApplication);
                    break;
                case "select": _anchor = 0; _caret = _text.Length; break;
                case "menu": OpenMenu(); Print(StatusMenu()); break;
                case "click": Click(arg); break;
                case "toast-click":
                    var center = NSUserNotificationCenter.DefaultUserNotificationCenter;
                    if (center.Delivered.LastOrDefault() is { } n) center.Click(n); else Console.WriteLine("no toast");
                    break;
                case "wait":
                    var end = DateTime.UtcNow.AddMilliseconds(int.Parse(arg));
                    while (DateTime.UtcNow < end) { Pump(); Show(); Thread.Sleep(10); }
                    break;
                case "": break;
                default: Console.WriteLine($"unknown command: {line}"); break;
            }
            Pump();
            Show();
        }
    }

    /// <summary>Prints the field and the input source where they changed.</summary>
    internal static void Show()
    {
        if (_text != _shownText) Console.WriteLine($"field: \"{(_shownText = _text).Replace("\n", "\\n")}\"");
        var language = Marshal.PtrToStringUTF8(stub_language())!;
        if (language != _shownLanguage) Console.WriteLine($"input source: {((_shownLanguage = language) == "he" ? "Hebrew" : "US")}");
    }

    /// <summary>Runs main-thread work and due timers, and delivers the events the app posted.</summary>
    static void Pump()
    {
        while (MainQueue.TryDequeue(out var action)) action();
        foreach (var t in Timers.Where(t => t.Due <= DateTime.UtcNow).ToList())
        {
            // Due moves on by one period per pump. After a long gap a repeating timer fires on
            // each later pump until it catches up. Foundation's NSTimer fires once and skips the
            // missed times.
            if (t.Repeat is { } every) t.Due += every; else Timers.Remove(t);
            t.Fire(t);
        }
        IntPtr e;
        while ((e = stub_next_posted()) != IntPtr.Zero) { Deliver(e); CFRelease(e); }
    }

    static void Key(string name)
    {
        var parts = name.Split('+');
        ulong flags = 0;
        foreach (var m in parts[..^1])
            flags |= m switch { "cmd" => Command, "shift" => Shift, "ctrl" => Control, "alt" or "opt" => Option, _ => 0 };
        var key = parts[^1];
        if (Named.TryGetValue(key, out var code)) Press(code, flags);
        else if (key.Length == 1 && Us.IndexOf(key[0]) is var k and >= 0) Press((ushort)k, flags);
        else Console.WriteLine($"unknown key: {name}");
    }

    /// <summary>The user presses a key: it passes the app's event tap, then reaches the field.</summary>
    static void Press(ushort code, ulong flags)
    {
        var e = stub_press(code, flags);
        if (e != IntPtr.Zero) { Deliver(e); CFRelease(e); }
        Pump();
    }

    /// <summary>The focused text field takes a key-down event.</summary>
    static void Deliver(IntPtr e)
    {
        if (CGEventGetType(e) != 10) return;
        var code = (int)CGEventGetIntegerValueField(e, 9);
        var flags = CGEventGetFlags(e);
        var chars = new char[64];
        CGEventKeyboardGetUnicodeString(e, 64, out var length, chars);
        var (from, to) = (Math.Min(_caret, _anchor), Math.Max(_caret, _anchor));
        var pasteboard = NSPasteboard.GeneralPasteboard;
        if ((flags & Command) != 0)
        {
            if (code == 8 && to > from)
            {
                pasteboard.ClearContents();
                pasteboard.SetStringForType(_text[from..to], NSPasteboard.NSPasteboardTypeString);
            }
            else if (code == 9) Insert(pasteboard.GetStringForType(NSPasteboard.NSPasteboardTypeString) ?? "");
            else if (code == 123)
            {
                _caret = _text.LastIndexOf('\n', Math.Max(0, _caret - 1)) + 1;
                if ((flags & Shift) == 0) _anchor = _caret;
            }
        }
        else if ((flags & (Control | Option)) != 0) { }
        else if (length > 0) Insert(new string(chars, 0, (int)length));
        else if (code == 51)
        {
            if (to == from && from > 0) from--;
            _text = _text[..from] + _text[to..];
            _caret = _anchor = from;
        }
        else if (code == 123) _caret = _anchor = Math.Max(0, from - 1);
        else if (code == 124) _caret = _anchor = Math.Min(_text.Length, to + 1);
        else if (code < Us.Length && code != 10)
        {
            var hebrew = Marshal.PtrToStringUTF8(stub_language()) == "he";
            var layout = (flags & Shift) != 0 ? (hebrew ? HeShift : UsShift) : (hebrew ? He : Us);
            Insert(layout[code] == '\r' ? "\n" : layout[code].ToString());
        }
    }

    static void Insert(string s)
    {
        var (from, to) = (Math.Min(_caret, _anchor), Math.Max(_caret, _anchor));
        _text = _text[..from] + s + _text[to..];
        _caret = _anchor = from + s.Length;
    }

    static NSMenu? StatusMenu() => NSStatusBar.SystemStatusBar.Item?.Menu;

    static void OpenMenu()
    {
        if (StatusMenu() is { } menu) menu.Delegate?.MenuWillOpen(menu);
    }

    static void Print(NSMenu? menu, int depth = 0)
    {
        if (depth == 0) Console.WriteLine($"[{NSStatusBar.SystemStatusBar.Item?.Button.Title}]");
        foreach (var item in menu?.Items ?? new())
        {
            var indent = new string(' ', 2 * depth + 2);
            Console.WriteLine(item.IsSeparatorItem ? indent + "---"
                : indent + (item.State == NSCellStateValue.On ? "✓ " : "") + item.Title + (item.Enabled ? "" : "  (disabled)"));
            if (item.Submenu is { } sub) Print(sub, depth + 1);
        }
    }

    /// <summary>Opens the status menu and clicks the item at a path of titles joined by '/'.</summary>
    static void Click(string path)
    {
        OpenMenu();
        var item = Find(StatusMenu(), path);
        if (item is { Enabled: true }) item.Click();
        else Console.WriteLine($"no item to click: {path}");
    }

    static NSMenuItem? Find(NSMenu? menu, string path)
    {
        foreach (var item in menu?.Items ?? new())
        {
            if (item.IsSeparatorItem) continue;
            if (item.Title == path) return item;
            if (path.StartsWith(item.Title + "/") && Find(item.Submenu, path[(item.Title.Length + 1)..]) is { } found)
                return found;
        }
        return null;
    }
}
