namespace Velvaro.Core;

public static class ScriptDetect
{
    public static Lang DominantLang(string text)
    {
        if (string.IsNullOrEmpty(text)) return Lang.Other;
        var heb = 0;
        var lat = 0;
        foreach (var ch in text)
        {
            // Counts only the base Hebrew letter block; niqqud and other marks count for neither
            // script.
            if (ch is >= '\u05D0' and <= '\u05EA') heb++;
            else if (ch is >= 'a' and <= 'z' or >= 'A' and <= 'Z') lat++;
        }
        // A Latin-Hebrew tie returns English.
        if (heb == 0 && lat == 0) return Lang.Other;
        return heb > lat ? Lang.Hebrew : Lang.English;
    }
}
