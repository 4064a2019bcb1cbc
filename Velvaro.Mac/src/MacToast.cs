using System;
using Foundation;

namespace Velvaro.Mac;

/// <summary>A short-lived notification: a click on it runs its action, and it goes away by
/// itself. A new toast replaces the one on screen.</summary>
internal static class MacToast
{
    static readonly NSUserNotificationCenter Center = NSUserNotificationCenter.DefaultUserNotificationCenter;
    static NSUserNotification? _current;
    static Action? _onClick;

    static MacToast() =>
        Center.DidActivateNotification += (_, e) => { if (e.Notification == _current) _onClick?.Invoke(); };

    public static void Show(string title, string body) => Show(title, body, null, 5);

    public static void Show(string title, string body, Action? onClick, double seconds)
    {
        if (_current is not null) Center.RemoveDeliveredNotification(_current);
        var n = new NSUserNotification { Title = title, InformativeText = body };
        (_current, _onClick) = (n, onClick);
        Center.DeliverNotification(n);
        NSTimer.CreateScheduledTimer(TimeSpan.FromSeconds(seconds), _ =>
        {
            Center.RemoveDeliveredNotification(n);
            if (_current == n) (_current, _onClick) = (null, null);
        });
    }
}
