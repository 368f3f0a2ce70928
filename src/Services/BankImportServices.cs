/*
 * Recognizes check numbers in bank statement descriptions and in ledger description and memo text,
 * and decides whether a bank row may pair with a ledger entry. A bank description must consist
 * solely of a check reference, while ledger text is searched anywhere. CanMatch allows a five-day
 * window either way when no check number is involved, and for checks requires one agreeing number
 * and clearing within 0 to 180 days. BankStatementImportRow exposes the parsed bank check number.
 */
using System.Text.RegularExpressions;

namespace CharitySync.Services;

internal static partial class BankCheckReference
{
    public const int MaximumCheckClearingDays = 180;

    /// <summary>
    /// Anchored to the whole trimmed description and requiring '#', so "CHECK #42" matches but
    /// "CHECK 42" and "CHECK #42 FEE" do not.
    /// </summary>
    [GeneratedRegex(@"^(?:CK|CHECK)\s*#\s*([0-9]{1,12})$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex BankCheckPattern();

    /// <summary>
    /// The lookahead stops a prefix of a longer number from matching: "CHECK 1234567890123" has 13
    /// digits and yields no match.
    /// </summary>
    [GeneratedRegex(@"\b(?:CHECK\s*#?\s*|CK\s*#\s*|REFERENCE\s+)([0-9]{1,12})(?![0-9])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LedgerCheckPattern();

    public static string? TryGetBankCheckNumber(string description)
    {
        Match match = BankCheckPattern().Match(description?.Trim() ?? string.Empty);
        return match.Success ? match.Groups[1].Value : null;
    }

    public static bool MatchesRecordedCheck(
        string bankDescription,
        string ledgerDescription,
        string ledgerMemo)
    {
        string? bankCheckNumber = TryGetBankCheckNumber(bankDescription);
        string[] recordedNumbers = RecordedNumbers(ledgerDescription, ledgerMemo);
        // Exactly one distinct recorded number is required, so a ledger entry citing two different
        // checks never matches.
        return bankCheckNumber is not null
            && recordedNumbers.Length == 1
            && recordedNumbers[0] == bankCheckNumber;
    }

    public static bool CanMatch(
        string bankDescription,
        DateTime transactionDate,
        DateTime bankDate,
        string ledgerDescription,
        string ledgerMemo)
    {
        // Positive when the bank posted after the ledger date, negative when before.
        int postingDelayDays = (bankDate.Date - transactionDate.Date).Days;
        string? bankCheckNumber = TryGetBankCheckNumber(bankDescription);
        if (bankCheckNumber is null)
        {
            return Math.Abs(postingDelayDays) <= 5;
        }

        string[] recordedNumbers = RecordedNumbers(ledgerDescription, ledgerMemo);
        if (recordedNumbers.Length == 0)
        {
            // A ledger entry with no recorded number falls back to the ordinary five-day window.
            return Math.Abs(postingDelayDays) <= 5;
        }

        // Example: a ledger entry on 1 March recording 101 and a bank row "CK #101" on 15 June
        // give 106 days and match; a bank date before the ledger date never matches.
        return recordedNumbers.Length == 1 &&
               recordedNumbers[0] == bankCheckNumber &&
               postingDelayDays is >= 0 and <= MaximumCheckClearingDays;
    }

    private static string[] RecordedNumbers(string description, string memo)
    {
        // Distinct makes a number repeated in both description and memo count once.
        return [.. LedgerCheckPattern()
            .Matches(description + "\n" + memo)
            .Select(match => match.Groups[1].Value)
            .Distinct(StringComparer.Ordinal)];
    }
}

public sealed record BankStatementImportRow(
    int RowNumber,
    DateTime TransactionDate,
    string Description,
    decimal Amount,
    decimal? Balance)
{
    public bool HasBalanceDiscrepancy { get; init; }

    public string? CheckReference => BankCheckReference.TryGetBankCheckNumber(Description);
}
