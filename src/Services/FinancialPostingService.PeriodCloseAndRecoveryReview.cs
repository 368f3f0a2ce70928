/*
 * Closes an accounting period by saving a period-lock record, and checks the proof that travels
 * with period close and reopen commands. It also builds a review of an accepted recovery command.
 * ClosePeriodAsync runs inside the sync coordinator and reads the existing close cohort and the
 * period's evidence through one context. It then requires reconciled statements covering every
 * day, valid payment and deposit groups, and a balanced ledger. After that it stamps the ledger
 * fingerprint on the close and submits the close with the serialized evidence. The other
 * validators recheck that submission from the command side: a single proposed lock, a captured
 * evidence blob within 2 MiB whose rows all belong to the organization, and an accepted row
 * matching the request with its timestamp and actor set.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CharitySync.Services;

public sealed partial class FinancialPostingService : IFinancialPostingService, IFinancialApprovalService, IFinancialStatementService, IFinancialPeriodService, IFinancialAdjustmentPostingService
{
    public Task<FinancialPostingResult> ClosePeriodAsync(string organizationId, DateTime periodStart, DateTime periodEnd, string reason,
        string memberId, CancellationToken cancellationToken = default) =>
        syncCoordinator.ExecuteAsync(async () => {
        RequireActor(memberId); RequirePeriodReason(reason);
        // An end date equal to DateTime.MaxValue's date is rejected because the coverage loop in
        // ValidatePeriodCloseReadiness moves its cursor to one day past a clipped end, and
        // AddDays(1) on that date would throw. Only the dates are compared, so a one-day period
        // with start equal to end is allowed.
        if (string.IsNullOrWhiteSpace(organizationId) || periodEnd.Date < periodStart.Date || periodEnd.Date == DateTime.MaxValue.Date) throw new InvalidOperationException("Select an organization and a valid accounting-period start and end date.");
        var close = new FinancialPeriodCloseEntity { OrganizationId = organizationId, PeriodStart = periodStart.Date, PeriodEnd = periodEnd.Date, Reason = reason.Trim() };
        await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Passing the proposed close lets this read succeed when no row is stored yet. The cohort
        // then comes back empty, or it holds the stored row if one with this id already exists.
        var group = await ReadPeriodCohortAsync(db, organizationId, close.FinancialPeriodCloseId, cancellationToken, close).ConfigureAwait(false);
        var evidence = await ReadPeriodEvidenceAsync(db, organizationId, close.FinancialPeriodCloseId, cancellationToken, close).ConfigureAwait(false);
        await RequirePeriodCleanAsync(db, organizationId, evidence, cancellationToken).ConfigureAwait(false);
        // Readiness runs before the group checks, so an overlapping close or a bank-coverage
        // problem is reported ahead of a broken payment or deposit.
        ValidatePeriodCloseReadiness(evidence, close); ValidatePeriodFinancialGroups(evidence);
        // The ledger is rebuilt by a separate control service that receives the context factory
        // rather than this db. It uses the already-truncated start and end dates.
        var journal = await new FinancialAccountingControlService(dbContextFactory, null, null).BuildGeneralLedgerAsync(organizationId, close.PeriodStart, close.PeriodEnd, cancellationToken).ConfigureAwait(false);
        if (journal.DebitTotal != journal.CreditTotal) throw new InvalidOperationException("The derived general ledger is not balanced. No accounting period was closed.");
        // The line count, both totals, the hash and the schema version are stored on the close, so
        // the lock records which ledger it was taken over.
        close.JournalLineCount = journal.Lines.Count; close.DebitTotal = journal.DebitTotal; close.CreditTotal = journal.CreditTotal;
        close.JournalSha256 = journal.Sha256; close.JournalSchemaVersion = journal.JournalSchemaVersion;
        var closeRecord = Record(db, "FinancialPeriodCloses", close.FinancialPeriodCloseId, close);
        // The one close record is the only proposed change. The journal summary travels in the
        // payload, and the evidence list travels as a JSON string that SerializePeriodEvidence
        // refuses to produce above 2 MiB.
        return await SaveAndSubmitAsync(db, organizationId, group, new[] { closeRecord }, "ClosePeriod", close.Reason, cancellationToken,
            "BankAccountView", new Dictionary<string, object> { ["periodJournal"] = new { journal.JournalSchemaVersion, journal.Lines.Count, journal.DebitTotal, journal.CreditTotal, journal.Sha256 } },
            SerializePeriodEvidence(evidence)).ConfigureAwait(false);
        }, cancellationToken);

    private static void RequirePeriodReason(string reason)
    {
        // Whitespace-only reasons fail. The length is measured after trimming, which matches the
        // trimmed Reason stored on the close.
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length > MaximumStatementRecords) throw new InvalidOperationException("Enter an accounting-period audit reason of at most 1,000 characters.");
    }

    /// <summary>
    /// Every live expense transaction must form a valid Payment cohort with its budget lines. Every
    /// live, unreversed deposit batch must form a valid Deposit cohort with its receipts and
    /// allocations. The first failure is rethrown with the record id and the original exception as
    /// its inner exception.
    /// </summary>
    private static void ValidatePeriodFinancialGroups(IReadOnlyList<FinancialConflictGroupRecord> evidence) {
        foreach (var header in evidence.Where(row => row.TableName == "ExpenseTransactions" && !Deleted(row.Record))) {
            // Because && binds tighter than ||, this selects the header itself plus the
            // BudgetExpenses rows whose ExpenseTransactionId equals the header id.
            var records = evidence.Where(row => row == header || row.TableName == "BudgetExpenses" && Text(row.Record, "ExpenseTransactionId") == header.RecordId).ToArray();
            try { ValidateCohort(new Cohort("Payment", header.RecordId, header.TableName, header.RecordId, records)); }
            catch (InvalidOperationException ex) { throw new InvalidOperationException("Payment " + header.RecordId + " has missing or inconsistent allocations. Review the complete payment before closing books.", ex); }
        }
        // An original deposit header and its splits must be the exact settled group.
        foreach (var batch in evidence.Where(row => row.TableName == "DepositBatches" && !Deleted(row.Record) && !Bool(row.Record, "IsReversed"))) {
            var receipts = evidence.Where(row => row.TableName == "Income" && Text(row.Record, "DepositBatchId") == batch.RecordId).ToArray();
            var receiptIds = receipts.Select(row => row.RecordId).ToHashSet(StringComparer.Ordinal);
            // A split allocation joins the deposit when either IncomeId1 or IncomeId2 names one of
            // its receipts. Missing ids become the empty string, so the set lookup never receives
            // null.
            var records = new[] { batch }.Concat(receipts).Concat(evidence.Where(row => row.TableName == "DepositBatchAllocations" && Text(row.Record, "DepositBatchId") == batch.RecordId ||
                (row.TableName == "IncomeSplitFundAllocation" && (receiptIds.Contains(Text(row.Record, "IncomeId1") ?? "") || receiptIds.Contains(Text(row.Record, "IncomeId2") ?? ""))))).ToArray();
            try { ValidateCohort(new Cohort("Deposit", batch.RecordId, batch.TableName, batch.RecordId, records)); }
            catch (InvalidOperationException ex) { throw new InvalidOperationException("Deposit " + batch.RecordId + " has missing or inconsistent receipts. Review the complete deposit before closing books.", ex); }
        }
    }

    /// <summary>
    /// An empty cohort passes, which is the state of a brand-new close. A cohort with more than one
    /// record, or with any record that is not this exact close, fails.
    /// </summary>
    private static void ValidatePeriodCohort(Cohort group) {
        if (group.Kind != "Period" || group.Records.Count > 1 || group.Records.Any(row => row.TableName != "FinancialPeriodCloses" || row.RecordId != group.Id))
            throw new InvalidOperationException("The accounting-period operation may contain only its one identified period lock.");
    }

    private static async Task<Cohort> ReadPeriodCohortAsync(CharitySyncDbContext db, string org, string closeId, CancellationToken ct,
        FinancialPeriodCloseEntity? proposedClose = null) {
        if (string.IsNullOrWhiteSpace(org) || string.IsNullOrWhiteSpace(closeId)) throw new InvalidOperationException("Select an identified accounting period.");
        // Query filters are ignored so that rows hidden by them are still found.
        // SingleOrDefaultAsync throws if two rows share the organization and close id.
        var close = await db.FinancialPeriodCloses.AsNoTracking().IgnoreQueryFilters().SingleOrDefaultAsync(row => row.OrganizationId == org && row.FinancialPeriodCloseId == closeId, ct).ConfigureAwait(false);
        // Without a proposed close (the reopen path), the stored row must exist.
        if (close == null && proposedClose == null) throw new InvalidOperationException("The accounting-period close is missing. Synchronize before reopening it.");
        return new("Period", closeId, "FinancialPeriodCloses", closeId, close != null ? new[] { Record(db, "FinancialPeriodCloses", closeId, close) } : Array.Empty<FinancialConflictGroupRecord>());
    }

    private static void ValidatePeriodCloseReadiness(IReadOnlyList<FinancialConflictGroupRecord> evidence, FinancialPeriodCloseEntity close) {
        var start = close.PeriodStart.Date; var end = close.PeriodEnd.Date;
        // Intervals are inclusive. For example, an active close from Jan 1 to Jan 31 blocks a new
        // period running from Jan 31 to Feb 28, because Jan 1 <= Feb 28 and Jan 31 >= Jan 31.
        // Deleted or reopened closes are ignored.
        if (evidence.Any(row => row.TableName == "FinancialPeriodCloses" && !Deleted(row.Record) && !Bool(row.Record, "IsReopened") && Date(row.Record, "PeriodStart").Date <= end && Date(row.Record, "PeriodEnd").Date >= start))
            throw new InvalidOperationException("This date range overlaps an already closed accounting period.");
        // Periods close in date order. For example, with March closed, closing January fails until
        // March is reopened, even though the two ranges do not overlap.
        if (evidence.Any(row => row.TableName == "FinancialPeriodCloses" && !Deleted(row.Record) && !Bool(row.Record, "IsReopened") && Date(row.Record, "PeriodEnd").Date > end))
            throw new InvalidOperationException("Reopen later closed accounting periods before closing an earlier date range.");
        var accounts = evidence.Where(row => row.TableName == "BankAccounts" && !Deleted(row.Record)).ToArray();
        if (accounts.Length == 0) throw new InvalidOperationException("At least one active bank account with reconciled statement coverage is required before closing the books.");
        var cycles = evidence.Where(row => row.TableName == "BankStatementCycles" && !Deleted(row.Record)).Select(row => {
            var finish = Date(row.Record, "CycleDate").Date;
            var previous = evidence.Where(other => other.TableName == "BankStatementCycles" && !Deleted(other.Record) &&
                Text(other.Record, "BankAccountId") == Text(row.Record, "BankAccountId") && Date(other.Record, "CycleDate").Date < finish).Select(other => (DateTime?)Date(other.Record, "CycleDate").Date).Max();
            // A cycle's start is its parsed StatementStartDate if that field is present. Otherwise
            // it is the day after the same account's previous CycleDate, and otherwise the first
            // of the CycleDate's month. For example, cycles dated Jan 31 and Feb 28 with no start
            // dates span Jan 1 to Jan 31 and Feb 1 to Feb 28.
            var declaredStart = DateTime.TryParse(Text(row.Record, "StatementStartDate"), out var parsed) ? parsed.Date : previous?.AddDays(1) ?? new DateTime(finish.Year, finish.Month, 1);
            return (Row: row, Start: declaredStart, End: finish);
        }).ToArray();
        // This check spans all non-deleted statement cycles, not only those of the accounts
        // selected above.
        if (cycles.Any(cycle => cycle.Start <= end && cycle.End >= start && !Bool(cycle.Row.Record, "IsReconciled")))
            throw new InvalidOperationException("Reconcile every bank statement overlapping this accounting period before closing its books.");
        foreach (var account in accounts) {
            var covered = start; DateTime? previousEnd = null;
            // Cycles are walked in start order while a covered cursor tracks the first day not yet
            // covered. For a period of Jan 1 to Mar 31 with monthly cycles, the cursor moves to
            // Feb 1, then Mar 1, then Apr 1, so coverage passes.
            foreach (var cycle in cycles.Where(cycle => Text(cycle.Row.Record, "BankAccountId") == account.RecordId && cycle.Start <= end && cycle.End >= start).OrderBy(cycle => cycle.Start).ThenBy(cycle => cycle.End)) {
                var clippedStart = cycle.Start < start ? start : cycle.Start; var clippedEnd = cycle.End > end ? end : cycle.End;
                // This runs before the gap test, so overlapping clipped ranges are reported even
                // when a gap also exists.
                if (previousEnd != null && clippedStart <= previousEnd) throw new InvalidOperationException("Reconciled bank statements overlap within the selected accounting period. Review their actual statement date ranges before closing.");
                previousEnd = clippedEnd;
                // A cycle starting after the cursor leaves a gap. For example, if February is
                // missing, the March cycle starts after a cursor of Feb 1, the loop stops, and the
                // check below fails.
                if (cycle.Start > covered) break;
                if (cycle.End < cycle.Start) break;
                if (clippedEnd >= covered) covered = clippedEnd.AddDays(1);
            }
            if (covered <= end) throw new InvalidOperationException("Every active bank account needs reconciled statement coverage for every day of the selected accounting period; a statement month or date range is missing.");
        }
    }

    private static Task EnsurePeriodOperationOpenAsync(CharitySyncDbContext db, string org, Cohort group, IReadOnlyList<FinancialConflictGroupRecord> proposed, string operation, CancellationToken ct) {
        // The operation must be a close or a reopen with exactly one proposed record. That record
        // must be the group's own FinancialPeriodCloses row, belong to this organization and not
        // be deleted.
        if (operation is not "ClosePeriod" and not "ReopenPeriod" || proposed.Count != 1 || proposed.Single().TableName != "FinancialPeriodCloses" || proposed.Single().RecordId != group.Id || Text(proposed.Single().Record, "OrganizationId") != org || Deleted(proposed.Single().Record))
            throw new InvalidOperationException("Only one identified accounting-period lock may be changed by this operation.");
        return Task.CompletedTask;
    }

    private static void ValidatePeriodAccepted(CharitySyncDbContext db, FinancialGroupCommandEntity command, FinancialGroupCommandResult result) {
        using var payload = JsonDocument.Parse(command.PayloadJson);
        var operation = Text(payload.RootElement, "operation");
        var requested = RequestRecords(command).Single();
        var fresh = result.Snapshot.Records.Single();
        // A close is confirmed by its Closed fields and a reopen by its Reopened fields; any other
        // operation is rejected in the next condition.
        var controls = operation == "ClosePeriod" ? new[] { "ClosedAtUtc", "ClosedByMemberId" } : new[] { "ReopenedAtUtc", "ReopenedByMemberId" };
        // The requested and saved records must produce the same BusinessJson for the chosen
        // control fields. In addition, the saved timestamp must be a positive JSON integer, and
        // the saved actor must be the command's member.
        if (operation is not ("ClosePeriod" or "ReopenPeriod") || BusinessJson(db, requested, controls) != BusinessJson(db, fresh, controls) ||
            Property(fresh.Record, controls[0]).ValueKind != JsonValueKind.Number || !Property(fresh.Record, controls[0]).TryGetInt64(out var accepted) || accepted <= 0L || Text(fresh.Record, controls[1]) != command.MemberId)
            throw new InvalidOperationException("The accounting-period confirmation does not match its exact saved close, journal fingerprint or authenticated actor and timestamp.");
    }

    private static string SerializePeriodEvidence(IReadOnlyList<FinancialConflictGroupRecord> evidence) {
        var serialized = JsonSerializer.Serialize(evidence);
        // The limit is counted in UTF-8 bytes, not characters: 2,097,152 bytes is 2 MiB. The same
        // bound is enforced again when the captured proof is read back.
        if (Encoding.UTF8.GetByteCount(serialized) > 2097152)
            throw new InvalidOperationException("The private accounting-period dependency proof exceeds 2 MiB. No partial close was submitted.");
        return serialized;
    }

    private static IReadOnlyList<FinancialConflictGroupRecord> ValidatePeriodCapture(FinancialGroupCommandEntity command, Capture capture) {
        using var payload = JsonDocument.Parse(command.PayloadJson);
        var operation = Text(payload.RootElement, "operation");
        // A close must capture no originals because it creates the lock. A reopen must capture
        // exactly one original, the close row whose id is the command's group id. Both operations
        // need a non-blank proof within 2 MiB.
        if (operation is not ("ClosePeriod" or "ReopenPeriod") || (operation == "ClosePeriod" && capture.Originals.Count != 0) ||
            (operation == "ReopenPeriod" && (capture.Originals.Count != 1 || capture.Originals[0].TableName != "FinancialPeriodCloses" || capture.Originals[0].RecordId != command.GroupId)) ||
            string.IsNullOrWhiteSpace(capture.PeriodEvidenceJson) || Encoding.UTF8.GetByteCount(capture.PeriodEvidenceJson) > 2097152)
            throw new InvalidOperationException("The private accounting-period proof is missing or does not match its immutable close operation.");
        var evidence = JsonSerializer.Deserialize<FinancialConflictGroupRecord[]>(capture.PeriodEvidenceJson, JsonOptions) ?? throw new InvalidOperationException("The private accounting-period dependency proof is invalid.");
        ValidatePeriodEvidence(evidence, command.OrganizationId);
        // A reopen carries only period-close rows, so it cannot bring in substitute financial
        // source rows.
        if (operation == "ReopenPeriod" && evidence.Any(row => row.TableName != "FinancialPeriodCloses"))
            throw new InvalidOperationException("An accounting-period reopen may capture only its immutable close history, not replacement financial source rows.");
        return evidence;
    }

    private static void ValidatePeriodEvidence(IReadOnlyList<FinancialConflictGroupRecord> evidence, string org)
    {
        // The row count must be between 1 and MaximumPeriodDependencyRecords, and Key values must
        // be unique under ordinal comparison. Null rows are caught before Key is computed, because
        // || short-circuits. IncomeTypes rows may also have an empty organization or the
        // "__global__" value; every other table must match the organization exactly.
        if (evidence.Count is < 1 or > MaximumPeriodDependencyRecords || evidence.Any(row => row == null) || evidence.Select(Key).Distinct(StringComparer.Ordinal).Count() != evidence.Count ||
            evidence.Any(row => !(PeriodFinancialTables.Contains(row.TableName) || PeriodReferenceTables.Contains(row.TableName)) || row.Record.ValueKind != JsonValueKind.Object || HasAliases(row.Record) || string.IsNullOrWhiteSpace(row.RecordId) || (row.TableName != "IncomeTypes" && Text(row.Record, "OrganizationId") != org) || (row.TableName == "IncomeTypes" && Text(row.Record, "OrganizationId") is { Length: > 0 } organizationId && organizationId != org && organizationId != "__global__")))
            throw new InvalidOperationException("The private accounting-period dependency proof is incomplete, mixed-organization or exceeds its safe bound.");
    }

    public Task<FinancialPostingRecoveryReview> ReviewAcceptedRecoveryAsync(string organizationId, string memberId, string commandId,
            CancellationToken cancellationToken = default) =>
            syncCoordinator.ExecuteAsync(async () => {
                // The member is checked again after the reads, so a review is built only if the
                // member still passes at that point.
                RequireMember(memberId);
                await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
                // The command is loaded by organization, member and command id, and access to it
                // is checked before any canonical state is read.
                var command = await RequireRecoveryCommandAsync(db, organizationId, memberId, commandId, cancellationToken).ConfigureAwait(false);
                await RequireRecoveryAccessAsync(command).ConfigureAwait(false);
                var fresh = await ReadRecoveryCanonicalAsync(db, command, cancellationToken).ConfigureAwait(false);
                var state = await ReadRecoveryStateAsync(db, command, fresh, cancellationToken).ConfigureAwait(false);
                RequireMember(memberId);
                return BuildRecoveryReview(db, command, fresh, state);
            }, cancellationToken);
}
