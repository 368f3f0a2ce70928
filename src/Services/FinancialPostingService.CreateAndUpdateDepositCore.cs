/*
 * Posts a bank deposit built from selected income allocations, and corrects an existing deposit's
 * date and reference. Creation merges each selected income's cohort into one deposit cohort,
 * validates it, stamps every live income row with the new batch id and date, and adds a batch
 * record plus one allocation snapshot per income. Correction reads the batch's cohort, rewrites
 * the batch's date and reference and the date on its linked incomes, and leaves allocation rows as
 * they are. Both paths open their own context, check the actor first, and hand the cohort and full
 * operation list to SaveAndSubmitAsync in one submission.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Helpers;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

/// <summary>
/// Deposit posting, correction and reversal. Every selected receipt allocation must be undeposited,
/// uncleared and belong to the deposit's bank account. Saving both slip snapshots and allocation links
/// in one protected submission makes the financial result atomic.
/// </summary>
public sealed partial class FinancialPostingService : IFinancialPostingService, IFinancialApprovalService, IFinancialStatementService, IFinancialPeriodService, IFinancialAdjustmentPostingService
{
    private async Task<FinancialPostingResult> CreateDepositCoreAsync(string? actor, string organizationId, string bankAccountId, DateTime depositDate, string? reference, IEnumerable<string>? selectedIncomeIds, CancellationToken cancellationToken)
    {
        RequireActor(actor);

        // Blank ids are dropped and duplicates removed by ordinal comparison. Taking
        // MaximumRecords + 1 is enough to detect an oversized selection without copying all of it.
        // A null selection becomes an empty array, which the next check rejects.
        string[] incomeIds = selectedIncomeIds?.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).Take(MaximumRecords + 1).ToArray() ?? [];
        if (incomeIds.Length is < 1 or > MaximumRecords) throw new InvalidOperationException("Select between one and 100 income allocations for a bounded deposit.");

        await using CharitySyncDbContext context = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Keyed by Key(row), so a row reached through several incomes' cohorts is held once, with
        // the later read replacing the earlier.
        Dictionary<string, FinancialConflictGroupRecord> records = new(StringComparer.Ordinal);
        foreach (string id in incomeIds)
        {
            Cohort cohort = await ReadCohortAsync(context, organizationId, "Income", id, cancellationToken).ConfigureAwait(false);
            foreach (FinancialConflictGroupRecord row in cohort.Records) records[Key(row)] = row;
            // Checked after each cohort so reading stops as soon as the merged set passes the
            // limit, not after all incomes are read.
            if (records.Count > MaximumRecords) throw new InvalidOperationException("This deposit exceeds the complete-allocation limit. Make smaller deposits.");
        }

        // The id is generated before validation because the merged cohort is named by it.
        string batchId = UlidGenerator.NewUlid();
        Cohort batch = new("Deposit", batchId, "DepositBatches", batchId, Ordered(records.Values));
        await RequireCleanAsync(context, organizationId, batch, cancellationToken).ConfigureAwait(false);
        await RequireMonetaryIncomeAsync(context, organizationId, batch.Records, cancellationToken).ConfigureAwait(false);
        // Only live income rows are deposited. Other cohort rows, and deleted incomes, ride along
        // unchanged.
        FinancialConflictGroupRecord[] selected = records.Values.Where(row => row.TableName == "Income" && !Deleted(row.Record)).ToArray();
        // DepositDate must be missing or JSON null. Any other value, even an empty string, counts
        // as already deposited.
        if (selected.Length == 0 || selected.Any(row => Text(row.Record, "BankAccountId") != bankAccountId || Bool(row.Record, "Cleared") || !string.IsNullOrEmpty(Text(row.Record, "DepositBatchId")) || Property(row.Record, "DepositDate").ValueKind is not (System.Text.Json.JsonValueKind.Undefined or System.Text.Json.JsonValueKind.Null)))
            throw new InvalidOperationException("Every receipt allocation must be undeposited, uncleared and belong to the selected bank account.");

        DepositBatchEntity batchEntity = new()
        {
            DepositBatchId = batchId,
            OrganizationId = organizationId,
            BankAccountId = bankAccountId,
            DepositDate = depositDate.Date,
            Reference = Normalize(reference),
            TotalAmount = selected.Sum(row => Money(row.Record, "Amount")),
            PostedAtUtc = 0,
            PostedByMemberId = memberContext.MemberId,
        };

        // Every cohort row stays in the operation list, so the submission covers the whole cohort.
        // Only live income rows gain the batch id and date.
        List<FinancialConflictGroupRecord> operations = [.. records.Values.Select(row => row.TableName == "Income" && !Deleted(row.Record) ? Set(row, ("DepositBatchId", batchId), ("DepositDate", depositDate.Date)) : row)];
        operations.Add(Record(context, "DepositBatches", batchId, batchEntity));
        foreach (FinancialConflictGroupRecord source in selected)
        {
            // Captures date, notes and amount as they stand at posting, so later edits to the
            // income leave the slip unchanged.
            DepositBatchAllocationEntity allocation = new()
            {
                OrganizationId = organizationId,
                DepositBatchId = batchId,
                IncomeId = source.RecordId,
                DonationDate = Date(source.Record, "DonationDate"),
                DescriptionSnapshot = Text(source.Record, "Notes"),
                AmountSnapshot = Money(source.Record, "Amount"),
            };
            // Keyed by the id the allocation entity holds after construction, since none is
            // assigned here.
            operations.Add(Record(context, "DepositBatchAllocations", allocation.DepositBatchAllocationId, allocation));
        }

        return await SaveAndSubmitAsync(
            context,
            organizationId,
            batch,
            Ordered(operations),
            "CreateDeposit",
            "Post a complete bank deposit and retain the immutable allocation slip.",
            cancellationToken,
            "BankAccountView").ConfigureAwait(false);
    }

    private async Task<FinancialPostingResult> UpdateDepositCoreAsync(string? actor, string organizationId, string batchId, DateTime depositDate, string? reference, CancellationToken cancellationToken)
    {
        RequireActor(actor);
        await using CharitySyncDbContext context = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        Cohort cohort = await ReadCohortAsync(context, organizationId, "DepositBatches", batchId, cancellationToken).ConfigureAwait(false);
        await RequireCleanAsync(context, organizationId, cohort, cancellationToken).ConfigureAwait(false);
        EnsureActiveDeposit(cohort);
        // An income gets the new date only while it is live and still points at this batch.
        // Allocation rows pass through untouched.
        List<FinancialConflictGroupRecord> operations = [.. cohort.Records.Select(row => row.TableName == "DepositBatches"
            ? Set(row, ("DepositDate", depositDate.Date), ("Reference", Normalize(reference)))
            : row.TableName == "Income" && !Deleted(row.Record) && Text(row.Record, "DepositBatchId") == batchId
                ? Set(row, ("DepositDate", depositDate.Date))
                : row)];
        // Runs after the rewrites and may append further records to the same operation list before
        // submission.
        AddLegacyDepositSnapshots(context, cohort, operations);
        return await SaveAndSubmitAsync(context, organizationId, cohort, operations, "UpdateDeposit", "Correct the deposit date or bank reference without changing its immutable allocation slip.", cancellationToken, "BankAccountView").ConfigureAwait(false);
    }
}
