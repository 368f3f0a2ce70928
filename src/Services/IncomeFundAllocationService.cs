/*
 * Validates a monetary receipt split across funds and saves it as income rows that share a group
 * id, the receipt total and the allocation count. Expand checks the entered fund amounts and turns
 * each one into one row, or two rows when the fund has an automatic split rule. SaveAsync loads
 * the organization's reference data and calls Expand. Inside a transaction it then loads the
 * receipt's earlier rows, checks them with EnsureGroupsComplete and spreads the new amounts over
 * their saved fund distribution. Finally it reuses or adds rows and soft-deletes the ones left
 * over. EnsureGroupsComplete guards that every saved group is whole before it is changed.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Helpers;
using CharitySync.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public static partial class IncomeFundAllocationService
{
    /// <summary>
    /// Ignores rows with no group id and groups the rest by organization and group id, so an empty
    /// input passes. Each group must have a stored total and count, and every row must be positive
    /// and agree with the first row on both. The row count must equal the stored count, and the
    /// amounts must add up exactly to the total; otherwise the method throws.
    /// </summary>
    public static void EnsureGroupsComplete(
        IEnumerable<IncomeEntity> rows)
    {
        var groups = rows
            .Where(i => !string.IsNullOrWhiteSpace(i.IncomeGroupId))
            .GroupBy(i => (i.OrganizationId, i.IncomeGroupId!));
        foreach (var group in groups)
        {
            // GroupBy never yields an empty group, so First always returns a row, whose stored
            // values serve as the reference.
            var first = group.First();
            if (first.IncomeGroupTotal.HasValue
                && first.IncomeGroupAllocationCount.HasValue
                && !group.Any(i => i.Amount <= 0
                    || i.IncomeGroupTotal != first.IncomeGroupTotal
                    || i.IncomeGroupAllocationCount
                        != first.IncomeGroupAllocationCount)
                && group.Count() == first.IncomeGroupAllocationCount
                && group.Sum(i => i.Amount) == first.IncomeGroupTotal)
                continue;

            throw new InvalidOperationException(
                "This grouped receipt is incomplete or inconsistent. "
                + "Synchronize and refresh before editing, depositing or "
                + "reconciling it.");
        }
    }

    /// <summary>
    /// Each returned row keeps the fund the user entered beside the fund that receives the money,
    /// so SaveAsync can later match rows to entered funds. The amounts of the returned rows always
    /// add up to the total.
    /// </summary>
    public static IReadOnlyList<ExpandedIncomeFund> Expand(
        decimal total,
        IReadOnlyList<IncomeFundAmount> inputs,
        IReadOnlyList<FundEntity> funds,
        IReadOnlyList<IncomeTypeEntity> types,
        IReadOnlyList<FundAllocationPercentageEntity> rules)
    {
        // Rounding to two places leaves a valid amount unchanged, so a value such as 10.005 fails
        // the equality check.
        if (total <= 0 || total != decimal.Round(total, 2))
            throw new InvalidOperationException(
                "Enter a positive transaction total with no more than two "
                + "decimal places.");
        if (inputs.Count is < 1 or > 20)
            throw new InvalidOperationException(
                "Select between 1 and 20 funds.");
        // Fund ids are compared ordinally, so ids that differ only in case count as different
        // funds.
        if (inputs.Select(i => i.FundId).Distinct(StringComparer.Ordinal)
            .Count() != inputs.Count)
            throw new InvalidOperationException(
                "Select each fund only once.");
        if (inputs.Any(i => i.Amount <= 0 || i.Amount != decimal.Round(i.Amount, 2)))
            throw new InvalidOperationException(
                "Each fund needs a positive amount with no more than two "
                + "decimal places.");
        // The sum must match exactly; the two-decimal check above rules out rounding differences.
        if (inputs.Sum(i => i.Amount) != total)
            throw new InvalidOperationException(
                "Fund amounts must equal the transaction total.");

        var result = new List<ExpandedIncomeFund>();
        foreach (var input in inputs)
        {
            if (!funds.Any(f => f.FundId == input.FundId)
                || !types.Any(t => t.IncomeTypeId == input.IncomeTypeId))
                throw new InvalidOperationException(
                    "Choose an available fund and income type for every "
                    + "allocation.");
            // A fund may have at most one rule, and a fund with no rule keeps its amount as
            // entered.
            var matchingRules = rules
                .Where(r => r.SelectedFundId == input.FundId)
                .ToList();
            if (matchingRules.Count > 1)
                throw new InvalidOperationException(
                    "This fund has conflicting automatic split rules. Correct "
                    + "its settings first.");
            var rule = matchingRules.SingleOrDefault();
            if (rule is null)
            {
                result.Add(new ExpandedIncomeFund(
                    input.FundId,
                    input.FundId,
                    input.IncomeTypeId,
                    input.Amount));
                continue;
            }
            // A usable rule needs two positive percentages and two different target funds, and
            // both targets must exist among the organization's funds.
            if (rule.ConvertedFund1Percentage <= 0
                || rule.ConvertedFund2Percentage <= 0
                || rule.ConvertedFundId1 == rule.ConvertedFundId2
                || !funds.Any(f => f.FundId == rule.ConvertedFundId1)
                || !funds.Any(f => f.FundId == rule.ConvertedFundId2))
                throw new InvalidOperationException(
                    "The selected fund's automatic split rule is invalid or "
                    + "references an unavailable fund.");
            // The percentages are weights, so they need not add up to 100. For example, 100.00 at
            // weights 1 and 2 gives 33.33 and 66.67.
            var first = decimal.Round(
                input.Amount * rule.ConvertedFund1Percentage
                / (rule.ConvertedFund1Percentage
                   + rule.ConvertedFund2Percentage),
                2);
            var second = decimal.Round(
                input.Amount * rule.ConvertedFund2Percentage
                / (rule.ConvertedFund1Percentage
                   + rule.ConvertedFund2Percentage),
                2);
            // Rounding can leave the pair a cent off, and the first fund absorbs that difference.
            // For example, 0.03 at 50/50 rounds to 0.02 and 0.02 under decimal.Round's default
            // to-even mode, so the first share becomes 0.01.
            first += input.Amount - first - second;
            // With 0.01 at 50/50, both shares round to 0.00. The first then takes the whole cent
            // and the second stays zero, so the method throws.
            if (first <= 0 || second <= 0)
                throw new InvalidOperationException(
                    "This amount is too small to give each automatic "
                    + "allocation at least one cent.");
            result.Add(new ExpandedIncomeFund(
                input.FundId,
                rule.ConvertedFundId1,
                input.IncomeTypeId,
                first));
            result.Add(new ExpandedIncomeFund(
                input.FundId,
                rule.ConvertedFundId2,
                input.IncomeTypeId,
                second));
        }
        return result;
    }

    /// <summary>
    /// Ordinary income edits stop while a saved financial posting or repair that names any of these
    /// rows awaits confirmation.
    /// </summary>
    public static Task RequireIncomeNormalOperationUnpostedAsync(
        CharitySyncDbContext db,
        string organizationId,
        IReadOnlyCollection<IncomeEntity> incomes)
        => FinancialPendingPostingGuard.RequireNoPendingAsync(
            db, organizationId, incomes.Select(income => ("Income", income.IncomeId)));

    /// <summary>
    /// The shared argument supplies the receipt total and the fields copied to every row. Its
    /// IncomeId, or existingGroupId, identifies the earlier rows to replace. When
    /// requireExistingReceipt is set, the receipt must still be found.
    /// </summary>
    public static async Task SaveAsync(
        CharitySyncDbContext db,
        string organizationId,
        IncomeEntity shared,
        IReadOnlyList<IncomeFundAmount> inputs,
        string? existingGroupId = null,
        bool requireExistingReceipt = false)
    {
        // Every lookup is scoped to the organization, so Expand and the checks below only accept
        // that organization's funds, types and rules.
        var funds = await db.Funds.AsNoTracking()
            .Where(f => f.OrganizationId == organizationId).ToListAsync();
        var types = await db.IncomeTypes.AsNoTracking()
            .Where(t => t.OrganizationId == organizationId).ToListAsync();
        var rules = await db.FundAllocationPercentages.AsNoTracking()
            .Where(r => r.OrganizationId == organizationId).ToListAsync();
        var expanded = Expand(shared.Amount, inputs, funds, types, rules);
        IncomeViewModel.EnsureIncomeRowsAreEditable([shared]);
        // Expand has already confirmed that every row's income type is in this list. Any type
        // whose name contains "In-Kind", in any case, rules out a multi-fund save.
        if (expanded.Any(row => types.Single(
                t => t.IncomeTypeId == row.IncomeTypeId).Name
            .Contains("In-Kind", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException(
                "Record in-kind gifts separately; multi-fund entries "
                + "represent one monetary receipt.");
        // With no donor type, the receipt is valid only if it also has no donor and
        // IncomeDonorPolicy allows every row's income type without one. With a donor type, that
        // type must exist in the organization.
        var validDonorType = string.IsNullOrWhiteSpace(shared.DonorTypeId)
            ? string.IsNullOrWhiteSpace(shared.DonorId)
                && expanded.All(row => IncomeDonorPolicy.AllowsNoDonor(
                    types.Single(type => type.IncomeTypeId == row.IncomeTypeId).Name))
            : await db.DonorTypes.AnyAsync(d => d.OrganizationId == organizationId
                && d.DonorTypeId == shared.DonorTypeId);
        // A donor, when given, must be a member of the organization.
        if (!await db.BankAccounts.AnyAsync(b => b.OrganizationId == organizationId
                && b.BankAccountId == shared.BankAccountId)
            || !await db.PaymentMethods.AnyAsync(p => p.OrganizationId == organizationId
                && p.PaymentMethodId == shared.PaymentMethodId)
            || !validDonorType
            || (!string.IsNullOrWhiteSpace(shared.DonorId)
                && !await db.OrganizationMemberships.AnyAsync(m =>
                    m.OrganizationId == organizationId
                    && m.MemberId == shared.DonorId)))
            throw new InvalidOperationException(
                "The receipt's account, donor or reference selections are not "
                + "available in this organization.");
        // A transaction is opened only when none is active. Otherwise the caller's transaction
        // carries this work, and committing it is left to the caller.
        var ownedTransaction = db.Database.CurrentTransaction is null
            ? await db.Database.BeginTransactionAsync()
            : null;
        try
        {
            var old = string.IsNullOrWhiteSpace(existingGroupId)
                ? []
                : await db.Incomes.Where(i => i.OrganizationId == organizationId
                    && i.IncomeGroupId == existingGroupId)
                    .ToListAsync();
            IncomeSplitFundAllocationEntity? legacySplit = null;
            IncomeEntity? standalone = null;
            // When no group was named, or the named group has no rows, the receipt's own id is
            // used to find a single saved row.
            if (old.Count == 0 && !string.IsNullOrWhiteSpace(shared.IncomeId))
            {
                // Bypassing the query filters means a row with this id that is deleted or belongs
                // to another organization is found and rejected, instead of looking absent and
                // being recreated.
                if (await db.Incomes.IgnoreQueryFilters()
                    .AnyAsync(row => row.IncomeId == shared.IncomeId
                        && (row.OrganizationId != organizationId
                            || row.IsDeleted)))
                    throw new InvalidOperationException(
                        "The original receipt belongs to another organization "
                        + "or was deleted. Refresh income before saving.");
                standalone = await db.Incomes.SingleOrDefaultAsync(
                    row => row.OrganizationId == organizationId
                        && row.IncomeId == shared.IncomeId);
                if (standalone is not null)
                {
                    // A legacy split record can name the row on either side, and when one exists
                    // the whole pair becomes the earlier rows.
                    legacySplit = await db.IncomeSplitFundAllocations
                        .SingleOrDefaultAsync(row => row.OrganizationId
                            == organizationId
                            && (row.IncomeId1 == standalone.IncomeId
                                || row.IncomeId2 == standalone.IncomeId));
                    if (legacySplit is not null)
                    {
                        old = await db.Incomes.Where(row =>
                            row.OrganizationId == organizationId
                            && (row.IncomeId == legacySplit.IncomeId1
                                || row.IncomeId == legacySplit.IncomeId2))
                            .ToListAsync();
                    }
                    else if (!string.IsNullOrWhiteSpace(standalone.IncomeGroupId))
                    {
                        old = await db.Incomes.Where(row =>
                            row.OrganizationId == organizationId
                            && row.IncomeGroupId == standalone.IncomeGroupId)
                            .ToListAsync();
                    }
                    else
                    {
                        old = [standalone];
                    }
                }
            }
            // With requireExistingReceipt set, the receipt's own row must be among the loaded
            // rows, so a row that changed group or was removed is not silently recreated.
            if (requireExistingReceipt
                && !old.Any(row => row.IncomeId == shared.IncomeId))
                throw new InvalidOperationException(
                    "The original receipt changed or is unavailable. Refresh "
                    + "income and open the receipt again.");
            if (existingGroupId is not null && old.Count == 0)
                throw new InvalidOperationException(
                    "This grouped receipt is no longer available. Refresh "
                    + "income first.");
            // A named group must match one of the ids this receipt could be grouped under. These
            // are its group id, its legacy split id or its own id, the same candidates used to
            // choose the group below.
            if (existingGroupId is not null
                && standalone is not null
                && existingGroupId != standalone.IncomeGroupId
                && existingGroupId != legacySplit?.IncomeSplitFundAllocationEntityId
                && existingGroupId != standalone.IncomeId)
                throw new InvalidOperationException(
                    "The receipt's group identity changed. Refresh the "
                    + "complete receipt before saving.");
            // Because every multi-allocation receipt is now explicitly
            // grouped, an old split loses its singleton membership. Require
            // a complete legacy pair so singleton editing cannot strand or
            // orphan one side of the allocation.
            if (legacySplit is not null
                && old.Count != (string.IsNullOrWhiteSpace(
                    legacySplit.IncomeId2) ? 1 : 2))
                throw new InvalidOperationException(
                    "The original split receipt is incomplete. Synchronize "
                    + "and review it before changing its allocation "
                    + "membership.");
            // Legacy pair rows with no group id are skipped by this check; the pair count above
            // covers them.
            EnsureGroupsComplete(old);
            // When earlier rows exist, each entered fund's new amount is spread in proportion over
            // that fund's saved rows. The saved distribution is kept rather than the current split
            // rule being reapplied. For a legacy split's selected fund, every earlier row is a
            // source.
            if (old.Count > 0)
            {
                var retained = new List<ExpandedIncomeFund>();
                foreach (var input in inputs)
                {
                    var sources = legacySplit?.SelectedFundId == input.FundId
                        ? old.ToList()
                        : old.Where(i =>
                            (i.EnteredFundId ?? i.FundId) == input.FundId)
                            .ToList();
                    // A fund that was not in the receipt before uses the rows Expand produced.
                    if (sources.Count == 0)
                    {
                        retained.AddRange(expanded.Where(r =>
                            r.EnteredFundId == input.FundId));
                        continue;
                    }
                    var sourceTotal = sources.Sum(i => i.Amount);
                    // For example, earlier rows of 60 and 40 with a new amount of 50 give 30 and
                    // 20. Three rows of 1 with a new amount of 10.00 give 3.33 each, and the first
                    // takes the missing cent to reach 3.34.
                    var values = sources.Select(i => decimal.Round(
                        input.Amount * i.Amount / sourceTotal,
                        2)).ToArray();
                    values[0] += input.Amount - values.Sum();
                    // A saved target fund that no longer exists, or a share that rounds to zero,
                    // blocks keeping the distribution.
                    if (values.Any(a => a <= 0)
                        || sources.Any(i => !funds.Any(
                            f => f.FundId == i.FundId)))
                        throw new InvalidOperationException(
                            "The saved fund distribution cannot be retained "
                            + "with these amounts or available funds.");
                    for (var index = 0; index < sources.Count; index++)
                        retained.Add(new ExpandedIncomeFund(
                            input.FundId,
                            sources[index].FundId,
                            input.IncomeTypeId,
                            values[index]));
                }
                expanded = retained;
            }
            await RequireIncomeNormalOperationUnpostedAsync(
                db, organizationId, old);
            // Earlier rows are checked against the period of their deposit date when set, or their
            // donation date otherwise. The new values are checked against the donation date.
            foreach (var source in old)
                await FinancialReconciliationService.EnsurePeriodOpenAsync(
                    db, organizationId, source.BankAccountId,
                    source.DepositDate ?? source.DonationDate);
            await FinancialReconciliationService.EnsurePeriodOpenAsync(
                db, organizationId, shared.BankAccountId, shared.DonationDate);
            // The group id is chosen in this order: the named group, the legacy split id, the
            // row's existing group id, the row's own id, then a new ULID. An ungrouped row
            // therefore becomes the group id of its own receipt.
            var group = existingGroupId
                ?? legacySplit?.IncomeSplitFundAllocationEntityId
                ?? standalone?.IncomeGroupId
                ?? standalone?.IncomeId ?? UlidGenerator.NewUlid();
            // Matching tries the same entered and receiving fund first. For a legacy split it then
            // tries the same receiving fund, and for an ungrouped single row that row itself. Each
            // earlier row is reused at most once, and allocations left unmatched get new rows.
            var reusable = old.ToList();
            foreach (var allocation in expanded)
            {
                var match = reusable.FirstOrDefault(i =>
                    (i.EnteredFundId ?? i.FundId)
                        == allocation.EnteredFundId
                    && i.FundId == allocation.FundId);
                match ??= legacySplit is not null
                    ? reusable.FirstOrDefault(i => i.FundId == allocation.FundId)
                    : null;
                match ??= standalone is not null
                    && legacySplit is null
                    && string.IsNullOrWhiteSpace(standalone.IncomeGroupId)
                    ? reusable.FirstOrDefault(i => i.IncomeId == standalone.IncomeId)
                    : null;
                if (match is null)
                {
                    match = new IncomeEntity();
                    db.Incomes.Add(match);
                }
                else reusable.Remove(match);
                // Every row gets the same group id, total and count, which are the values
                // EnsureGroupsComplete checks the next time this receipt is saved.
                match.OrganizationId = organizationId;
                match.IncomeGroupId = group;
                match.EnteredFundId = allocation.EnteredFundId;
                match.IncomeGroupTotal = shared.Amount;
                match.IncomeGroupAllocationCount = expanded.Count;
                match.FundId = allocation.FundId;
                match.IncomeTypeId = allocation.IncomeTypeId;
                match.Amount = allocation.Amount;
                match.DonorId = shared.DonorId;
                match.DonorTypeId = shared.DonorTypeId;
                match.PaymentMethodId = shared.PaymentMethodId;
                match.TransactionId = shared.TransactionId;
                match.BankAccountId = shared.BankAccountId;
                match.DonationDate = shared.DonationDate;
                match.Notes = shared.Notes;
                match.Restriction = shared.Restriction;
            }
            // Earlier rows that were not reused are soft-deleted with a Unix-seconds timestamp.
            // Ungrouped rows from a legacy pair also get the group id, so they stay tied to the
            // receipt.
            var deletedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            foreach (var old1 in reusable)
            {
                if (legacySplit is not null
                    && string.IsNullOrWhiteSpace(old1.IncomeGroupId))
                    old1.IncomeGroupId = group;
                old1.IsDeleted = true;
                old1.DeletedAtUtc = deletedAt;
            }
            // The legacy split record is soft-deleted because membership now rests on the group id
            // alone.
            if (legacySplit is not null)
            {
                legacySplit.IsDeleted = true;
                legacySplit.DeletedAtUtc = deletedAt;
            }
            // Only a transaction opened here is committed. If an exception occurs before that, it
            // is disposed without a commit.
            await db.SaveChangesAsync();
            if (ownedTransaction is not null) await ownedTransaction.CommitAsync();
        }
        finally
        {
            if (ownedTransaction is not null) await ownedTransaction.DisposeAsync();
        }
    }
}
