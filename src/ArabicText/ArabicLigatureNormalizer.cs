/*
 * Replaces each single-character lam-alef ligature with its two separate letters, returning an
 * empty string for null or empty input.
 */
namespace CharitySync.ArabicText;

public static class ArabicLigatureNormalizer
{
    public static string ExpandForPdf(string? input)
    {
        if (string.IsNullOrEmpty(input))
            return string.Empty;

        return input
            .Replace("ﻻ", "لا")
            .Replace("ﻷ", "لأ")
            .Replace("ﻹ", "لإ")
            .Replace("ﻵ", "لآ")
            .Replace("ﻼ", "لا")
            .Replace("ﻸ", "لأ")
            .Replace("ﻺ", "لإ");
    }
}
