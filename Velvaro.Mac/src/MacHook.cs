using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AppKit;
using Foundation;
using Velvaro.Core;

namespace Velvaro.Mac;

/// <summary>
/// The keyboard hook: a CoreGraphics event tap that follows the word being typed in any app,
/// retypes it in the other layout when <see cref="Detector"/> says it was typed in the wrong
/// one, and switches the input source. ⌘P undoes the last fix, or converts the highlighted
/// text (or the current line) with <see cref="LineConverter"/>.
/// </summary>
internal sealed class MacHook : IDisposable
{
    // The character each key gives on the US layout, by macOS key code ('\0': not a typing key).
    const string UsKeys = "asdfhgzxcv\0bqweryt123465=97-80]ou[ip\rlj'k;\\,/nm.\t `";
    const ushort KeyA = 0, KeyC = 8, KeyV = 9, KeyP = 35, KeyDelete = 51, KeyLeft = 123;
    const ulong FlagShift = 0x20000, FlagControl = 0x40000, FlagOption = 0x80000, FlagCommand = 0x100000;

    readonly Settings _settings;
    readonly Interop.CGEventTapCallBack _callback; // held so the tap's callback is not collected
    readonly List<KeyStroke> _word = new();
    IntPtr _tap, _source;
    bool _corrected;
    Lang _recentLang = Lang.Other;
    /// <summary>The last auto-fix and the flags of its word-ending key, until the next key.</summary>
    (FixRequest Fix, ulong Flags)? _lastFix;

    public bool Active => _tap != IntPtr.Zero;
    public string? Error { get; }
    public string LastApp { get; private set; } = "";
    public event Action<string, string>? Fixed;

    public MacHook(Settings settings)
    {
        _settings = settings;
        _callback = OnKeyDown;
        NSWorkspace.Notifications.ObserveDidActivateApplication((_, e) => OnAppActivated(e.Application.LocalizedName ?? ""));
        _tap = Interop.CGEventTapCreate(Interop.kCGSessionEventTap, Interop.kCGHeadInsertEventTap,
            Interop.kCGEventTapOptionDefault, 1UL << Interop.kCGEventKeyDown, _callback, IntPtr.Zero);
        if (_tap == IntPtr.Zero)
        {
            Error = "Could not create the keyboard event tap: Velvaro needs Accessibility and Input Monitoring access.";
            return;
        }
        _source = Interop.CFMachPortCreateRunLoopSource(IntPtr.Zero, _tap, 0);
        Interop.CFRunLoopAddSource(Interop.CFRunLoopGetMain(), _source, Interop.kCFRunLoopCommonModes);
        Interop.CGEventTapEnable(_tap, true);
    }

    IntPtr OnKeyDown(IntPtr proxy, uint type, IntPtr ev, IntPtr userInfo)
    {
        if (type != Interop.kCGEventKeyDown) return ev;
        var code = (ushort)Interop.CGEventGetIntegerValueField(ev, Interop.kCGKeyboardEventKeycode);
        var flags = Interop.CGEventGetFlags(ev);
        LastApp = NSWorkspace.SharedWorkspace.FrontmostApplication?.LocalizedName ?? "";
        if (code == KeyP && (flags & FlagCommand) != 0)
        {
            ManualConvertOrUndo();
            return IntPtr.Zero;
        }
        _lastFix = null;
        var ch = code < UsKeys.Length ? UsKeys[code] : '\0';
        if ((flags & (FlagCommand | FlagControl | FlagOption)) != 0 || ch == '\0')
        {
            if (code == KeyDelete) { if (_word.Count > 0) _word.RemoveAt(_word.Count - 1); _corrected = true; }
            else Reset();
            return ev;
        }
        var shift = (flags & FlagShift) != 0;
        if (!char.IsWhiteSpace(ch) && LayoutMapper.TryTypeWord(ch.ToString(), Lang.English, out var keys))
        {
            var key = keys[0] with { Shift = shift };
            if (!EndsWord(key)) { _word.Add(key); return ev; }
            return OnWordEnd(ev, key.Vk, flags);
        }
        return OnWordEnd(ev, ch == ' ' ? 0x20 : ch == '\r' ? 0x0D : 0x09, flags);
    }

    /// <summary>A key that types punctuation in both layouts ends the word.</summary>
    static bool EndsWord(KeyStroke key) =>
        IsMark(LayoutMapper.RenderEnglish(new[] { key })) && IsMark(LayoutMapper.RenderHebrew(new[] { key }));

    static bool IsMark(string s) => s.Length == 1 && (char.IsPunctuation(s[0]) || char.IsSymbol(s[0]));

    IntPtr OnWordEnd(IntPtr ev, int endVk, ulong flags)
    {
        var keys = _word.ToList();
        var corrected = _corrected;
        Reset();
        var lang = CurrentLang();
        var policy = _settings.PolicyFor(LastApp);
        if (keys.Count == 0 || !_settings.Enabled || !_settings.AutoFix || policy == AppPolicy.Disabled) return ev;
        var v = Detector.Analyze(keys, lang, hasPostWordContext: true, corrected, isToggle: false, recentLang: _recentLang);
        var target = v.Action == FixAction.FixToEnglish ? Lang.English : Lang.Hebrew;
        if (v.Action == FixAction.None || (policy == AppPolicy.EnglishOnly && target != Lang.English)
            || _settings.ProtectedWords.Contains(v.ShownText, StringComparer.OrdinalIgnoreCase))
        {
            _recentLang = lang;
            return ev;
        }
        _recentLang = target;
        var fix = new FixRequest(v.ShownText.Length, v.CorrectedText, target, v.ShownText, endVk);
        Apply(fix, flags);
        _lastFix = (fix, flags);
        _settings.CorrectionsMade++;
        Fixed?.Invoke(v.ShownText, v.CorrectedText);
        // The word-ending key was taken here and is sent again by Apply, after the text.
        return IntPtr.Zero;
    }

