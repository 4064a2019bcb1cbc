using System;
using System.IO;

namespace Velvaro.Mac;

/// <summary>The app's log, ~/Library/Logs/Velvaro.log: one time-stamped line an entry.</summary>
internal static class Log
{
    static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Logs", "Velvaro.log");

    public static void Line(string text)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}\n");
        }
        catch { }
    }
}
