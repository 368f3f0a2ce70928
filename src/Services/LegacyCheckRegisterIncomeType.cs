/*
 * Infers an income type for old check-register receipts that have none. Resolve returns null
 * unless the type id and donor are blank and the income id has the expected form. It also requires
 * a transaction id and a note that matches the import pattern exactly. The transaction id must
 * then equal the prefix plus the note's month and row. The receipt text picks one of three fixed
 * type names by exact match, prefix or suffix.
 */
using System.Text.RegularExpressions;

namespace CharitySync.Services;

/// <summary>
/// Restores the income type of historical check-register receipts from their
/// unchanged import note and exact reference; never overrides a selected value.
/// </summary>
internal static partial class LegacyCheckRegisterIncomeType
{
    private const string ReferencePrefix = "ZIONCHK2526-checkRegister2025-";

    internal static string? Resolve(
        string? incomeTypeId,
        string? incomeId,
        string? donorId,
        string? transactionId,
        string? notes)
    {
        if (!string.IsNullOrWhiteSpace(incomeTypeId) ||
            !string.IsNullOrWhiteSpace(donorId) ||
            !IncomeIdentity().IsMatch(incomeId ?? string.Empty) ||
            transactionId is null ||
            notes is null) return null;

        Match match = SourceNote().Match(notes);
        if (!match.Success) return null;

        string month = match.Groups["month"].Value;
        string row = match.Groups["row"].Value;
        // For a note naming March!12, the transaction id must be exactly the prefix followed by
        // March-12.
        if (!string.Equals(transactionId, $"{ReferencePrefix}{month}-{row}", StringComparison.Ordinal))
            return null;

        string receipt = match.Groups["receipt"].Value;
        if (receipt == "Bank of Odessa; Interest Income") return "Account Interest";
        // The length checks require some text beyond the fixed prefix or suffix.
        if (receipt.StartsWith("Church Rental; ", StringComparison.Ordinal) &&
            receipt.Length > "Church Rental; ".Length)
            return "Rental Income";
        if (receipt.EndsWith("; Insurance Payment", StringComparison.Ordinal) &&
            receipt.Length > "; Insurance Payment".Length)
            return "Insurance Proceeds";
        return null;
    }

    [GeneratedRegex(@"\AZIONCHK2526-INC-[0-9A-F]{24}\z", RegexOptions.CultureInvariant)]
    private static partial Regex IncomeIdentity();

    /// <summary>
    /// The whole note must match: the row has no leading zero, and the receipt has no line breaks
    /// and ends with a final period.
    /// </summary>
    [GeneratedRegex(
        @"\AHistorical bank receipt imported from checkRegister2025 (?<month>January|February|March|April|May|June|July|August|September|October|November|December)!(?<row>[1-9][0-9]*): (?<receipt>[^\r\n]+)\.\z",
        RegexOptions.CultureInvariant)]
    private static partial Regex SourceNote();
}