    /// <summary>Right after an auto-fix, undoes it; otherwise converts the highlighted text, or
    /// the current line when nothing is highlighted.</summary>
    public void ManualConvertOrUndo()
    {
        if (_lastFix is { } last)
        {
            _lastFix = null;
            var fix = last.Fix;
            Apply(new FixRequest(fix.Text.Length + 1, fix.ShownText,
                fix.TargetLayout == Lang.Hebrew ? Lang.English : Lang.Hebrew, fix.Text, fix.ResendVk), last.Flags);
            if (!_settings.ProtectedWords.Contains(fix.ShownText, StringComparer.OrdinalIgnoreCase))
                _settings.ProtectedWords.Add(fix.ShownText);
            _settings.Save();
            return;
        }
        Reset();
        var pasteboard = NSPasteboard.GeneralPasteboard;
        var type = NSPasteboard.NSPasteboardTypeString;
        var saved = pasteboard.GetStringForType(type);
        var before = pasteboard.ChangeCount;
        Post(KeyC, FlagCommand);
        After(150, () =>
        {
            // Nothing was highlighted, so nothing was copied: take the line up to the caret.
            if (pasteboard.ChangeCount == before) { Post(KeyLeft, FlagCommand | FlagShift); Post(KeyC, FlagCommand); }
            After(150, () =>
            {
                if (pasteboard.ChangeCount == before) return;
                var result = LineConverter.Convert(pasteboard.GetStringForType(type) ?? "");
                if (result.Changed > 0)
                {
                    pasteboard.ClearContents();
                    pasteboard.SetStringForType(result.Text, type);
                    Post(KeyV, FlagCommand);
                }
                if (result.Dominant != Lang.Other) Select(result.Dominant);
                After(300, () =>
                {
                    pasteboard.ClearContents();
                    if (saved is not null) pasteboard.SetStringForType(saved, type);
                });
            });
        });
    }

    void OnAppActivated(string app)
    {
        Reset();
        _lastFix = null;
        if (_settings.Enabled && _settings.ProactiveSwitch && _settings.PolicyFor(app) == AppPolicy.EnglishOnly)
            Select(Lang.English);
    }

    void Reset()
    {
        _word.Clear();
        _corrected = false;
    }

    /// <summary>Deletes, types the text, switches the input source, then sends the word-ending key
    /// again, which the new source types.</summary>
    static void Apply(FixRequest fix, ulong flags)
    {
        for (var i = 0; i < fix.DeleteCount; i++) Post(KeyDelete, 0);
        Post(KeyA, 0, fix.Text);
        Select(fix.TargetLayout);
        if (fix.ResendVk is int vk)
            Post((ushort)UsKeys.IndexOf(vk switch { 0x0D => '\r', 0x09 => '\t', _ => LayoutMapper.RenderEnglish(new[] { new KeyStroke(vk, false) })[0] }),
                flags);
    }

    static void Post(ushort code, ulong flags, string? text = null)
    {
        foreach (var down in new[] { true, false })
        {
            var ev = Interop.CGEventCreateKeyboardEvent(IntPtr.Zero, code, down);
            Interop.CGEventSetFlags(ev, flags);
            if (text is not null) Interop.CGEventKeyboardSetUnicodeString(ev, (nuint)text.Length, text);
            Interop.CGEventPost(Interop.kCGAnnotatedSessionEventTap, ev);
            Interop.CFRelease(ev);
        }
    }

    static void After(int ms, Action action) => NSTimer.CreateScheduledTimer(TimeSpan.FromMilliseconds(ms), _ => action());

    static Lang CurrentLang()
    {
        var source = Interop.TISCopyCurrentKeyboardInputSource();
        var languages = Interop.TISGetInputSourceProperty(source, Interop.kTISPropertyInputSourceLanguages);
        var first = "";
        var buffer = new byte[64];
        if (languages != IntPtr.Zero && Interop.CFArrayGetCount(languages) > 0
            && Interop.CFStringGetCString(Interop.CFArrayGetValueAtIndex(languages, 0), buffer, buffer.Length, Interop.kCFStringEncodingUTF8))
            first = Encoding.UTF8.GetString(buffer, 0, Array.IndexOf(buffer, (byte)0));
        Interop.CFRelease(source);
        return first.StartsWith("he") ? Lang.Hebrew : first.StartsWith("en") ? Lang.English : Lang.Other;
    }

    static void Select(Lang lang)
    {
        var code = Interop.CFStringCreateWithCString(IntPtr.Zero, lang == Lang.Hebrew ? "he" : "en", Interop.kCFStringEncodingUTF8);
        var source = Interop.TISCopyInputSourceForLanguage(code);
        if (source != IntPtr.Zero) { Interop.TISSelectInputSource(source); Interop.CFRelease(source); }
        Interop.CFRelease(code);
    }

    public void Dispose()
    {
        if (_tap == IntPtr.Zero) return;
        Interop.CGEventTapEnable(_tap, false);
        Interop.CFMachPortInvalidate(_tap);
        Interop.CFRelease(_source);
        Interop.CFRelease(_tap);
        _tap = IntPtr.Zero;
    }
}
