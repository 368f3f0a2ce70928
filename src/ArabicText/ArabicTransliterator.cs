/*
 * Converts Arabic text to Latin letters one character at a time using a fixed letter table,
 * dropping vowel marks and whitespace and keeping any other character unchanged.
 */
using System.Text;

namespace CharitySync.ArabicText;

public static class ArabicTransliterator
{
    /// <summary>
    /// Several letters share one output, so the result cannot be reversed; for example, hamza forms
    /// and ain all become an apostrophe.
    /// </summary>
    private static readonly Dictionary<char, string> LetterMap = new()
    {
        ['ا'] = "a", ['أ'] = "a", ['إ'] = "i", ['آ'] = "aa", ['ء'] = "'",
        ['ب'] = "b", ['ت'] = "t", ['ث'] = "th", ['ج'] = "j", ['ح'] = "h",
        ['خ'] = "kh", ['د'] = "d", ['ذ'] = "dh", ['ر'] = "r", ['ز'] = "z",
        ['س'] = "s", ['ش'] = "sh", ['ص'] = "s", ['ض'] = "d", ['ط'] = "t",
        ['ظ'] = "z", ['ع'] = "'", ['غ'] = "gh", ['ف'] = "f", ['ق'] = "q",
        ['ك'] = "k", ['ل'] = "l", ['م'] = "m", ['ن'] = "n", ['ه'] = "h",
        ['و'] = "w", ['ي'] = "y", ['ى'] = "a", ['ؤ'] = "'", ['ئ'] = "'",
        ['ة'] = "h", ['ٱ'] = "a"
    };

    public static string TransliterateToLatin(string? arabicName)
    {
        if (string.IsNullOrWhiteSpace(arabicName))
            return string.Empty;

        var sb = new StringBuilder();
        // For example, meem, hah, meem, dal, space, ain, lam, yeh becomes mhmd'ly.
        foreach (var ch in arabicName)
        {
            if (LetterMap.TryGetValue(ch, out var latin))
                sb.Append(latin);
            else if (!IsDiacritic(ch) && !char.IsWhiteSpace(ch))
                sb.Append(ch);
        }

        return sb.ToString();
    }

    /// <summary>
    /// The marks U+064B to U+0652 plus U+0670 are the ones dropped.
    /// </summary>
    private static bool IsDiacritic(char ch) =>
        ch is >= '\u064B' and <= '\u0652' or '\u0670';
}
