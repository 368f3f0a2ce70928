/*
 * Immutable records describe a bank statement import, with its rows, and which source columns
 * supply each statement field.
 */
namespace CharitySync.Services;

public sealed record BankStatementImportDocument(
    string ProfileName,
    string FileFingerprint,
    IReadOnlyList<BankStatementImportRow> Rows)
{
    /// <summary>
    /// Optional; set through an object initializer, since it is not a constructor parameter.
    /// </summary>
    public string? AccountSuffix { get; init; }
}

public sealed record BankStatementColumnMapping(
    string DateColumn,
    string DescriptionColumn,
    string AmountColumn,
    string CreditColumn,
    string DebitColumn,
    string BalanceColumn);
