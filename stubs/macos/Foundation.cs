// Stand-in for the Foundation types that Velvaro.Mac calls; not macOS. Main-thread work and
// timers run in Host's loop, and notifications (toasts) are printed.
using System;
using System.Collections.Generic;

namespace Foundation;

public class NSObject
{
    public void BeginInvokeOnMainThread(Action action) => Host.MainQueue.Enqueue(action);
}

public class NSNotification : NSObject { }

public sealed class NSUrl(string url) : NSObject
{
    public override string ToString() => url;
}

public sealed class NSTimer : NSObject
{
    internal DateTime Due;
    internal TimeSpan? Repeat;
    internal Action<NSTimer> Fire = null!;

    public static NSTimer CreateScheduledTimer(TimeSpan after, Action<NSTimer> fire) => Schedule(after, null, fire);

    public static NSTimer CreateRepeatingScheduledTimer(TimeSpan every, Action<NSTimer> fire) => Schedule(every, every, fire);

    /// <summary>
    /// A timer fires only when Host pumps its queue between commands or during a wait, and it
    /// cannot be invalidated, unlike Foundation's NSTimer.
    /// </summary>
    static NSTimer Schedule(TimeSpan after, TimeSpan? repeat, Action<NSTimer> fire)
    {
        var t = new NSTimer { Due = DateTime.UtcNow + after, Repeat = repeat, Fire = fire };
        Host.Timers.Add(t);
        return t;
    }
}

public sealed class NSUserNotification : NSObject
{
    public string Title { get; set; } = "";
    public string InformativeText { get; set; } = "";
}

public sealed class UNCDidActivateNotificationEventArgs(NSUserNotification notification) : EventArgs
{
    public NSUserNotification Notification { get; } = notification;
}

public sealed class NSUserNotificationCenter : NSObject
{
    public static NSUserNotificationCenter DefaultUserNotificationCenter { get; } = new();
    internal readonly List<NSUserNotification> Delivered = new();
    public event EventHandler<UNCDidActivateNotificationEventArgs>? DidActivateNotification;

    public void DeliverNotification(NSUserNotification n)
    {
        Delivered.Add(n);
        Console.WriteLine($"toast: {n.Title} | {n.InformativeText}");
    }

    public void RemoveDeliveredNotification(NSUserNotification n)
    {
        if (Delivered.Remove(n)) Console.WriteLine($"toast gone: {n.Title}");
    }

    internal void Click(NSUserNotification n) => DidActivateNotification?.Invoke(this, new(n));
}
