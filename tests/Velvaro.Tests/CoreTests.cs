/*
 * Unit tests for the core correction logic, each calling static entry points with no shared state.
 * LayoutMapper maps a word to the physical keys that type it in one layout and renders those keys
 * in either layout. Plausibility, WordLists and IsPlausibleHebrew judge whether text reads as a
 * real word. Detector combines these into a Verdict for one typed word, LineConverter applies the
 * same idea to a whole line, and Updater compares version strings.
 */
using Velvaro.Core;

namespace Velvaro.Tests;

public class LayoutMapperTests
{
    /// <summary>
    /// Asserts that the word can be typed in `from` before rendering, so an unmappable input fails
    /// here and not as a wrong rendering; rendering in the same language gives the input back with
    /// its case kept, as "Hello" shows.
    /// </summary>
    static string Retype(string word, Lang from, Lang to)
    {
        Assert.True(LayoutMapper.TryTypeWord(word, from, out var keys));
        return to == Lang.Hebrew ? LayoutMapper.RenderHebrew(keys) : LayoutMapper.RenderEnglish(keys);
    }

    [Fact]
    public void Keys_typed_in_one_layout_read_back_in_the_other()
    {
        Assert.Equal("שלום", Retype("akuo", Lang.English, Lang.Hebrew));
        Assert.Equal("hello", Retype("יקךךם", Lang.Hebrew, Lang.English));
        Assert.Equal("world", Retype("'םרךג", Lang.Hebrew, Lang.English));
        Assert.Equal("Hello", Retype("Hello", Lang.English, Lang.English));
    }

    [Fact]
    public void A_character_of_neither_layout_cannot_be_typed()
    {
        // One character outside the layout makes the whole word untypable, even when every other
        // character maps.
        Assert.False(LayoutMapper.TryTypeWord("café", Lang.English, out _));
        Assert.False(LayoutMapper.TryTypeWord("שלוםé", Lang.Hebrew, out _));
    }

    [Fact]
    public void Final_letters_are_plausible_only_at_the_end()
    {
        Assert.True(LayoutMapper.IsPlausibleHebrew("שלום"));
        // Final forms such as ם and ך placed before the last letter make the Hebrew reading of the
        // keys for "world" and "hello" implausible.
        Assert.False(LayoutMapper.IsPlausibleHebrew("'םרךג"));
        Assert.False(LayoutMapper.IsPlausibleHebrew("יקךךם"));
    }
}

public class ModelTests
{
    [Fact]
    public void Ordinary_words_score_high_and_wrong_layout_keys_low()
    {
        Assert.All(new[] { "hello", "computer" }, w => Assert.True(Plausibility.Score(w, Lang.English) > 0.5, w));
        Assert.All(new[] { "שלום", "מחשב" }, w => Assert.True(Plausibility.Score(w, Lang.Hebrew) > 0.5, w));
        // The 0.5 and 0.2 thresholds leave a gap, so a real word and the English reading of Hebrew
        // keystrokes cannot both sit near one cut-off.
        Assert.All(new[] { "akuo", "gcusv" }, w => Assert.True(Plausibility.Score(w, Lang.English) < 0.2, w));
        Assert.Contains("computer", WordLists.English);
        Assert.Contains("שלום", WordLists.Hebrew);
    }
}

public class DetectorTests
{
    /// <summary>
    /// Defaults model a finished word followed by more text; the last argument is always Lang.Other
    /// in these tests.
    /// </summary>
    static Verdict Analyze(string word, Lang lang, bool isCorrected = false, bool isToggle = false, bool hasPostWordContext = true)
    {
        Assert.True(LayoutMapper.TryTypeWord(word, lang, out var keys));
        return Detector.Analyze(keys, lang, hasPostWordContext, isCorrected, isToggle, Lang.Other);
    }

    [Fact]
    public void A_word_typed_in_the_wrong_layout_is_fixed()
    {
        // The verdict carries both the replacement and the original key text, so the two fields
        // can be compared as a whole.
        Assert.Equal(new Verdict(FixAction.FixToHebrew, "שלום", "akuo", false), Analyze("akuo", Lang.English));
        Assert.Equal(new Verdict(FixAction.FixToEnglish, "hello", "יקךךם", false), Analyze("יקךךם", Lang.Hebrew));
    }

    [Fact]
    public void Known_words_and_addresses_are_left_alone()
    {
        Assert.Equal(Verdict.None, Analyze("hello", Lang.English));
        Assert.Equal(Verdict.None, Analyze("www.google.com", Lang.English));
    }

    [Fact]
    public void Toggle_forces_the_fix_and_a_hand_correction_blocks_it()
    {
        Assert.Equal(FixAction.FixToHebrew, Analyze("hello", Lang.English, isToggle: true).Action);
        Assert.Equal(Verdict.None, Analyze("akuo", Lang.English, isCorrected: true));
    }

    [Fact]
    public void A_word_that_may_still_grow_fixes_only_to_a_known_word_and_at_once()
    {
        Assert.True(Analyze("akuo", Lang.English, hasPostWordContext: false).Immediate);
        // With no text after the word it may still grow, so a rendering that is not a known word
        // gives no fix.
        Assert.Equal(Verdict.None, Analyze("gcusvhx", Lang.English, hasPostWordContext: false));
    }
}

public class LineConverterTests
{
    [Fact]
    public void Converts_the_words_typed_in_the_wrong_layout()
    {
        // The count is the number of words converted: 1 here, and 0 with Lang.Other when nothing
        // changes.
        Assert.Equal(new LineConverter.Result("שלום world", 1, Lang.Hebrew), LineConverter.Convert("akuo world"));
        Assert.Equal("hello world", LineConverter.Convert("יקךךם 'םרךג").Text);
        Assert.Equal(new LineConverter.Result("hello world", 0, Lang.Other), LineConverter.Convert("hello world"));
    }
}

public class UpdaterTests
{
    [Fact]
    public void Versions_compare_by_number_and_stop_at_a_suffix()
    {
        // Components compare as numbers, so 10 beats 9 where a string compare would not.
        Assert.True(Updater.CompareVersions("1.2.10", "1.2.9") > 0);
        // Parsing stops at "-beta", and the result is equal to "1.4.0".
        Assert.Equal(0, Updater.CompareVersions("1.4-beta", "1.4.0"));
    }
}
