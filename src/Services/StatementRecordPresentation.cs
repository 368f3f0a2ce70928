/*
 * Turns the stored description and reference text of statement records into display text by
 * removing import bookkeeping notes.
 */
using System.Text.RegularExpressions;

namespace CharitySync.Services;

public static partial class StatementRecordPresentation
{
    /// <summary>
    /// "Imported from x; original donor label: Food Bank" gives "Receipt — Food Bank", and without
    /// a label it gives the fallback. "Gift — Imported from x" gives "Gift".
    /// </summary>
    public static string Description(string value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
            return fallback;

        string cleaned = value.Trim();
        if (cleaned.StartsWith("Imported from ", StringComparison.OrdinalIgnoreCase)) {
            Match original = OriginalDonor().Match(cleaned);
            return original.Success ? $"Receipt — {original.Groups[1].Value.Trim()}" : fallback;
        }

        int within = cleaned.IndexOf(" — Imported from ", StringComparison.OrdinalIgnoreCase);
        if (within >= 0)
            return cleaned[..within].Trim();
        if (cleaned.StartsWith("Weekly cash total imported from ", StringComparison.OrdinalIgnoreCase))
            return "Weekly cash total";

        return cleaned;
    }

    public static string Reference(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "—";

        string cleaned = value.Trim();
        if (cleaned.StartsWith("Imported from ", StringComparison.OrdinalIgnoreCase)) {
            Match reference = ImportedReference().Match(cleaned);
            return reference.Success ? reference.Groups[1].Value : "—";
        }

        // GUIDs and any text longer than 24 characters are treated as internal identifiers and
        // shown as "—".
        bool unstructuredOpaqueId = Guid.TryParse(cleaned, out _) || cleaned.Length > 24;
        return unstructuredOpaqueId ? "—" : cleaned;
    }

    [GeneratedRegex("original donor label:\\s*([^;]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex OriginalDonor();

    /// <summary>
    /// Matches "reference" at the start or after a semicolon and captures up to the next semicolon.
    /// For example, "…; reference 42" gives "42", and any trailing spaces are kept.
    /// </summary>
    [GeneratedRegex("(?:^|;)\\s*reference\\s+([^;]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ImportedReference();
}
