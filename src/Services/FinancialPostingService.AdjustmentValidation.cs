/*
 * Validates correction adjustments (donor refunds, expense voids, vendor credits, and bank or fund
 * transfers) against the group of receipt, payment and prior-correction records they belong to.
 * PrepareAdjustmentSource fills a new correction's source identity, bank account and fund fields
 * from that group and caps its amount at what is still uncorrected. ValidateAdjustmentTimeline
 * replays the correction history fund by fund. EnsureAdjustmentOperationOpenAsync requires the
 * proposed group to differ from the stored one only by one appended adjustment and checks it
 * against the database. ValidateAdjustmentCohort and ValidateAdjustmentAccepted check the stored
 * history and the accepted result, and every method rejects by throwing InvalidOperationException.
 */
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed partial class FinancialPostingService :
    IFinancialPostingService,
    IFinancialApprovalService,
    IFinancialStatementService,
    IFinancialPeriodService,
    IFinancialAdjustmentPostingService
{
    /// <summary>
    /// Writes the correction's source fields from the group's non-deleted source rows: Income for
    /// DonorRefund and BudgetExpenses for other types. A reversal only has its stored fields
    /// checked against the source, and the method returns without changing it.
    /// </summary>
    private static void PrepareAdjustmentSource(
        Cohort group, FinancialAdjustmentEntity adjustment)
    {
        // An AdjustmentType string that is not a FinancialAdjustmentType member is rejected before
        // any field is touched.
        if (!Enum.TryParse<FinancialAdjustmentType>(adjustment.AdjustmentType, out var type))
            throw new InvalidOperationException("Unsupported adjustment type.");
        // Transfers correct no receipt or payment, so they leave the adjustment unchanged.
        if (type is FinancialAdjustmentType.Transfer or FinancialAdjustmentType.FundTransfer)
            return;
        var sourceTable = type == FinancialAdjustmentType.DonorRefund
            ? "Income" : "BudgetExpenses";
        var source = group.Records.Where(row =>
            row.TableName == sourceTable && !Deleted(row.Record)).ToArray();
        if (source.Length == 0)
            throw new InvalidOperationException("The complete original receipt or payment is missing or deleted.");
        // portions is the per-fund split of the source, and its length decides further down
        // whether a single FundId can be used.
        var portions = SourceAdjustmentFunds(group, type == FinancialAdjustmentType.DonorRefund);
        // All source rows must name one non-blank bank account; two Income rows on accounts A and
        // B give two entries and fail.
        var accounts = source.Select(row => Text(row.Record, "BankAccountId")).Distinct(
            StringComparer.Ordinal).ToArray();
        if (accounts.Length != 1 || string.IsNullOrWhiteSpace(accounts[0]))
            throw new InvalidOperationException("The complete source must identify one bank account.");
        // Only calendar dates are compared, so a correction on the same day as its source passes.
        // Refunds use DonationDate and payments use DateOccurred.
        if (source.Any(row => adjustment.EffectiveDate.Date < Date(
            row.Record, type == FinancialAdjustmentType.DonorRefund
                ? "DonationDate" : "DateOccurred").Date))
        {
            throw new InvalidOperationException("A correction cannot be effective before its original receipt or payment.");
        }
        var sourceType = type == FinancialAdjustmentType.DonorRefund
            ? "Income" : "ExpenseTransaction";
        // For payments, an ExpenseTransactions row supplies the source id when present;
        // SingleOrDefault throws if there is more than one.
        var repayment = type == FinancialAdjustmentType.DonorRefund
            ? null : group.Records.SingleOrDefault(row => row.TableName == "ExpenseTransactions");
        // Without that row, a refund takes the ordinally smallest Income id, so the choice does
        // not depend on row order, and a payment needs exactly one BudgetExpenses row because
        // Single throws otherwise.
        var sourceId = repayment?.RecordId ?? (type == FinancialAdjustmentType.DonorRefund
            ? source.Select(row => row.RecordId).Order(StringComparer.Ordinal).First()
            : source.Single().RecordId);
        if (!string.IsNullOrWhiteSpace(adjustment.ReversesFinancialAdjustmentId))
        {
            // A reversal must keep the recorded source type and point at a row in the group (for
            // payments an ExpenseTransactions row also counts). It must also name the same account
            // on the side the original used: source for refunds and destination for voids and
            // credits.
            if (adjustment.SourceRecordType != sourceType ||
                !group.Records.Any(row => row.RecordId == adjustment.SourceRecordId &&
                    (row.TableName == sourceTable || (type != FinancialAdjustmentType.DonorRefund &&
                     row.TableName == "ExpenseTransactions"))) ||
                (type == FinancialAdjustmentType.DonorRefund ?
                    adjustment.SourceBankAccountId :
                    adjustment.DestinationBankAccountId) != accounts[0])
            {
                throw new InvalidOperationException("The original correction no longer matches its complete source account or fund. Review that historical evidence before reversing it.");
            }
            return;
        }
        // Any caller-supplied source fields are overwritten. Refunds record the account as the
        // source side and voids or credits as the destination side, and DestinationFundId is
        // always cleared.
        adjustment.SourceRecordType = sourceType;
        adjustment.SourceRecordId = sourceId;
        adjustment.DestinationFundId = null;
        adjustment.SourceBankAccountId = type == FinancialAdjustmentType.DonorRefund ?
            accounts[0] : null;
        adjustment.DestinationBankAccountId = type == FinancialAdjustmentType.DonorRefund ?
            null : accounts[0];
        var sourceTotal = source.Sum(row => Money(row.Record, "Amount"));

        // corrected sums the active original corrections of the same family and leaves out
        // reversals and the corrections they reversed. For example, refunds of 30 and 20 with the
        // 20 reversed give corrected = 30.
        var corrections = group.Records.Where(row =>
            row.TableName == "FinancialAdjustments" && !Deleted(row.Record)).ToArray();
        var reversed = corrections.Select(row => Text(row.Record,
            "ReversesFinancialAdjustmentId")).Where(value => !string.IsNullOrWhiteSpace(value)).ToHashSet(
            StringComparer.Ordinal);
        var corrected = corrections.Where(row =>
            string.IsNullOrWhiteSpace(Text(row.Record, "ReversesFinancialAdjustmentId")) &&
            !reversed.Contains(row.RecordId) &&
            (type == FinancialAdjustmentType.DonorRefund
                ? Text(row.Record, "AdjustmentType") == "DonorRefund"
                : Text(row.Record, "AdjustmentType") is "ExpenseVoid" or "VendorCredit"))
            .Sum(row => Money(row.Record, "Amount"));
        // A void covers the whole payment, so it is refused while any void or credit is active,
        // and its amount is forced to the source total whatever was entered.
        if (type == FinancialAdjustmentType.ExpenseVoid)
        {
            if (corrected > decimal.Zero)
                throw new InvalidOperationException("This payment already has an active void or vendor credit. Reverse and review those corrections before voiding its full amount.");
            adjustment.Amount = sourceTotal;
            // Supplied allocations must equal the source portions element by element. A multi-fund
            // void without allocations gets them serialized from the source portions.
            if (adjustment.FundAllocationsJson != null &&
                !FinancialAdjustmentFundAllocations.Parse(
                    adjustment.FundAllocationsJson, sourceTotal).SequenceEqual(portions))
            {
                throw new InvalidOperationException("A payment void must preserve the full original amount of every fund. No reclassification or partial void was posted.");
            }
            if (portions.Length > 1)
                adjustment.FundAllocationsJson ??= FinancialAdjustmentFundAllocations.Serialize(
                    portions, sourceTotal);
        }
        // With allocations, FundId is cleared, and a single-fund source uses that fund. A
        // multi-fund source without explicit allocations is refused rather than split
        // proportionally.
        if (adjustment.FundAllocationsJson != null)
            adjustment.FundId = null;
        else if (portions.Length == 1)
            adjustment.FundId = portions[0].FundId;
        else
            throw new InvalidOperationException("Enter an explicit correction amount for each affected fund. The portions must equal the total amount; no proportional allocation was assumed.");
        // Example: with a source of 100 and 30 already corrected, amounts above 0 up to 70 pass,
        // while 70.01 fails and the message shows 70 as currency.
        if (adjustment.Amount <= decimal.Zero || adjustment.Amount > sourceTotal - corrected)
            throw new InvalidOperationException($"The remaining correctable amount is {(sourceTotal - corrected):C}. No duplicate refund, void or credit was posted.");
    }

    /// <summary>
    /// Replays the stored history, and then that history plus the new correction, in creation
    /// order, so that at no point does a fund have more applied than its source amount. Only
    /// refunds, voids and credits are checked.
    /// </summary>
    private static void ValidateAdjustmentTimeline(
        Cohort group, FinancialAdjustmentEntity next)
    {
        if (next.AdjustmentType is not "DonorRefund" and not "ExpenseVoid" and not "VendorCredit")
            return;
        var income = next.AdjustmentType == "DonorRefund";
        // ToDictionary throws if the source lists the same fund id twice.
        var sourceFunds = SourceAdjustmentFunds(group, income).ToDictionary(
            row => row.FundId, row => row.Amount, StringComparer.Ordinal);
        var sourceTotal = sourceFunds.Values.Sum();
        // Every adjustment row is deserialized here, deleted ones included.
        var corrections = group.Records.Where(row =>
            row.TableName == "FinancialAdjustments").Select(row => JsonSerializer
            .Deserialize<FinancialAdjustmentEntity>(row.Record.GetRawText(), JsonOptions)!).ToArray();
        // Each stored correction must share the new one's source record, source type and
        // adjustment type. It must also share the fund key: DestinationFundId for refunds and
        // FundId otherwise.
        if (corrections.Any(row => row.SourceRecordId != next.SourceRecordId ||
            row.SourceRecordType != next.SourceRecordType ||
            row.AdjustmentType != next.AdjustmentType ||
            (income ? row.DestinationFundId : row.FundId) != (income ? next.DestinationFundId : next.FundId)))
        {
            throw new InvalidOperationException("The original correction history has conflicting source identities or correction types. Review it before posting another correction.");
        }
        // With simulate true, a portion naming a fund outside the source is an error. With
        // simulate false, such portions are skipped.
        void ValidateTimeline(IEnumerable<FinancialAdjustmentEntity> values, bool simulate)
        {
            var applied = new Dictionary<string, decimal>(StringComparer.Ordinal);
            // Ties on CreatedAtUtc are broken by ordinal id, so both passes replay in the same
            // order.
            foreach (var row in values.OrderBy(row => row.CreatedAtUtc).ThenBy(row => row.FinancialAdjustmentId, StringComparer.Ordinal))
            {
                // A row without allocation JSON counts as one portion on its FundId; a null FundId
                // becomes an empty key, which matches no source fund.
                var portions = FinancialAdjustmentFundAllocations.Read(row) ?? [new FinancialAdjustmentFundLeg(row.FundId ?? string.Empty, row.Amount)];
                foreach (var portion in portions)
                    if (sourceFunds.TryGetValue(portion.FundId, out var available))
                    {
                        var before = applied.GetValueOrDefault(portion.FundId);
                        // An original correction consumes availability and a reversal restores it.
                        // The running usage is compared with the fund's full source amount.
                        var after = before + (string.IsNullOrWhiteSpace(row.ReversesFinancialAdjustmentId) ? portion.Amount : -portion.Amount);
                        applied[portion.FundId] = after;
                        // Example: with a source of 100 and an earlier 100 applied, a further
                        // original portion fails, while a reversal of it is accepted.
                        if (after > available)
                            throw new InvalidOperationException("A correction sequence overapplies or reverses a fund that is no longer available.");
                    }
                    else if (simulate)
                    {
                        throw new InvalidOperationException("A reversal requires its complete original source allocation.");
                    }
            }
        }
        // The stored history is checked alone first, so a fault already present is reported apart
        // from the new correction.
        ValidateTimeline(corrections, true);
        // The new correction is then placed in the replay by its own CreatedAtUtc and id.
        ValidateTimeline([.. corrections, next], false);
    }

    /// <summary>
    /// Checks that a post or reverse operation appends exactly one well-formed adjustment to an
    /// otherwise unchanged group. It then checks its effective date, bank accounts and funds
    /// against the database for this organization.
    /// </summary>
    private static async Task EnsureAdjustmentOperationOpenAsync(
        CharitySyncDbContext db, string org, Cohort group,
        IReadOnlyList<FinancialConflictGroupRecord> proposed, string operation,
        CancellationToken ct)
    {
        // Original rows are keyed by Key; ToDictionary throws if two originals share a key.
        var originals = group.Records.ToDictionary(Key, StringComparer.Ordinal);
        var additions = proposed.Where(row => !originals.ContainsKey(Key(row))).ToArray();
        // The proposal passes only when the operation is PostAdjustment or ReverseAdjustment and
        // it adds exactly one FinancialAdjustments row whose id is the group id. The count must
        // grow by exactly one, so nothing is dropped, and every original needs a proposed row with
        // the same key and identical BusinessJson.
        if (operation is not ("PostAdjustment" or "ReverseAdjustment") ||
            additions.Length != 1 || additions[0].TableName != "FinancialAdjustments" ||
            additions[0].RecordId != group.Id ||
            proposed.Count != originals.Count + 1 ||
            group.Records.Any(row => !proposed.Any(next =>
                Key(next) == Key(row) &&
                BusinessJson(db, next) == BusinessJson(db, row))))
        {
            throw new InvalidOperationException("An atomic adjustment may only append its one correction; all original source records and prior history must remain unchanged.");
        }
        var adjustment = JsonSerializer.Deserialize<FinancialAdjustmentEntity>(
            additions[0].Record.GetRawText(), JsonOptions)!;
        var fundPortions = FinancialAdjustmentFundAllocations.Read(adjustment);
        RequireAdjustmentReason(adjustment.Reason);
        // Amounts must be positive with at most two decimals: 12.345 rounds to 12.34 and fails,
        // while 12.34 passes. A new adjustment may not arrive cleared or reconciled, and it
        // carries a reversal link exactly when the operation is ReverseAdjustment.
        if (adjustment.OrganizationId != org || adjustment.IsDeleted ||
            adjustment.Amount <= decimal.Zero ||
            decimal.Round(adjustment.Amount, 2) != adjustment.Amount ||
            adjustment.SourceCleared || adjustment.DestinationCleared ||
            adjustment.SourceReconciledBankStatementCycleId != null ||
            adjustment.DestinationReconciledBankStatementCycleId != null ||
            (operation == "ReverseAdjustment") !=
            !string.IsNullOrWhiteSpace(adjustment.ReversesFinancialAdjustmentId))
        {
            throw new InvalidOperationException("The new adjustment requires exact positive cents and cannot supply clearing or statement matches.");
        }
        // Transfer needs two different non-blank bank accounts and FundTransfer two different
        // non-blank funds; other types are not checked here.
        if ((adjustment.AdjustmentType == "Transfer" &&
             (string.IsNullOrWhiteSpace(adjustment.SourceBankAccountId) ||
              string.IsNullOrWhiteSpace(adjustment.DestinationBankAccountId) ||
              adjustment.SourceBankAccountId == adjustment.DestinationBankAccountId)) ||
            (adjustment.AdjustmentType == "FundTransfer" &&
             (string.IsNullOrWhiteSpace(adjustment.FundId) ||
              string.IsNullOrWhiteSpace(adjustment.DestinationFundId) ||
              adjustment.FundId == adjustment.DestinationFundId)))
        {
            throw new InvalidOperationException("Select two different bank accounts or funds for the transfer.");
        }
        // The effective date is checked once with no bank account and again for each affected
        // account in the loop below.
        await FinancialReconciliationService.EnsurePeriodOpenAsync(
            db, org, null, adjustment.EffectiveDate, ct).ConfigureAwait(false);
        foreach (var id in new[] { adjustment.SourceBankAccountId,
                                   adjustment.DestinationBankAccountId }
            .Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.Ordinal)!)
        {
            // Each distinct non-blank account id must have a BankAccounts row in this
            // organization.
            if (!await db.BankAccounts.AnyAsync(row =>
                    row.OrganizationId == org && row.BankAccountId == id,
                ct).ConfigureAwait(false))
                throw new InvalidOperationException("Every affected bank account must be active in this organization.");
            await FinancialReconciliationService.EnsurePeriodOpenAsync(
                db, org, id, adjustment.EffectiveDate, ct).ConfigureAwait(false);
        }
        // Fund ids are gathered from FundId, DestinationFundId and any allocation legs, with
        // blanks and duplicates removed.
        foreach (var id in new[] { adjustment.FundId, adjustment.DestinationFundId }
            .Concat(fundPortions?.Select(row => row.FundId) ?? Array.Empty<string>())
            .Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.Ordinal)!)
        {
            // IgnoreQueryFilters lets deleted funds be found. They are accepted only for
            // ReverseAdjustment, so a correction can still be reversed after its fund is deleted.
            if (!await db.Funds.IgnoreQueryFilters().AnyAsync(row =>
                    row.OrganizationId == org && row.FundId == id &&
                    (!row.IsDeleted || operation == "ReverseAdjustment"), ct).ConfigureAwait(false))
                throw new InvalidOperationException("Every affected fund must be active in this organization.");
        }
    }

    private static void ValidateAdjustmentCohort(Cohort group)
    {
        // The group is limited to MaximumRecords rows, all from AdjustmentTables.
        if (group.Records.Count > MaximumRecords || group.Records.Any(row =>
            !AdjustmentTables.Contains(row.TableName)))
        {
            throw new InvalidOperationException("The complete adjustment has invalid or excessive dependency membership.");
        }
        // Income rows and their fund splits are validated as a Receipt cohort, and payment rows as
        // a Payment cohort, both with blank identifiers.
        if (group.Records.Any(row => row.TableName == "Income"))
        {
            ValidateCohort(new Cohort("Receipt", "", "", "", group.Records.Where(row =>
                row.TableName is "Income" or "IncomeSplitFundAllocation").ToArray()));
        }
        if (group.Records.Any(row =>
            row.TableName is "BudgetExpenses" or "ExpenseTransactions"))
        {
            ValidateCohort(new Cohort("Payment", "", "", "", group.Records.Where(row =>
                row.TableName is "BudgetExpenses" or "ExpenseTransactions").ToArray()));
        }
        // Each stored adjustment must be non-deleted, positive and of a known type. It is also
        // deserialized and passed to Read, whose return value is not used.
        foreach (var row in group.Records.Where(row => row.TableName == "FinancialAdjustments"))
        {
            if (Deleted(row.Record) ||
                Money(row.Record, "Amount") <= decimal.Zero ||
                !Enum.TryParse<FinancialAdjustmentType>(
                    Text(row.Record, "AdjustmentType"), out _))
            {
                throw new InvalidOperationException(
                    "The original adjustment history has invalid accounting amounts or types; review it before posting another correction.");
            }
            FinancialAdjustmentFundAllocations.Read(JsonSerializer
                .Deserialize<FinancialAdjustmentEntity>(row.Record.GetRawText(), JsonOptions)!);
        }
        var corrections = group.Records.Where(row =>
            row.TableName == "FinancialAdjustments").ToArray();
        // Each reversal must point at exactly one original that is not itself a reversal, be dated
        // no earlier, and be that original's only reversal. It must also match its amount and
        // carry identical type, account, source and fund fields, compared as JSON text; for
        // example, an original of 50 reversed by 40 fails on amount.
        foreach (var reverse in corrections.Where(row =>
            !string.IsNullOrEmpty(Text(row.Record, "ReversesFinancialAdjustmentId"))))
        {
            var parent = corrections.SingleOrDefault(row =>
                row.RecordId ==
                Text(reverse.Record, "ReversesFinancialAdjustmentId"));
            if (parent == null ||
                !string.IsNullOrEmpty(
                    Text(parent.Record, "ReversesFinancialAdjustmentId")) ||
                Date(reverse.Record, "EffectiveDate").Date <
                    Date(parent.Record, "EffectiveDate").Date ||
                corrections.Count(row =>
                    Text(row.Record, "ReversesFinancialAdjustmentId") == parent.RecordId) != 1 ||
                Money(reverse.Record, "Amount") !=
                    Money(parent.Record, "Amount") ||
                ((string[])["AdjustmentType", "SourceBankAccountId",
                    "DestinationBankAccountId", "SourceRecordType",
                    "SourceRecordId", "FundId", "DestinationFundId",
                    "FundAllocationsJson"]).Any(field =>
                        Property(reverse.Record, field).ToString() !=
                        Property(parent.Record, field).ToString()))
            {
                throw new InvalidOperationException("The retained adjustment reversal history is incomplete, duplicated or inconsistent. Review the original evidence before posting another correction.");
            }
        }
    }

    /// <summary>
    /// Compares each requested record with the accepted snapshot. The only record allowed to change
    /// is the newly appended adjustment, and only in its posting stamp.
    /// </summary>
    private static void ValidateAdjustmentAccepted(
        CharitySyncDbContext db, FinancialGroupCommandEntity command,
        FinancialGroupCommandResult result)
    {
        var originals = ReadCapture(command).Originals.Select(Key).ToHashSet(
            StringComparer.Ordinal);
        foreach (var proposed in RequestRecords(command))
        {
            // Single throws if the snapshot lacks the requested record or holds it twice.
            var exact = result.Snapshot.Records.Single(row => Key(row) == Key(proposed));
            // The stamp rule applies only to the FinancialAdjustments row with the group id that
            // is not among the captured originals.
            var postingStamp =
                proposed.TableName == "FinancialAdjustments" &&
                proposed.RecordId == command.GroupId && !originals.Contains(Key(proposed));
            var ignored = postingStamp ? new[] { "PostedAtUtc", "PostedByMemberId" } : [];
            if (BusinessJson(db, proposed, ignored) == BusinessJson(db, exact, ignored))
            {
                if (!postingStamp) continue;
                // A matching new adjustment must also carry a positive integer PostedAtUtc and the
                // command's MemberId; otherwise it falls through to the exception.
                var posted = Property(exact.Record, "PostedAtUtc");
                if (posted.ValueKind == JsonValueKind.Number && posted.TryGetInt64(out var at) &&
                    at > 0 && Text(exact.Record, "PostedByMemberId") == command.MemberId) continue;
            }
            throw new InvalidOperationException("The accepted adjustment differs from its exact append-only request or lacks an authenticated posting actor and timestamp. Original recovery evidence remains retained.");
        }
    }
}
