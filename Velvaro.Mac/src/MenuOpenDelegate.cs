using AppKit;

namespace Velvaro.Mac;

/// <summary>NSMenuDelegate whose MenuWillOpen fires a callback — used to
/// refresh the per-app submenu (live app name + rules) every time the status
/// menu opens.</summary>
internal sealed class MenuOpenDelegate : NSMenuDelegate
{
    readonly System.Action _onOpen;
    public MenuOpenDelegate(System.Action onOpen) => _onOpen = onOpen;

    /// <summary>
    /// Fires on every open of the status menu, so the callback must be cheap and safe to run
    /// repeatedly.
    /// </summary>
    public override void MenuWillOpen(NSMenu menu) => _onOpen();
}
