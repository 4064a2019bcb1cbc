namespace Velvaro.Core;

/// <summary>
/// Scores how word-like a string is, as English and as Hebrew, each on a [0,1] scale.
/// Character-ngram model (<see cref="NgramModel"/>) trained on both languages — the
/// primary gate. See <see cref="Score"/>.
/// </summary>
public static class Plausibility
{
    /// <summary>
    /// Plausibility of <paramref name="word"/> (already mapped into
    /// <paramref name="lang"/>'s letters) as an ordinary word of that language,
    /// from the character n-gram model on a [0,1] scale. As English, anything but
    /// Latin letters and digits scores <c>0</c>; as Hebrew,
    /// <see cref="LayoutMapper.IsPlausibleHebrew"/> runs as a hard gate first.
    /// Any other language scores <c>0</c>.
    /// </summary>
    public static double Score(string word, Lang lang) => lang switch
    {
        Lang.English => ScoreEnglish(word.ToLowerInvariant()),
        Lang.Hebrew => ScoreHebrew(word),
        _ => 0,
    };

    private static double ScoreEnglish(string s)
    {
        // An empty string scores zero rather than reaching the model.
        if (s.Length == 0) return 0;
        // Runs after lowercasing, so uppercase Latin letters pass this check.
        foreach (var ch in s)
            if (ch is < 'a' or > 'z' && !char.IsDigit(ch)) return 0; // punctuation/niqqud/symbols aren't Latin words
        return NgramModel.English.Score01(s);
    }

    private static double ScoreHebrew(string s) =>
        LayoutMapper.IsPlausibleHebrew(s) ? NgramModel.Hebrew.Score01(s) : 0;
}
