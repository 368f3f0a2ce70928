using CharitySync.Data.Entities;

namespace CharitySync.Services;

/// <summary>
/// Report shape for one household: per-contributor summaries, finer breakdown rows and a grand
/// total. The record does not check that GrandTotal equals the sum of the breakdown totals.
/// </summary>
public sealed record HouseholdDonationReport(
    IReadOnlyList<ContributorDonationSummary> Summaries,
    IReadOnlyList<ContributorDonationBreakdown> Breakdowns,
    decimal GrandTotal);

/// <summary>
/// One row per contributor, income type, fund and payment method combination. ContributorKey is
/// kept apart from the display name Contributor.
/// </summary>
public sealed record ContributorDonationBreakdown(
    string ContributorKey,
    string Contributor,
    string Members,
    string IncomeType,
    string Fund,
    string PaymentMethod,
    decimal Total);

/// <summary>
/// Identifies the household that the current user's giving view is scoped to,
/// plus the household-level access the user has been granted.
/// </summary>
/// <param name="HouseholdName">Display name shown to the user.</param>
/// <param name="MemberIds">Every personId attached to this household.</param>
/// <param name="GrantedAccess">
/// Access level granted to the current user for other members' gifts.
/// Defaults to <see cref="HouseholdGivingAccessLevel.OwnOnly"/>.
/// </param>
public sealed record HouseholdDonationScope(
    string HouseholdName,
    IReadOnlyList<string> MemberIds,
    HouseholdGivingAccessLevel GrantedAccess = HouseholdGivingAccessLevel.OwnOnly);
