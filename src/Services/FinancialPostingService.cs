/*
 * Runs expense approval changes and adjustment postings against a cohort of related financial
 * records. Each public operation is one delegate passed to the sync coordinator. The delegate
 * opens its own database context, reads the cohort, checks it is clean, builds the complete
 * replacement set of records and hands that set to SaveAndSubmitAsync with an operation name and
 * audit text. An expense header moves from Draft to Pending to Approved or Rejected, and a change
 * of evidence returns it to Draft. ValidateApprovalAccepted checks an accepted server result
 * against the command that produced it.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
namespace CharitySync.Services;
public sealed partial class FinancialPostingService : IFinancialPostingService, IFinancialApprovalService,
    IFinancialStatementService, IFinancialPeriodService, IFinancialAdjustmentPostingService
{
    private const int MaximumPeriodDependencyRecords = 5000;
    private const string RecoveryQueuePausedMessage = "A posting was accepted while this newer draft was pending. Resolve the complete transaction; expected versions were not rebased.";
    private const string RecoveryMissingCanonicalReason = "An atomic posting was accepted while newer local edits existed. Preserve and review both complete versions.";
    // Keep every local mutation in one exact-version command. A save failure cannot partially apply
    // and automatically rebase values that the member did not review.
    private readonly IDbContextFactory<CharitySyncDbContext> dbContextFactory;
    private readonly IFinancialConflictGroupGateway conflictGateway;
    private readonly ICurrentMemberContext memberContext;
    private readonly IFirebaseSyncCoordinator syncCoordinator;
    private readonly IMessenger messenger;
    /// <summary>
    /// Optional. When it is null, LoadAdjustmentSourceFundsAsync skips its edit-permission check.
    /// </summary>
    private readonly AuthService? authService;
    private const int MaximumRecords = 100;
    private const int MaximumStatementRecords = 1000;
    private const string PendingPrefix = "posting:";
    public FinancialPostingService(
        IDbContextFactory<CharitySyncDbContext> dbContextFactory,
        IFinancialConflictGroupGateway conflictGateway,
        ICurrentMemberContext memberContext,
        IFirebaseSyncCoordinator syncCoordinator,
        IMessenger? messenger,
        AuthService? authService = null)
    {
        this.dbContextFactory = dbContextFactory;
        this.conflictGateway = conflictGateway;
        this.memberContext = memberContext;
        this.syncCoordinator = syncCoordinator;
        // A null messenger falls back to the shared weak-reference messenger, so this field is
        // never null.
        this.messenger = messenger ?? WeakReferenceMessenger.Default;
        this.authService = authService;
    }
    public Task<FinancialPostingResult> UpdateExpenseEvidenceAsync(
        string organizationId,
        string transactionId,
        string? receiptUri,
        string? description,
        CancellationToken cancellationToken = default)
    {
        return syncCoordinator.ExecuteAsync(async () =>
        {
            // Evidence is validated before any database access, so a bad link throws without
            // reading the cohort.
            var evidence = NormalizeEvidence(receiptUri, description);
            await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var group = await ReadCohortAsync(db, organizationId, "ExpenseTransactions", transactionId, cancellationToken).ConfigureAwait(false);
            // The cohort must pass the clean check before the approval header is examined.
            await RequireCleanAsync(db, organizationId, group, cancellationToken).ConfigureAwait(false);
            var header = RequireApprovalUnposted(group);
            // Compares normalized stored values with the normalized input. Re-sending the same
            // receipt link and description gives false, so the save only confirms the evidence and
            // leaves approval untouched.
            var changedEvidence = Normalize(Text(header.Record, "ReceiptUri")) != evidence.Uri
                || Normalize(Text(header.Record, "ReceiptDescription")) != evidence.Description;
            var fields = new List<(string, object?)>
            {
                ("ReceiptUri", evidence.Uri),
                ("ReceiptDescription", evidence.Description)
            };
            // Draft is the neutral state.
            if (changedEvidence && ApprovalStatus(header.Record) != "Draft")
            {
                // Only a changed receipt on a non-Draft header resets approval. The status becomes
                // Draft and the note and every ApprovalStamps field become null, which
                // NeutralAfterEvidenceChange later requires of the accepted record.
                fields.Add(("ApprovalStatus", "Draft"));
                fields.Add(("ApprovalNote", null));
                fields.AddRange(ApprovalStamps.Select(field => (field, (object?)null)));
            }
            // Only expense header rows are rewritten; every other cohort row passes through
            // unchanged, so the full cohort is resubmitted in one command.
            var records = group.Records.Select(row =>
                row.TableName == "ExpenseTransactions" ? Set(row, fields.ToArray()) : row).ToArray();
            return await SaveAndSubmitAsync(db, organizationId, group, records,
                "UpdateExpenseEvidence",
                changedEvidence ? "Change payment evidence and invalidate any previous approval; resubmission is required." : "Confirm the existing payment evidence.",
                cancellationToken, "ExpensesView").ConfigureAwait(false);
        }, cancellationToken);
    }
    public Task<FinancialPostingResult> SubmitExpenseAsync(
        string organizationId,
        string transactionId,
        string? memberId,
        CancellationToken cancellationToken = default)
    {
        return syncCoordinator.ExecuteAsync(async () =>
        {
            var actor = RequireActor(memberId);
            await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var group = await ReadCohortAsync(db, organizationId, "ExpenseTransactions", transactionId, cancellationToken).ConfigureAwait(false);
            await RequireCleanAsync(db, organizationId, group, cancellationToken).ConfigureAwait(false);
            var header = RequireApprovalUnposted(group);
            var status = ApprovalStatus(header.Record);
            // ApprovalStatus maps a missing status to Draft, so a legacy header without one can
            // also be submitted. A Pending or Approved header throws here.
            if (status is not ("Draft" or "Rejected"))
                throw new InvalidOperationException("Only a draft or rejected payment can be submitted for approval.");
            // The return value is discarded; the call only throws if the stored receipt link or
            // description would fail today's evidence rules.
            NormalizeEvidence(Text(header.Record, "ReceiptUri"), Text(header.Record, "ReceiptDescription"));
            // Submission stamps are cleared locally rather than set. For SubmitExpense,
            // ValidateApprovalAccepted requires the accepted header to be Pending, with a positive
            // SubmittedAtUtc, a SubmittedByMemberId equal to the command's member, and empty
            // approval stamps.
            var records = group.Records.Select(row =>
                row.TableName == "ExpenseTransactions"
                    ? Set(row,
                        ("ApprovalStatus", "Pending"),
                        ("SubmittedAtUtc", (long?)null),
                        ("SubmittedByMemberId", (string?)null),
                        ("ApprovedAtUtc", (long?)null),
                        ("ApprovedByMemberId", (string?)null),
                        ("ApprovalNote", null))
                    : row).ToArray();
            return await SaveAndSubmitAsync(db, organizationId, group, records, "SubmitExpense",
                "Submit the complete payment for independent approval.", cancellationToken, "ExpensesView").ConfigureAwait(false);
        }, cancellationToken);
    }
    public Task<FinancialPostingResult> DecideExpenseAsync(
        string organizationId,
        string transactionId,
        bool approve,
        string? note,
        string? memberId,
        CancellationToken cancellationToken = default)
    {
        return syncCoordinator.ExecuteAsync(async () =>
        {
            var actor = RequireActor(memberId);
            var cleanNote = Normalize(note);
            // A rejection needs a note, and any note longer than the 1,000-character limit throws.
            // An approval with no note passes.
            if (cleanNote?.Length > MaximumStatementRecords || (!approve && cleanNote is null))
                throw new InvalidOperationException("Enter a reason of at most 1,000 characters when rejecting a payment.");
            await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var group = await ReadCohortAsync(db, organizationId, "ExpenseTransactions", transactionId, cancellationToken).ConfigureAwait(false);
            await RequireCleanAsync(db, organizationId, group, cancellationToken).ConfigureAwait(false);
            var header = RequireApprovalUnposted(group);
            // Only a Pending header can be decided; Draft, Approved and Rejected headers all
            // throw.
            if (ApprovalStatus(header.Record) != "Pending")
                throw new InvalidOperationException("Only a pending payment can be approved or rejected.");
            NormalizeEvidence(Text(header.Record, "ReceiptUri"), Text(header.Record, "ReceiptDescription"));
            // Normal submissions include both authority fields. The checker must receive an actual
            // submitter identity; no nullable submitter is treated as satisfying segregation.
            var submitter = Text(header.Record, "SubmittedByMemberId");
            // The timestamp must be a positive JSON integer. A missing, null, zero or
            // string-valued SubmittedAtUtc blocks the decision even when a submitter id is
            // present.
            if (string.IsNullOrEmpty(submitter) || !PositiveTimestamp(header.Record, "SubmittedAtUtc"))
                throw new InvalidOperationException("This legacy payment has no verified submitter. Review and resubmit it before approval.");
            // Compares the resolved actor with the stored submitter id, so a member who submitted
            // cannot decide their own payment.
            if (submitter == actor)
                throw new InvalidOperationException("The person who submitted this payment cannot approve or reject it.");
            // Approval and rejection both use the Approved* stamp fields. They are nulled here,
            // and Decided requires the accepted result to carry them with the deciding member's
            // id.
            var records = group.Records.Select(row => row.TableName != "ExpenseTransactions" ? row : Set(row,
                ("ApprovalStatus", approve ? "Approved" : "Rejected"),
                ("ApprovedAtUtc", null),
                ("ApprovedByMemberId", null),
                ("ApprovalNote", cleanNote))).ToArray();
            // On rejection the note is always present, so the fixed approval text is used only for
            // approvals without a note.
            return await SaveAndSubmitAsync(db, organizationId, group, records,
                approve ? "ApproveExpense" : "RejectExpense", cleanNote ?? "Independently approve the complete payment.",
                cancellationToken, "ExpensesView").ConfigureAwait(false);
        }, cancellationToken);
    }
    private static FinancialConflictGroupRecord RequireApprovalUnposted(Cohort group)
    {
        // SingleOrDefault returns null when no active header exists, which leads to this message.
        // It throws its own InvalidOperationException if two active headers match.
        var header = group.Records.SingleOrDefault(row =>
            row.TableName == "ExpenseTransactions" && !Deleted(row.Record))
            ?? throw new InvalidOperationException("Select a complete payment with an active approval header.");
        var status = ApprovalStatus(header.Record);
        // Empty status counts as Draft. Any other stored value, such as a historical status
        // string, blocks every approval or evidence change.
        if (status is not ("Draft" or "Pending" or "Approved" or "Rejected"))
            throw new InvalidOperationException("This historical payment uses an unsupported approval state. Review its original evidence before changing approval.");
        // Every active row of the cohort is checked, not only the header. A Cleared flag, a
        // reconciliation cycle id or a positive reconciliation timestamp on any row blocks the
        // change.
        if (group.Records.Where(row => !Deleted(row.Record)).Any(row =>
                Bool(row.Record, "Cleared")
                || !string.IsNullOrEmpty(Text(row.Record, "ReconciledBankStatementCycleId"))
                || PositiveTimestamp(row.Record, "ReconciledAtUtc")))
        {
            throw new InvalidOperationException("This payment is already cleared or reconciled. Use its authorized correction workflow before changing approval or evidence.");
        }
        return header;
    }
    private static (string? Uri, string? Description) NormalizeEvidence(string? receiptUri, string? description)
    {
        var uri = Normalize(receiptUri);
        var cleanDescription = Normalize(description);
        if (cleanDescription?.Length > MaximumStatementRecords
            || uri?.Length > 2048
            || (uri != null && (!Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
                || parsed.Scheme != Uri.UriSchemeHttps
                || string.IsNullOrWhiteSpace(parsed.Host)
                || !string.IsNullOrEmpty(parsed.UserInfo))))
        {
            throw new InvalidOperationException("Receipt evidence must be an HTTPS link without embedded credentials (at most 2,048 characters); its description is limited to 1,000 characters.");
        }
        return (uri, cleanDescription);
    }
    private static string ApprovalStatus(JsonElement record)
    {
        var status = Text(record, "ApprovalStatus");
        // A missing or empty status reads as Draft, so older rows without the field behave as
        // drafts.
        return string.IsNullOrEmpty(status) ? "Draft" : status;
    }
    private static bool PositiveTimestamp(JsonElement record, string name)
    {
        var value = Property(record, name);
        // Only a JSON number that fits in Int64 and is above zero counts. A string "5", a zero or
        // a fractional value returns false.
        return value.ValueKind == JsonValueKind.Number
            && value.TryGetInt64(out var timestamp) && timestamp > 0;
    }
    private static bool EmptyField(JsonElement record, string name)
    {
        var kind = Property(record, name).ValueKind;
        // Null and Undefined both count as empty. An empty string or a zero number does not.
        return kind is JsonValueKind.Undefined or JsonValueKind.Null;
    }
    /// <summary>
    /// Reports ApprovalStamps as server-set fields only for the four approval operations on
    /// ExpenseTransactions. Every other table and operation gets an empty list.
    /// </summary>
    private static string[] ApprovalServerFields(string table, string operation)
        => table == "ExpenseTransactions"
            && operation is ("UpdateExpenseEvidence" or "SubmitExpense" or "ApproveExpense" or "RejectExpense")
            ? ApprovalStamps
            : Array.Empty<string>();
    private static void ValidateApprovalAccepted(FinancialGroupCommandEntity command, FinancialGroupCommandResult result)
    {
        // Reads the operation name from the command payload and returns early for anything outside
        // the four approval operations.
        using var payload = JsonDocument.Parse(command.PayloadJson);
        var operation = Text(payload.RootElement, "operation");
        if (operation != "UpdateExpenseEvidence" && operation != "SubmitExpense"
            && operation != "ApproveExpense" && operation != "RejectExpense")
        {
            return;
        }
        // Each Single call throws unless the original capture, the request and the accepted
        // snapshot each hold exactly one expense header.
        var original = ReadCapture(command).Originals.Single(row => row.TableName == "ExpenseTransactions").Record;
        var submitted = RequestRecords(command).Single(row => row.TableName == "ExpenseTransactions").Record;
        var accepted = result.Snapshot.Records.Single(row => row.TableName == "ExpenseTransactions").Record;
        // The server stamps {prefix}AtUtc with its time and {prefix}ByMemberId with the command's
        // member; an accepted stamp equals the original; a cleared one is empty.
        bool ServerStamp(string prefix)
            => PositiveTimestamp(accepted, prefix + "AtUtc") && Text(accepted, prefix + "ByMemberId") == command.MemberId;
        // Compares raw JSON text, so a number re-serialized in a different form, such as 5 versus
        // 5.0, counts as changed.
        bool AcceptedStamp(string field)
            => Property(accepted, field).GetRawText() == Property(original, field).GetRawText();
        bool ClearedByServer(string field) => EmptyField(accepted, field);
        // A normal non-evidence update must not restamp its approval provenance. Changing evidence
        // instead produces a complete Draft header with system-cleared decision proof.
        bool Submitted()
            => ApprovalStatus(accepted) == "Pending"
            && ServerStamp("Submitted") && EmptyField(accepted, "ApprovedAtUtc")
            && EmptyField(accepted, "ApprovedByMemberId");
        // Requires the target status and a server Approved stamp from the command's member. The
        // original must also have a real submitter, with a positive submission time, who is not
        // that member, and both submission stamps must come back unchanged. For example, an
        // original submitted by member A and decided by A returns false and the caller throws.
        bool Decided(string state)
        {
            if (ApprovalStatus(accepted) != state || !ServerStamp("Approved")) return false;
            var submitter = Text(original, "SubmittedByMemberId");
            return !string.IsNullOrEmpty(submitter)
                && submitter != command.MemberId // defense in depth: local races fail closed
                && PositiveTimestamp(original, "SubmittedAtUtc")
                && AcceptedStamp("SubmittedAtUtc") && AcceptedStamp("SubmittedByMemberId");
        }
        // When the request reset a non-Draft header to Draft, the accepted header must be Draft
        // with every stamp empty. In every other case, including a Draft header or unchanged
        // evidence, all stamps must equal the original.
        bool NeutralAfterEvidenceChange()
            => ApprovalStatus(submitted) == "Draft" && ApprovalStatus(original) != "Draft"
                ? ApprovalStatus(accepted) == "Draft" && ApprovalStamps.All(ClearedByServer)
                : ApprovalStamps.All(AcceptedStamp);
        // The default arm is reached only by UpdateExpenseEvidence, because the early return
        // filtered out other operations.
        var valid = operation switch
        {
            "SubmitExpense" => Submitted(),
            "ApproveExpense" => Decided("Approved"),
            "RejectExpense" => Decided("Rejected"),
            _ => NeutralAfterEvidenceChange()
        };
        if (!valid)
            throw new InvalidOperationException("The complete payment confirmation has inconsistent authenticated approval provenance. Its exact recovery evidence remains saved.");
    }
        /// <summary>Atomically records a controlled adjustment journal and its required financial effects.</summary>
    public Task<FinancialAdjustmentEntity> PostAdjustmentAsync(FinancialAdjustmentDraft draft, CancellationToken cancellationToken = default) => syncCoordinator.ExecuteAsync(async () => {
        ArgumentNullException.ThrowIfNull(draft);
        // The reason is checked before anything else is built, so an empty reason never reaches
        // the database.
        var actor = RequireActor(draft.PostedByMemberId); RequireAdjustmentReason(draft.Reason);
        if (!Enum.IsDefined(draft.Type) || string.IsNullOrWhiteSpace(draft.OrganizationId)) throw new InvalidOperationException("Select an organization and a supported adjustment type.");
        // SourceRecordType follows the type: DonorRefund gives Income, VendorCredit or ExpenseVoid
        // gives ExpenseTransaction, and other types give null. The description falls back to the
        // type name, the effective date drops its time, and the reason is stored trimmed.
        FinancialAdjustmentEntity record = new() { OrganizationId = draft.OrganizationId, AdjustmentType = draft.Type.ToString(), EffectiveDate = draft.EffectiveDate.Date, Amount = draft.Amount, SourceBankAccountId = Normalize(draft.SourceBankAccountId), DestinationBankAccountId = Normalize(draft.DestinationBankAccountId), SourceRecordId = Normalize(draft.SourceRecordId), SourceRecordType = draft.Type == FinancialAdjustmentType.DonorRefund ? "Income" : draft.Type is FinancialAdjustmentType.VendorCredit or FinancialAdjustmentType.ExpenseVoid ? "ExpenseTransaction" : null, FundId = Normalize(draft.SourceFundId), DestinationFundId = Normalize(draft.DestinationFundId), Description = Normalize(draft.Description) ?? draft.Type.ToString(), Reason = draft.Reason.Trim(), PostedByMemberId = actor };
        // For ExpenseVoid the allocation total is the sum of the allocations themselves; for other
        // types it is draft.Amount. For example, void allocations of 30 and 20 serialize against
        // 50 whatever the draft amount is.
        if (draft.FundAllocations is not null)
            record.FundAllocationsJson = FinancialAdjustmentFundAllocations.Serialize(draft.FundAllocations, draft.Type == FinancialAdjustmentType.ExpenseVoid ? draft.FundAllocations.Sum(row => row.Amount) : draft.Amount);
        // Transfers never reference a source record. A bank Transfer drops fund ids, while a
        // FundTransfer drops bank account ids, so each kind keeps only the side it moves.
        if (draft.Type is FinancialAdjustmentType.Transfer or FinancialAdjustmentType.FundTransfer)
        {
            record.SourceRecordId = null; record.SourceRecordType = null;
            if (draft.Type == FinancialAdjustmentType.Transfer) { record.FundId = null; record.DestinationFundId = null; }
            else { record.SourceBankAccountId = null; record.DestinationBankAccountId = null; }
        }
        await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The unsaved entity is passed as the proposed adjustment so the cohort read can include
        // the rows it refers to, keyed by the entity's own adjustment id.
        var snapshot = await ReadAdjustmentCohortAsync(db, draft.OrganizationId, record.FinancialAdjustmentId, cancellationToken, proposedAdjustment: record).ConfigureAwait(false);
        PrepareAdjustmentSource(snapshot, record); ValidateAdjustmentTimeline(snapshot, record);
        // Only donor refunds get the additional check on the income rows in the cohort.
        if (draft.Type == FinancialAdjustmentType.DonorRefund) await RequireMonetaryIncomeAsync(db, draft.OrganizationId, snapshot.Records, cancellationToken).ConfigureAwait(false);
        await RequireCleanAsync(db, draft.OrganizationId, snapshot, cancellationToken).ConfigureAwait(false);
        // The new adjustment row is appended to the cohort and the whole set goes through Ordered
        // before the single save.
        var records = snapshot.Records.Append(Record(db, "FinancialAdjustments", record.FinancialAdjustmentId, record)).ToArray();
        await SaveAndSubmitAsync(db, draft.OrganizationId, snapshot, Ordered(records), "PostAdjustment", record.Reason, cancellationToken, "BankAccountView").ConfigureAwait(false);
        // Re-reads the saved row with a fresh, untracked context. SingleAsync throws unless
        // exactly one row matches both organization and id.
        return await ReadPostedAdjustmentAsync(draft.OrganizationId, record.FinancialAdjustmentId, cancellationToken).ConfigureAwait(false);
    }, cancellationToken);
    private async Task<FinancialAdjustmentEntity> ReadPostedAdjustmentAsync(string org, string id, CancellationToken ct)
    {
        await using var db = await dbContextFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        return await db.FinancialAdjustments.AsNoTracking().SingleAsync(row => row.OrganizationId == org && row.FinancialAdjustmentId == id, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// The length limit applies to the trimmed reason, matching the trimmed value stored on the
    /// entity.
    /// </summary>
    private static void RequireAdjustmentReason(string? reason) { if (string.IsNullOrWhiteSpace(reason) || reason!.Trim().Length > MaximumStatementRecords) throw new InvalidOperationException("Enter a permanent adjustment audit reason of at most 1,000 characters."); }
    /// <summary>Reads the complete saved source funds.</summary>
    public Task<IReadOnlyList<FinancialAdjustmentFundLeg>> LoadAdjustmentSourceFundsAsync(string organizationId, FinancialAdjustmentType type, string? sourceRecordId, CancellationToken cancellationToken = default) => syncCoordinator.ExecuteAsync(async () => {
        // The edit-permission check on the account view runs only when an AuthService was
        // supplied.
        var member = RequireActor(null); if (authService is not null && !await authService.CanEditViewAsync(member, "BankAccountView", organizationId).ConfigureAwait(false)) throw new InvalidOperationException("Current account-information edit permission is required to review a correction's source funds.");
        // Only correction types that point at an original receipt or payment have source funds to
        // show.
        if (type is not FinancialAdjustmentType.DonorRefund and not FinancialAdjustmentType.VendorCredit and not FinancialAdjustmentType.ExpenseVoid) throw new InvalidOperationException("Select a receipt or payment correction before reviewing its source funds.");
        await using var db = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // This entity exists only so the cohort read can locate the source record; it is never
        // saved.
        var proposed = new FinancialAdjustmentEntity { OrganizationId = organizationId, SourceRecordId = sourceRecordId, AdjustmentType = type.ToString() };
        IReadOnlyList<FinancialAdjustmentFundLeg> funds = SourceAdjustmentFunds(await ReadAdjustmentCohortAsync(db, organizationId, proposed.FinancialAdjustmentId, cancellationToken, proposedAdjustment: proposed).ConfigureAwait(false), type == FinancialAdjustmentType.DonorRefund);
        RequireMember(member);
        return funds;
    }, cancellationToken);
    private static FinancialAdjustmentFundLeg[] SourceAdjustmentFunds(Cohort group, bool income)
    {
        // A refund reads Income rows, and vendor credits and voids read BudgetExpenses rows,
        // ignoring deleted rows in both cases.
        var rows = group.Records.Where(row => row.TableName == (income ? "Income" : "BudgetExpenses") && !Deleted(row.Record)).ToArray();
        // Fails when there are no source rows, when any row lacks a fund, or when any row has a
        // negative amount. A single unclassified row therefore blocks the whole correction.
        if (rows.Length == 0 || rows.Any(row => string.IsNullOrWhiteSpace(Text(row.Record, "FundId")) || Money(row.Record, "Amount") < 0m))
            throw new InvalidOperationException("The complete original source must identify every fund. Restore missing historical classifications before posting a correction.");
        // Amounts are summed per fund using ordinal comparison, zero totals are dropped, and the
        // result is sorted by fund id. For example, rows F1 40, F2 0 and F1 10 yield one leg, F1
        // 50.
        return rows.GroupBy(row => Text(row.Record, "FundId")!, StringComparer.Ordinal).Select(rows => new FinancialAdjustmentFundLeg(rows.Key, rows.Sum(row => Money(row.Record, "Amount")))).Where(row => row.Amount > 0m).OrderBy(row => row.FundId, StringComparer.Ordinal).ToArray();
    }
}
