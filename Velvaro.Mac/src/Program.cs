using AppKit;

namespace Velvaro.Mac;

static class Program
{
    static void Main()
    {
        NSApplication.Init();
        NSApplication.SharedApplication.Delegate = new AppDelegate();
        NSApplication.SharedApplication.Run();
    }
}
