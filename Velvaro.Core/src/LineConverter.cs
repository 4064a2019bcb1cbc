using System.Text;

namespace Velvaro.Core;

public static class LineConverter
{
    /// <summary>
    /// Converts a highlighted span of text (`line`) that may span multiple
    /// lines, paragraphs, or even contain some words in one script and others
    /// in another. Splits on whitespace preserving separators, then treats
    /// each word individually, so it can rescue the common real-world case of
    /// one wrongly-typed word in the middle of an otherwise correct sentence.
    /// </summary>
    public static Result Convert(string line)
    {
        // Null or empty input comes back as is with zero changes and no dominant script.
        if (string.IsNullOrEmpty(line)) return new Result(line, 0, Lang.Other);

        var parts = SplitKeepSeparators(line);

        // First pass: run per-word detection and count which direction each
        // fixed word went. The majority decides the dominant script; on a tie,
        // fall back to the script tally below.
        var heCount = 0; var enCount = 0;
        foreach (var p in parts)
        {
            if (p.IsSeparator) continue;
            // Each word is judged alone here, with no recent-language context, so earlier words do
            // not sway later ones.
            var (_, lang, wasChanged) = TryConvertWord(p.Text, Lang.Other);
            if (wasChanged)
            {
                if (lang == Lang.Hebrew) heCount++;
                else if (lang == Lang.English) enCount++;
            }
        }
        // A tie, including zero fixes on both sides, yields Other and falls through to the script
        // tally.
        var dominant = heCount > enCount ? Lang.Hebrew : enCount > heCount ? Lang.English : Lang.Other;

        if (dominant == Lang.Other)
        {
            // No direction won the per-word vote. Count words by their script instead.
            var heByScript = 0; var enByScript = 0;
            foreach (var p in parts)
            {
                if (p.IsSeparator) continue;
                var d = ScriptDetect.DominantLang(p.Text);
                if (d == Lang.Hebrew) heByScript++; else if (d == Lang.English) enByScript++;
            }
            // When both scripts appear, a tie goes to Hebrew.
            if (heByScript > 0 && enByScript > 0)
            {
                // Mixed layout input: the line already contains both scripts.
                dominant = heByScript >= enByScript ? Lang.Hebrew : Lang.English;
            }
            else if (heByScript + enByScript > 0)
            {
                // Only one script present: flip every word into the other layout
                // and keep the flip only if it scores as more plausible overall.
                var from = heByScript > 0 ? Lang.Hebrew : Lang.English;
                var to = from == Lang.Hebrew ? Lang.English : Lang.Hebrew;
                double inPlausSum = 0, outPlausSum = 0; var convertibleWords = 0;
                foreach (var p in parts)
                {
                    if (p.IsSeparator) continue;
                    // Every non-separator word counts, even one that cannot be typed, so such
                    // words add their input score but nothing to the output sum and drag the
                    // average down.
                    convertibleWords++;
                    inPlausSum += Plausibility.Score(p.Text, from);
                    if (LayoutMapper.TryTypeWord(p.Text, from, out var ks))
                    {
                        var o = to == Lang.Hebrew ? LayoutMapper.RenderHebrew(ks) : LayoutMapper.RenderEnglish(ks);
                        outPlausSum += Plausibility.Score(o, to);
                    }
                }
                // The flip needs a higher total and an average of at least 0.35 per word; for
                // example, three words with an output sum of 1.2 average 0.4 and pass.
                if (convertibleWords > 0 && outPlausSum > inPlausSum && outPlausSum / convertibleWords >= 0.35)
                    return RawFlip(parts, from, to);
                return new Result(line, 0, Lang.Other);
            }
        }

        // Reached when the tally found no Hebrew or Latin letters at all.
        if (dominant == Lang.Other) return new Result(line, 0, Lang.Other);

        // Swap pass: words already in the dominant script are left alone; the
        // rest are remapped into the dominant layout when the result looks right.
        var changed = 0;
        // Separators are copied verbatim, so spacing and line breaks survive the rewrite.
        var sb = new StringBuilder(line.Length);
        foreach (var p in parts)
        {
            if (p.IsSeparator) { sb.Append(p.Text); continue; }
            var (fixedWord, didChange) = ConvertToDominant(p.Text, dominant);
            sb.Append(fixedWord);
            if (didChange) changed++;
        }
        return new Result(sb.ToString(), changed, dominant);
    }

