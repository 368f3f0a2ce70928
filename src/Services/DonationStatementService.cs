/*
 * Immutable records for a yearly donation statement report, where each recipient recomputes its
 * totals from its own lines on every access.
 */
namespace CharitySync.Services;

public sealed record DonationStatementRecipient(
    string Key,
    string Name,
    string Members,
    IReadOnlyList<string> MemberIds,
    IReadOnlyList<DonationStatementLine> Lines,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Only lines that are neither in-kind nor refunds count, so in-kind gifts never raise this
    /// total.
    /// </summary>
    public decimal RecordedMonetaryTotal => Lines.Where(line => !line.IsInKind && !line.IsRefund).Sum(line => line.Amount);
    /// <summary>
    /// The sum is negated, so a refund line of -25 yields 25, and the net total becomes the
    /// recorded total minus 25.
    /// </summary>
    public decimal RefundTotal => -Lines.Where(line => line.IsRefund).Sum(line => line.Amount);
    public decimal NetRecordedMonetaryTotal => RecordedMonetaryTotal - RefundTotal;
    /// <summary>
    /// In-kind lines are counted rather than summed.
    /// </summary>
    public int InKindCount => Lines.Count(line => line.IsInKind);
}

public sealed record DonationStatementReport(
    string OrganizationName,
    string OrganizationLocation,
    int Year,
    bool GroupByHousehold,
    IReadOnlyList<DonationStatementRecipient> Recipients,
    IReadOnlyList<string> Warnings,
    int UnassignedDonationCount,
    decimal UnassignedDonationTotal,
    string AcknowledgmentText);

public sealed record DonationStatementLine(
    DateTime Date,
    string Contributor,
    string Reference,
    string Fund,
    string Method,
    decimal Amount,
    bool IsInKind = false,
    string? InKindDescription = null,
    bool IsRefund = false);
