/*
 * Builds a donation report for one organization over a date range, and works out whose giving a
 * member may see. BuildAsync loads approved memberships, households, incomes, income type names,
 * fund names and member names through one short-lived context; most lookups are narrowed by ids
 * collected from earlier results. It then drops non-donation income, maps each remaining gift to a
 * contributor (household, member, former donor or anonymous) and produces per-contributor totals
 * plus a breakdown by income type, fund and payment method. ResolveScopeAsync falls back to the
 * caller's own id whenever any household condition fails.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

/// <summary>
/// Each method creates and disposes its own context from the factory, so the service holds no
/// per-request state between calls.
/// </summary>
public sealed class HouseholdDonationReportService(
    IDbContextFactory<CharitySyncDbContext> factory) : IHouseholdDonationReportService
{
    /// <summary>
    /// Both range bounds are treated as whole calendar days, and any time part is dropped.
    /// </summary>
    public async Task<HouseholdDonationReport> BuildAsync(
        string organizationId,
        DateTime from,
        DateTime to,
        bool groupByHousehold,
        CancellationToken cancellationToken = default)
    {
        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        // Only approved, non-deleted memberships count as current members. This list drives
        // household grouping and the split between member and former rows.
        var memberships = await db.OrganizationMemberships.AsNoTracking()
            .Where(item => item.OrganizationId == organizationId
                && item.Status == OrganizationMembershipStatus.Approved
                && !item.IsDeleted)
            .Select(item => new { item.MemberId, item.HouseholdId })
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // Members without a household are skipped, and Distinct keeps the id list sent to the
        // database short.
        var householdIds = memberships
            .Where(item => item.HouseholdId != null)
            .Select(item => item.HouseholdId)
            .Distinct()
            .ToList();

        var households = await db.Households.AsNoTracking()
            .Where(item => householdIds.Contains(item.HouseholdId))
            .ToDictionaryAsync(item => item.HouseholdId, item => item.Name, cancellationToken)
            .ConfigureAwait(false);

        var rangeStart = from.Date;
        // The end is exclusive at the next midnight, so a to value at 15:00 on day D becomes 00:00
        // on day D+1 and includes all of day D.
        var endExclusive = to.Date.AddDays(1);

        // Filled as a side effect of the details projection below, keyed by contributor key with
        // ordinal comparison.
        var contributors = new Dictionary<string, ContributorKey>(StringComparer.Ordinal);
        // Payment method names come from a correlated subquery, and a missing method becomes an
        // empty string, so such rows group together under an empty method.
        var donations = await db.Incomes.AsNoTracking()
            .Where(item => item.OrganizationId == organizationId
                && item.DonationDate >= rangeStart
                && item.DonationDate < endExclusive)
            .Select(item => new
            {
                item.IncomeId,
                item.DonorId,
                item.Amount,
                item.IncomeTypeId,
                item.FundId,
                PaymentMethod = db.PaymentMethods.Where(method => method.PaymentMethodId == item.PaymentMethodId).Select(method => method.Name).FirstOrDefault() ?? string.Empty,
                item.TransactionId,
                item.Notes
            })
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        var incomeTypeIds = donations
            .Where(row => row.IncomeTypeId != null)
            .Select(row => row.IncomeTypeId)
            .Distinct()
            .ToList();

        // Names are loaded only for income types that appear in the range.
        var incomeTypeNames = await db.IncomeTypes.AsNoTracking()
            .Where(type => incomeTypeIds.Contains(type.IncomeTypeId))
            .ToDictionaryAsync(type => type.IncomeTypeId, type => type.Name, cancellationToken)
            .ConfigureAwait(false);

        // A type whose name the policy allows without a donor is treated as non-donation income,
        // and its rows are removed below.
        var nonDonationTypeIds = incomeTypeNames
            .Where(type => IncomeDonorPolicy.AllowsNoDonor(type.Value))
            .Select(type => type.Key)
            .ToHashSet(StringComparer.Ordinal);

        // Real gifts only. Rental and all other non-donation income can
        // still be anonymous (no donor) and would otherwise be swept into
        // the anonymous row.
        donations.RemoveAll(row => row.IncomeTypeId is not null
                && nonDonationTypeIds.Contains(row.IncomeTypeId)
            || LegacyCheckRegisterIncomeType.Resolve(
                row.IncomeTypeId,
                row.IncomeId,
                row.DonorId,
                row.TransactionId,
                row.Notes) is not null);

        // Fund names are looked up only after filtering, so they cover just the gifts that remain.
        var fundIds = donations
            .Where(row => row.FundId != null)
            .Select(row => row.FundId)
            .Distinct()
            .ToList();

        var historicalFunds = await db.Funds.AsNoTracking()
            .Where(fund => fundIds.Contains(fund.FundId))
            .ToDictionaryAsync(fund => fund.FundId, fund => fund.Name, cancellationToken)
            .ConfigureAwait(false);

        // Donor ids are added to the member ids so donors who are no longer approved members still
        // get a name for the former row.
        var memberIds = memberships
            .Select(item => item.MemberId)
            .Concat(donations
                .Where(item => item.DonorId != null)
                .Select(item => item.DonorId))
            .Distinct()
            .ToList();

        // Deleted members are left out, so their gifts show "Unknown member". A member with blank
        // first and last names maps to an empty string, not null, so that fallback does not apply
        // to them.
        var members = await db.Members.AsNoTracking()
            .Where(item => memberIds.Contains(item.MemberId) && !item.IsDeleted)
            .Select(item => new { item.MemberId, item.FirstName, item.LastName })
            .ToDictionaryAsync(item => item.MemberId, item => FullName(item.FirstName, item.LastName),
                cancellationToken).ConfigureAwait(false);

        // ToDictionary throws if one member has two approved memberships in the organization, so
        // at most one per member is expected.
        var membershipByMember = memberships
            .ToDictionary(item => item.MemberId, StringComparer.Ordinal);

        // Picks the row a donor's gift is attributed to. It uses the household row when grouping
        // is on and the household is found, the member row for any other approved member, and the
        // former row for donors with no approved membership.
        ContributorKey Resolve(string memberId)
        {
            var contributorName = members.GetValueOrDefault(memberId) ?? "Unknown member";
            if (membershipByMember.TryGetValue(
                    memberId,
                    out var membership))
            {
                // A household id with no matching household falls through to the member row
                // instead of failing.
                if (groupByHousehold
                    && membership.HouseholdId is not null
                    && households.TryGetValue(
                        membership.HouseholdId,
                        out var householdName))
                {
                    // The member list is rebuilt on every call. It sorts names with the default
                    // string comparer, and Join renders two members as "Ann Lee, Bob Lee".
                    var householdMembers = memberships
                        .Where(item => item.HouseholdId == membership.HouseholdId)
                        .Select(item => members.GetValueOrDefault(item.MemberId) ?? "Unknown member")
                        .OrderBy(name => name)
                        .ToList();
                    return new ContributorKey(
                        $"household:{membership.HouseholdId}",
                        householdName,
                        string.Join(", ", householdMembers));
                }

                return new ContributorKey(
                    $"member:{memberId}",
                    contributorName,
                    contributorName);
            }

            // A donor may remain historically attributable after leaving
            // the organization. Preserve that donation under a stable row
            // rather than relabeling the full contributor name as unknown.
            return new ContributorKey(
                $"former:{memberId}",
                contributorName,
                $"{contributorName} (not currently approved)");
        }

        var details = donations
            .Select(row =>
            {
                // A null or whitespace donor id goes to the shared anonymous row with an empty
                // member list.
                var contributor = string.IsNullOrWhiteSpace(row.DonorId)
                    ? new ContributorKey(
                        "anonymous",
                        "Anonymous / Unassigned",
                        string.Empty)
                    : Resolve(row.DonorId);
                // The key for a contributor is derived from the same ids each time, so repeated
                // writes store equal values.
                contributors[contributor.Key] = contributor;
                // Both a null id and an id with no loaded name show as "(Unspecified)", which
                // merges them into one breakdown group.
                var fund = row.FundId is null
                    ? "(Unspecified)"
                    : historicalFunds.GetValueOrDefault(row.FundId,
                        "(Unspecified)");
                var incomeType = row.IncomeTypeId is null
                    ? "(Unspecified)"
                    : incomeTypeNames.GetValueOrDefault(row.IncomeTypeId,
                        "(Unspecified)");
                return new
                {
                    Contributor = contributor,
                    IncomeType = incomeType,
                    Fund = fund,
                    PaymentMethod = row.PaymentMethod,
                    row.Amount
                };
            })
            .ToList();

        // Sums each contributor's amounts. Every key in contributors comes from a detail row, so
        // the zero default below is not reached.
        var totals = details
            .GroupBy(row => row.Contributor.Key)
            .ToDictionary(group => group.Key, group => group.Sum(row => row.Amount),
                StringComparer.Ordinal);

        // The summary has one row per contributor, sorted by its Contributor value.
        var summaryRows = contributors.Values
            .Select(contributor => new ContributorDonationSummary(
                contributor.Key,
                contributor.Name,
                contributor.Members,
                totals.GetValueOrDefault(contributor.Key)))
            .OrderBy(row => row.Contributor)
            .ToList();

        // Name and Members are in the group key only to carry them into the output row, because
        // they follow from Key. The real split is by type, fund and method.
        var breakdownRows = details
            .GroupBy(row => new
            {
                row.Contributor.Key,
                row.Contributor.Name,
                row.Contributor.Members,
                row.IncomeType,
                row.Fund,
                row.PaymentMethod
            })
            .Select(group => new ContributorDonationBreakdown(
                group.Key.Key,
                group.Key.Name,
                group.Key.Members,
                group.Key.IncomeType,
                group.Key.Fund,
                group.Key.PaymentMethod,
                group.Sum(row => row.Amount)))
            .OrderBy(row => row.Contributor)
            .ThenBy(row => row.IncomeType)
            .ThenBy(row => row.Fund)
            .ThenBy(row => row.PaymentMethod)
            .ToList();

        // The grand total is taken after non-donation rows are removed, so it equals the sum of
        // the summary totals.
        return new HouseholdDonationReport(summaryRows, breakdownRows, donations.Sum(row => row.Amount));
    }

    /// <summary>
    /// Returns the household name, the member ids whose giving may be shown and the access level
    /// granted.
    /// </summary>
    public async Task<HouseholdDonationScope> ResolveScopeAsync(
        string organizationId,
        string memberId,
        bool includeHousehold,
        HouseholdGivingAccessLevel requiredAccess =
            HouseholdGivingAccessLevel.HouseholdDetails,
        CancellationToken cancellationToken = default)
    {
        // Blank input yields no ids at all, rather than the caller's id.
        if (string.IsNullOrWhiteSpace(organizationId)
            || string.IsNullOrWhiteSpace(memberId))
            return new HouseholdDonationScope(null, Array.Empty<string>(), HouseholdGivingAccessLevel.OwnOnly);

        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // SingleOrDefaultAsync throws if more than one approved membership matches this member in
        // the organization.
        var membership = await db.OrganizationMemberships.AsNoTracking()
            .SingleOrDefaultAsync(item => item.OrganizationId == organizationId
                && item.MemberId == memberId
                && item.Status == OrganizationMembershipStatus.Approved
                && !item.IsDeleted, cancellationToken).ConfigureAwait(false);

        // Someone without an approved membership sees only their own giving.
        if (membership is null)
            return new HouseholdDonationScope(null, [memberId], HouseholdGivingAccessLevel.OwnOnly);

        // Household scope is limited to adult family members.
        var isAdult = membership.DateOfBirth is { } dob
            && dob.Date <= DateTime.Today.AddYears(-18);
        // Child counts as family, but the age check still applies, so only adult children get
        // household scope. A missing birth date fails the age check.
        var isFamily = membership.HouseholdRelationship is
            HouseholdRelationshipType.SpouseOrPartner
            or HouseholdRelationshipType.HeadOfHousehold
            or HouseholdRelationshipType.Child;

        // Every level at or above the requested access is a strict
        // superset of it.
        if (!includeHousehold || string.IsNullOrWhiteSpace(membership.HouseholdId)
            || !isAdult || !isFamily
            || membership.HouseholdGivingAccess < requiredAccess)
        {
            // Any failed condition returns own-only scope, whatever access level the membership
            // holds.
            return new HouseholdDonationScope(null, [memberId], HouseholdGivingAccessLevel.OwnOnly);
        }

        // The household must belong to the same organization; otherwise the name is null and the
        // scope still proceeds with the id list.
        var householdName = await db.Households.AsNoTracking()
            .Where(item => item.HouseholdId == membership.HouseholdId
                && item.OrganizationId == organizationId)
            .Select(item => item.Name)
            .SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);

        // The caller's own membership matches these filters, so the list normally includes the
        // caller.
        var memberIds = await db.OrganizationMemberships.AsNoTracking()
            .Where(item => item.OrganizationId == organizationId
                && item.HouseholdId == membership.HouseholdId
                && item.Status == OrganizationMembershipStatus.Approved
                && !item.IsDeleted)
            .Select(item => item.MemberId)
            .Distinct()
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // An empty id list falls back to the caller, so the scope never returns no ids at this
        // point.
        return new HouseholdDonationScope(
            householdName,
            memberIds.Count == 0 ? [memberId] : memberIds,
            membership.HouseholdGivingAccess);
    }

    /// <summary>
    /// Trims each part and then the joined result. For example " Ann " with a null last name gives
    /// "Ann", and both null give an empty string.
    /// </summary>
    private static string FullName(string? firstName, string? lastName)
        => $"{firstName?.Trim()} {lastName?.Trim()}".Trim();

    /// <summary>
    /// Key is prefixed with household:, member: or former:, or is the literal anonymous, so ids
    /// from different kinds of contributor never collide.
    /// </summary>
    private sealed record ContributorKey(string Key, string Name, string Members);
}