    /// <summary>
    /// Decides how to rewrite a foreign-script word in a line where the
    /// dominant script has already been decided: map keys → render in the
    /// dominant layout, and accept only if the result (in dominant script) is
    /// a known word, a URL, or plausible as its own thing. This is the
    /// deterministic counterpart to a full Analyze() call.
    /// </summary>
    private static (string Word, bool Changed) ConvertToDominant(string word, Lang dominant)
    {
        var wordLang = ScriptDetect.DominantLang(word);
        // Words with no letters or already in the dominant script are never touched.
        if (wordLang == Lang.Other || wordLang == dominant) return (word, false);
        if (!LayoutMapper.TryTypeWord(word, wordLang, out var ks)) return (word, false);
        var rendered = dominant == Lang.Hebrew ? LayoutMapper.RenderHebrew(ks) : LayoutMapper.RenderEnglish(ks);
        var looksRight = dominant == Lang.Hebrew
            ? WordLists.Hebrew.Contains(rendered)
            : WordLists.English.Contains(rendered) || WordLists.LooksLikeUrl(rendered.ToLowerInvariant());
        // Word lists and URLs accept regardless of score; otherwise the rendered word must reach
        // 0.4.
        if (looksRight || Plausibility.Score(rendered, dominant) >= 0.4)
            return (rendered, true);
        return (word, false);
    }

    /// <summary>
    /// Flips every word in the line's keys and renders in the opposite layout,
    /// no per-word plausibility deciding (we already know the whole line is
    /// intended to be in one script; partial rewrites would leave a mixed
    /// result). Used when the line is all in one script and the flipped line
    /// scores as more plausible than the original.
    /// </summary>
    private static Result RawFlip(List<Part> parts, Lang from, Lang to)
    {
        var sb = new StringBuilder();
        var changed = 0;
        foreach (var p in parts)
        {
            if (p.IsSeparator) { sb.Append(p.Text); continue; }
            if (LayoutMapper.TryTypeWord(p.Text, from, out var ks))
            {
                var rendered = to == Lang.Hebrew ? LayoutMapper.RenderHebrew(ks) : LayoutMapper.RenderEnglish(ks);
                sb.Append(rendered);
                // A word that renders to itself is not counted as a change.
                if (rendered != p.Text) changed++;
                continue;
            }
            // Words that cannot be typed in the source layout are kept unchanged.
            sb.Append(p.Text);
        }
        return new Result(sb.ToString(), changed, to);
    }

    /// <summary>
    /// Tries to fix a single word the way the normal detector would. Returns
    /// (converted, recentLang-after, wasChanged). Words the detector can't
    /// classify with confidence come back unchanged.
    /// </summary>
    private static (string Word, Lang RecentLang, bool Changed) TryConvertWord(string word, Lang recentLang)
    {
        var lang = ScriptDetect.DominantLang(word);
        // Letterless words report Other so they are left out of the per-word vote.
        if (lang == Lang.Other) return (word, Lang.Other, false);
        if (!LayoutMapper.TryTypeWord(word, lang, out var ks)) return (word, Lang.Other, false);
        var v = Detector.Analyze(ks, lang, hasPostWordContext: true, isCorrected: false, isToggle: false, recentLang: recentLang);
        // A None verdict still reports the word's script but counts as unchanged, so it casts no
        // vote.
        if (v.Action == FixAction.None) return (word, lang, false);
        var newLang = v.Action == FixAction.FixToEnglish ? Lang.English : Lang.Hebrew;
        return (v.CorrectedText, newLang, true);
    }

    /// <summary>Split <paramref name="line"/> into runs of non-whitespace and runs of whitespace, in order.</summary>
    private static List<Part> SplitKeepSeparators(string line)
    {
        var parts = new List<Part>();
        int i = 0;
        while (i < line.Length)
        {
            // Each part is a maximal run of all-whitespace or all-non-whitespace characters, so
            // parts alternate.
            var isWs = char.IsWhiteSpace(line[i]);
            var j = i;
            while (j < line.Length && char.IsWhiteSpace(line[j]) == isWs) j++;
            parts.Add(new Part(line[i..j], isWs));
            i = j;
        }
        return parts;
    }

    // ------------------------------------------------------------------
    // Value types
    // ------------------------------------------------------------------

    public readonly record struct Result(string Text, int Changed, Lang Dominant);

    private readonly record struct Part(string Text, bool IsSeparator);
}
