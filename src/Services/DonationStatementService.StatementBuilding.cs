/*
 * Builds a year's donation statement report for one organization, grouped per member or per
 * household. BuildAsync validates its inputs, opens one no-tracking context, and loads the year's
 * incomes, posted donor refunds and the lookup tables needed to name types, funds, methods,
 * members and households. A local BuildRecipient function then caches one RecipientBuilder per
 * statement key, and every later pass (in-year gifts, split groups, historical splits, refunds)
 * adds lines or deduplicated warnings to those shared builders. Counters collected along the way
 * become report-level notices, and the builders are finally frozen into sorted, read-only
 * recipients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed class DonationStatementService : IDonationStatementService
{
    /// <summary>
    /// Each BuildAsync call creates its own context from this factory and disposes it when the call
    /// ends, so no context is shared between calls.
    /// </summary>
    private readonly IDbContextFactory<CharitySyncDbContext> _contextFactory;

    public DonationStatementService(IDbContextFactory<CharitySyncDbContext> factory)
    {
        _contextFactory = factory;
    }

    public async Task<DonationStatementReport> BuildAsync(
        string organizationId,
        int year,
        bool groupByHousehold,
        string? memberId = null,
        string? acknowledgmentText = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(organizationId))
        {
            throw new InvalidOperationException("Select an organization before preparing contribution statements.");
        }

        // The upper bound keeps start.AddYears(1) at or below 9999-01-01, so endExclusive stays
        // within the DateTime range.
        if (year is < 1900 or > 9998)
        {
            throw new InvalidOperationException("Choose a statement year between 1900 and 9998.");
        }

        // Only trimmed text is measured; a null acknowledgment passes this check and later adds a
        // notice instead.
        if (acknowledgmentText?.Trim().Length > 4000)
        {
            throw new InvalidOperationException("Keep the organization acknowledgment within 4,000 characters.");
        }

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        var organization = await context.Organizations.AsNoTracking()
            .SingleOrDefaultAsync(row => row.OrganizationId == organizationId, cancellationToken)
            .ConfigureAwait(false);
        if (organization == null)
        {
            throw new InvalidOperationException("The selected organization is unavailable. Refresh the organization and try again.");
        }

        // The year is a half-open range: a gift dated 31 December 23:59 is included, but 1 January
        // of the next year is not.
        var start = new DateTime(year, 1, 1);
        var endExclusive = start.AddYears(1);
        var incomes = await context.Incomes.AsNoTracking()
            .Where(row => row.OrganizationId == organizationId &&
                          !row.IsDeleted &&
                          row.DonationDate >= start && row.DonationDate < endExclusive)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Only rows whose PostedAtUtc is greater than zero and whose effective date falls in the
        // year are taken as refunds.
        var adjustments = await context.FinancialAdjustments.AsNoTracking()
            .Where(row => row.OrganizationId == organizationId && !row.IsDeleted &&
                          row.AdjustmentType == "DonorRefund" &&
                          row.PostedAtUtc > 0 && row.EffectiveDate >= start &&
                          row.EffectiveDate < endExclusive)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Refunds can point at gifts from other years, so their source incomes are loaded
        // separately and merged into allIncomes for name lookups and refund attribution only; the
        // per-gift pass below still walks the in-year incomes list alone.
        var refundSourceIds = adjustments.Select(row => row.SourceRecordId).Where(id => id != null).Distinct().ToList();
        var refundRows = await context.Incomes.AsNoTracking().Where(row => row.OrganizationId == organizationId && !row.IsDeleted && refundSourceIds.Contains(row.IncomeId)).ToListAsync(cancellationToken).ConfigureAwait(false);
        var allIncomes = incomes.Concat(refundRows).DistinctBy(row => row.IncomeId).ToList();
        var typeIds = allIncomes.Select(row => row.IncomeTypeId).Where(id => id != null).Distinct().ToList();
        // IgnoreQueryFilters lets a type still be named when a query filter would hide its row.
        // The type may belong to this organization or be shared, meaning its OrganizationId is
        // null, empty or "__global__".
        var types = await context.IncomeTypes.IgnoreQueryFilters().AsNoTracking()
            .Where(row => typeIds.Contains(row.IncomeTypeId) &&
                          (row.OrganizationId == organizationId ||
                           row.OrganizationId == null || row.OrganizationId == "" ||
                           row.OrganizationId == "__global__"))
            .ToDictionaryAsync(row => row.IncomeTypeId, row => row.Name, cancellationToken)
            .ConfigureAwait(false);
        // Fund ids come from both incomes and every fund leg of the refunds, so refund lines split
        // across funds can still be named.
        var fundIds = allIncomes.Select(row => row.FundId)
            .Concat(adjustments.SelectMany(row => FinancialAdjustmentFundAllocations.Read(row) ?? Array.Empty<FinancialAdjustmentFundLeg>()).Select(portion => portion.FundId))
            .Where(id => id != null).Distinct().ToList();
        var funds = await context.Funds.IgnoreQueryFilters().AsNoTracking()
            .Where(row => row.OrganizationId == organizationId && fundIds.Contains(row.FundId))
            .ToDictionaryAsync(row => row.FundId, row => row.Name, cancellationToken)
            .ConfigureAwait(false);
        var methodIds = allIncomes.Select(row => row.PaymentMethodId).Distinct().ToList();
        var methods = await context.PaymentMethods.IgnoreQueryFilters().AsNoTracking()
            .Where(row => methodIds.Contains(row.PaymentMethodId) &&
                          (row.OrganizationId == organizationId || row.OrganizationId == null ||
                           row.OrganizationId == "" || row.OrganizationId == "__global__"))
            .ToDictionaryAsync(row => row.PaymentMethodId, row => row.Name, cancellationToken)
            .ConfigureAwait(false);
        // Only approved, non-deleted memberships take part in household grouping and in the
        // pre-built recipient list.
        var memberships = await context.OrganizationMemberships.AsNoTracking()
            .Where(row => row.OrganizationId == organizationId && !row.IsDeleted &&
                          row.Status == OrganizationMembershipStatus.Approved)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Member names are loaded for directory members and for any donor id on a gift, including
        // donors with no membership row.
        var memberIds = memberships.Select(row => row.MemberId)
            .Concat(allIncomes.Select(row => row.DonorId).Where(id => id != null).Select(id => id!)).Distinct().ToList();
        var members = await context.Members.IgnoreQueryFilters().AsNoTracking()
            .Where(row => memberIds.Contains(row.MemberId))
            .ToDictionaryAsync(row => row.MemberId, row => row.FullName, cancellationToken)
            .ConfigureAwait(false);
        var householdIds = memberships.Select(row => row.HouseholdId).Where(id => id != null).Distinct().ToList();
        var households = await context.Households.AsNoTracking()
            .Where(row => row.OrganizationId == organizationId && householdIds.Contains(row.HouseholdId))
            .ToDictionaryAsync(row => row.HouseholdId, row => row.Name, cancellationToken)
            .ConfigureAwait(false);
        // Single() throws if a member has more than one approved, non-deleted membership in this
        // organization.
        var membershipByMember = memberships.GroupBy(row => row.MemberId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Single(), StringComparer.Ordinal);
        var recipients = new Dictionary<string, RecipientBuilder>(StringComparer.Ordinal);
        var notices = new List<string>();

        // Returns null unless the donor id maps to a non-blank member name. With household
        // grouping, a member whose household is known shares the key "household:" plus the
        // household id. The first call for a key fixes the name and member list, and later calls
        // return that same builder.
        RecipientBuilder? BuildRecipient(string? donorId)
        {
            if (string.IsNullOrWhiteSpace(donorId) || !members.TryGetValue(donorId, out var memberName) ||
                string.IsNullOrWhiteSpace(memberName)) return null;
            var memberIdsForKey = new List<string> { donorId };
            var key = "member:" + donorId;
            if (groupByHousehold && membershipByMember.TryGetValue(donorId, out var membership) &&
                membership.HouseholdId is { } householdId && households.TryGetValue(householdId, out var householdName))
            {
                key = "household:" + householdId;
                memberName = string.IsNullOrWhiteSpace(householdName) ? "Household" : householdName;
                // The household's member ids come from approved memberships only, so a donor
                // outside the directory never joins a household statement.
                memberIdsForKey = memberships.Where(row => row.HouseholdId == householdId).Select(row => row.MemberId).Distinct().ToList();
            }
            if (!recipients.TryGetValue(key, out var builder))
            {
                // The members text lists every name in the group sorted case-insensitively, with
                // "Name unavailable" for ids that have no loaded name.
                builder = new RecipientBuilder(key, memberName, memberIdsForKey,
                    string.Join(", ", memberIdsForKey.Select(id => members.GetValueOrDefault(id) ?? "Name unavailable")
                        .Order(StringComparer.CurrentCultureIgnoreCase)));
                recipients.Add(key, builder);
            }
            return builder;
        }

        // Every approved member gets a builder up front. Builders that end with no lines are
        // dropped at output unless a single member was requested.
        foreach (var membership in memberships)
        {
            BuildRecipient(membership.MemberId);
        }

        var unassignedKeys = new HashSet<string>(StringComparer.Ordinal);
        decimal unassignedAmount = 0m;
        var unresolvedTypeCount = 0;

        // Only gifts whose type requires a donor and that LegacyCheckRegisterIncomeType.Resolve
        // does not match are placed on statements or counted here.
        foreach (var income in incomes)
        {
            var typeName = income.IncomeTypeId == null ? null : types.GetValueOrDefault(income.IncomeTypeId);
            if (!IncomeDonorPolicy.AllowsNoDonor(typeName) &&
                LegacyCheckRegisterIncomeType.Resolve(income.IncomeTypeId, income.IncomeId, income.DonorId, income.TransactionId, income.Notes) == null)
            {
                var recipient = BuildRecipient(income.DonorId);
                // Unclassified types are counted once per income row but warned only once per
                // recipient, because Warn deduplicates.
                if (!IsDonationType(typeName))
                {
                    unresolvedTypeCount += 1;
                    recipient?.Warn("Some receipts have an unclassified income type. Review their classification before preparing a tax acknowledgment.");
                    continue;
                }
                var noncash = !string.IsNullOrWhiteSpace(income.InKind) ||
                    FinancialGeneralLedgerBuilder.IsInKindIncomeType(typeName);
                // Anonymous split parts share one key through IncomeGroupId, so a three-part split
                // counts as one receipt. Noncash gifts raise the count but add nothing to the
                // unassigned amount.
                if (recipient == null)
                {
                    unassignedKeys.Add(income.IncomeGroupId ?? income.IncomeId);
                    if (!noncash) unassignedAmount += income.Amount;
                    continue;
                }
                var method = methods.GetValueOrDefault(income.PaymentMethodId) ?? "Unspecified";
                // members[income.DonorId] cannot fail here, because a non-null recipient means
                // BuildRecipient found that donor's name.
                recipient.Lines.Add(new DonationStatementLine(income.DonationDate.Date,
                    members[income.DonorId],
                    income.TransactionId ?? income.IncomeId,
                    income.FundId != null ? funds.GetValueOrDefault(income.FundId) ?? "Unspecified" : "Unspecified",
                    method, income.Amount, noncash, noncash ? income.InKind ?? "Noncash contribution; description needs review" : null));
                if (noncash && string.IsNullOrWhiteSpace(income.InKind))
                    recipient.Warn("Add the description of each noncash gift before issuing an acknowledgment.");
                if (!noncash && IsNetSettlement(income.Notes))
                    recipient.Warn("Some digital receipts were recorded net of processing fees. Confirm the donor-paid gross amounts before using this statement for tax records.");
                if (!noncash && income.Amount < 0m)
                    recipient.Warn("A donation has a negative recorded amount. Review the original receipt and its refund history.");
            }
        }

        // A group is inconsistent when any row's stored count or total differs from what was
        // loaded for the year, or when its rows do not share exactly one donor id. For example,
        // three rows that each record a count of 3 with only two in range trigger the warning.
        foreach (var group in incomes.Where(row => !string.IsNullOrWhiteSpace(row.IncomeGroupId)).GroupBy(row => row.IncomeGroupId!))
        {
            var count = group.Count();
            var total = group.Sum(row => row.Amount);
            if (group.Any(row => (row.IncomeGroupAllocationCount is { } allocationCount && allocationCount != count) ||
                                 (row.IncomeGroupTotal is { } groupTotal && groupTotal != total)) ||
                group.Select(row => row.DonorId).Distinct().Count() != 1)
            {
                foreach (var income in group)
                {
                    BuildRecipient(income.DonorId)?.Warn("A split receipt is incomplete or inconsistent. Review its full allocation group before issuing a tax acknowledgment.");
                }
            }
        }
        // Older split records link at most two incomes directly. Any record touching an in-year
        // income is loaded here.
        var incomeIds = incomes.Select(row => row.IncomeId).ToList();
        var historicalGroups = await context.IncomeSplitFundAllocations.AsNoTracking()
            .Where(row => row.OrganizationId == organizationId && !row.IsDeleted &&
                          (incomeIds.Contains(row.IncomeId1) || (row.IncomeId2 != null && incomeIds.Contains(row.IncomeId2))))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var incomeById = incomes.ToDictionary(row => row.IncomeId, StringComparer.Ordinal);
        foreach (var group in historicalGroups)
        {
            var groupItems = new[] { group.IncomeId1, group.IncomeId2 }
                .Where(id => id != null && incomeById.ContainsKey(id))
                .Select(id => incomeById[id!])
                .ToList();
            // Unnamed halves without an IncomeGroupId are replaced by one "split:" key, so halves
            // A and B that were counted as two unassigned receipts now count as one.
            if (groupItems.Any(row => string.IsNullOrWhiteSpace(row.IncomeGroupId) && unassignedKeys.Contains(row.IncomeId)))
            {
                foreach (var item in groupItems) unassignedKeys.Remove(item.IncomeId);
                unassignedKeys.Add("split:" + group.IncomeSplitFundAllocationEntityId);
            }
            // A historical pair is accepted only when both halves are in this year, their sum
            // equals the override total if set or else the original total (30 + 70 against 100),
            // and they share one donor id.
            if (groupItems.Count == 2 && groupItems.Sum(row => row.Amount) ==
                    (group.OverrideTotalAmount ?? group.OriginalTotalAmount) &&
                groupItems.Select(row => row.DonorId).Distinct().Count() == 1)
            {
                continue;
            }
            foreach (var item in groupItems)
                BuildRecipient(item.DonorId)?.Warn("A historical split receipt is incomplete or inconsistent. Review both allocations before issuing a tax acknowledgment.");
        }
        // The lookup uses allIncomes, so a refund of a gift from last year still finds its source
        // income.
        var incomeLookup = allIncomes.ToDictionary(row => row.IncomeId, StringComparer.Ordinal);
        var unresolvedRefunds = 0;
        foreach (var refund in adjustments)
        {
            if (refund.SourceRecordId == null ||
                !incomeLookup.TryGetValue(refund.SourceRecordId, out var priorIncome))
            {
                unresolvedRefunds += 1;
                continue;
            }
            var typeName = priorIncome.IncomeTypeId == null
                ? null
                : types.GetValueOrDefault(priorIncome.IncomeTypeId);
            var recipient = BuildRecipient(priorIncome.DonorId);
            // Refunds are not placed on statements if they lack a named donor, are of a
            // non-donation type, or belong to noncash gifts. They are only counted.
            if (recipient == null || !IsDonationType(typeName) ||
                !string.IsNullOrWhiteSpace(priorIncome.InKind) ||
                FinancialGeneralLedgerBuilder.IsInKindIncomeType(typeName))
            {
                unresolvedRefunds += 1;
                continue;
            }
            // A plain refund subtracts and a reversal of a refund adds back. For example, a refund
            // of 50 produces a line of -50, and its reversal produces +50.
            var sign = string.IsNullOrWhiteSpace(refund.ReversesFinancialAdjustmentId) ? -1m : 1m;
            // Without stored fund legs, the whole refund amount goes to one leg on the refund's
            // fund, or else the gift's fund.
            var portions = FinancialAdjustmentFundAllocations.Read(refund) ??
                new[] { new FinancialAdjustmentFundLeg(refund.FundId ?? priorIncome.FundId, refund.Amount) };
            foreach (var portion in portions)
            {
                recipient.Lines.Add(new DonationStatementLine(refund.EffectiveDate.Date,
                    members[priorIncome.DonorId], refund.FinancialAdjustmentId,
                    portion.FundId != null ? funds.GetValueOrDefault(portion.FundId) ?? "Unspecified" : "Unspecified",
                    "Refund / reversal",
                    portion.Amount * sign, false, null, true));
            }
            // Compares the original gift year, not the refund year, so a December gift refunded in
            // January gets this warning on the January statement.
            if (priorIncome.DonationDate.Year != year)
            {
                recipient.Warn("This year includes a refund or refund reversal for a gift made in another year. Review its tax treatment.");
            }
        }

        if (unresolvedTypeCount > 0)
        {
            notices.Add($"{unresolvedTypeCount} income allocation(s) need donation-type review and are excluded from statement totals.");
        }
        if (unassignedKeys.Count > 0)
        {
            notices.Add($"{unassignedKeys.Count} donation receipt(s) have no identifiable member and are excluded from member statements.");
        }
        if (unresolvedRefunds > 0)
        {
            notices.Add($"{unresolvedRefunds} refund record(s) could not be attributed to a named donation. Review their original receipt links.");
        }
        if (string.IsNullOrWhiteSpace(acknowledgmentText))
        {
            notices.Add("Add the organization's confirmed goods-or-services acknowledgment when a tax acknowledgment is required.");
        }
        // BuildRecipient may create the requested builder now; with household grouping it returns
        // the whole household's builder. The memberIds check rejects ids that are known names but
        // not in this organization's memberships or gifts.
        if (!string.IsNullOrWhiteSpace(memberId))
        {
            var selected = BuildRecipient(memberId);
            if (selected == null || !memberIds.Contains(memberId))
            {
                throw new InvalidOperationException("Choose a member belonging to this organization's directory or contribution history.");
            }
            recipients = new Dictionary<string, RecipientBuilder>(StringComparer.Ordinal) { [selected.Key] = selected };
        }
        // When a single member is requested, that recipient is kept even with no lines. Otherwise
        // only recipients with at least one line appear. Lines sort by date, then by reference,
        // then by fund name.
        var readOnlyRecipients = recipients.Values.Where(row => !string.IsNullOrWhiteSpace(memberId) || row.Lines.Count > 0)
            .OrderBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(row => new DonationStatementRecipient(row.Key, row.Name, row.Members, row.MemberIds,
                row.Lines.OrderBy(line => line.Date).ThenBy(line => line.Reference, StringComparer.Ordinal)
                    .ThenBy(line => line.Fund, StringComparer.CurrentCultureIgnoreCase).ToArray(),
                row.Warnings.ToArray()))
            .ToArray();

        // City and state are joined with a comma after dropping blanks, so a blank state leaves
        // the city on its own.
        return new DonationStatementReport(organization.Name,
            string.Join(", ", new[] { organization.City, organization.State }.Where(value => !string.IsNullOrWhiteSpace(value))),
            year, groupByHousehold, readOnlyRecipients, notices, unassignedKeys.Count, unassignedAmount,
            string.IsNullOrWhiteSpace(acknowledgmentText) ? null : acknowledgmentText.Trim());
    }

    /// <summary>
    /// In-kind types always count as donations. Other types match after normalization, so
    /// "Restricted Donation" and "restricted-donations" both qualify.
    /// </summary>
    internal static bool IsDonationType(string? type) =>
        FinancialGeneralLedgerBuilder.IsInKindIncomeType(type) ||
        Normalize(type) is "donation" or "offering" or "donations" or "offerings" or
            "donationrestricted" or "restricteddonation" or "donationsrestricted" or "restricteddonations" or
            "donationunrestricted" or "unrestricteddonation" or "memorialcontribution" or
            "donationsunrestricted" or "unrestricteddonations" or "memorialcontributions" or "contribution" or "contributions";

    /// <summary>
    /// Keeps only letters and digits, lowercased with invariant rules; null becomes an empty
    /// string, which matches no donation type.
    /// </summary>
    private static string Normalize(string? value) => new((value ?? string.Empty)
        .Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// Case-insensitive substring checks on free-text notes; null notes never match.
    /// </summary>
    private static bool IsNetSettlement(string? notes) =>
        notes != null && (notes.Contains("net settlement", StringComparison.OrdinalIgnoreCase) ||
                          notes.Contains("net $", StringComparison.OrdinalIgnoreCase) ||
                          notes.Contains("net amount", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Mutable accumulator for one statement key, shared by every pass in BuildAsync until the
    /// builders are copied into read-only recipients.
    /// </summary>
    private sealed class RecipientBuilder
    {
        public RecipientBuilder(string key, string name, List<string> memberIds, string members)
        {
            Key = key;
            Name = name;
            MemberIds = memberIds;
            Members = members;
            Lines = new List<DonationStatementLine>();
            Warnings = new List<string>();
        }

        public string Key { get; }
        public string Name { get; }
        public IReadOnlyList<string> MemberIds { get; }
        public string Members { get; }
        public List<DonationStatementLine> Lines { get; }
        public List<string> Warnings { get; }
        /// <summary>
        /// Warnings are kept once each by ordinal text, so repeated problems on many rows show a
        /// single message per recipient.
        /// </summary>
        public void Warn(string warning)
        {
            if (!Warnings.Contains(warning, StringComparer.Ordinal)) Warnings.Add(warning);
        }
    }
}
