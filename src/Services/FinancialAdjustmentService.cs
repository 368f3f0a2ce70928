/*
 * Records bank transfers, fund transfers, donor refunds, expense voids and vendor credits as
 * adjustment rows, reverses them with mirror rows, and turns stored rows into signed bank and fund
 * legs. PostAsync and ReverseAsync hand the whole operation to the injected posting service when
 * one is present. Otherwise they validate input, open a context and transaction, let a
 * type-specific Prepare helper check the referenced records and fill derived fields, confirm the
 * affected periods are open, then save and commit. Each call builds and disposes its own context,
 * so calls share no tracked state. The leg methods are static and flip every sign for reversal
 * rows.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CharitySync.Services;

public sealed partial class FinancialAdjustmentService
{
    /// <summary>
    /// Used once per public call to create a short-lived context; nothing tracked survives between
    /// calls.
    /// </summary>
    private readonly IDbContextFactory<CharitySyncDbContext> _factory;
    /// <summary>
    /// When non-null, every post and reversal goes to this service, and the local validation and
    /// write path below never runs.
    /// </summary>
    private readonly IFinancialPostingService? _postingService;

    public FinancialAdjustmentService(
        IDbContextFactory<CharitySyncDbContext> factory,
        IFinancialPostingService? postingService = null)
    {
        _factory = factory;
        _postingService = postingService;
    }

    /// <summary>
    /// Returns non-deleted adjustments for one organization, newest effective date first. A null,
    /// empty or whitespace bankAccountId means no account filter.
    /// </summary>
    public async Task<IReadOnlyList<FinancialAdjustmentEntity>> LoadAsync(
        string organizationId,
        string? bankAccountId = null,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var query = db.FinancialAdjustments.AsNoTracking()
            .Where(item => item.OrganizationId == organizationId && !item.IsDeleted);
        // Fund transfers are kept under any account filter because PrepareFundTransferAsync clears
        // both bank IDs, so they could never match an account.
        if (!string.IsNullOrWhiteSpace(bankAccountId))
            query = query.Where(item => item.SourceBankAccountId == bankAccountId
                || item.DestinationBankAccountId == bankAccountId
                || item.AdjustmentType == FinancialAdjustmentType.FundTransfer.ToString());

        // Rows sharing an effective date are ordered by posting time, newest first, so the list
        // order stays stable.
        return await query.OrderByDescending(item => item.EffectiveDate)
            .ThenByDescending(item => item.PostedAtUtc)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Validates a draft and stores it as a new adjustment, returning the saved entity. Checks run
    /// in a fixed order: delegation, explicit allocations, organization, amount, reason, then the
    /// type-specific helper and the period checks. Any failure throws before SaveChangesAsync, so
    /// nothing is stored.
    /// </summary>
    public async Task<FinancialAdjustmentEntity> PostAsync(
        FinancialAdjustmentDraft draft,
        CancellationToken cancellationToken = default)
    {
        // A posting service that lacks the atomic adjustment interface causes an exception. The
        // method never falls back to the local path once a service is injected.
        if (_postingService is not null)
        {
            return await (_postingService as IFinancialAdjustmentPostingService
                ?? throw new InvalidOperationException(
                    "Atomic adjustments are unavailable in this installation. "
                    + "No local-only adjustment was created."))
                .PostAdjustmentAsync(draft, cancellationToken).ConfigureAwait(false);
        }

        // The local path never writes fund allocations. A draft carrying them is refused rather
        // than stored with its portions dropped.
        if (draft.FundAllocations is not null)
            throw new InvalidOperationException(
                "Explicit fund allocations require the atomic adjustment service. "
                + "No local-only multi-fund correction was created.");

        if (string.IsNullOrWhiteSpace(draft.OrganizationId))
            throw new InvalidOperationException("Select an organization before posting an adjustment.");
        // ExpenseVoid is exempt because PrepareExpenseCorrectionAsync replaces the amount with the
        // original payment total. For example, a void draft with amount 0 on an 80.00 payment is
        // stored as 80.00.
        if (draft.Amount <= 0m && draft.Type != FinancialAdjustmentType.ExpenseVoid)
            throw new InvalidOperationException("Enter an amount greater than zero.");
        if (string.IsNullOrWhiteSpace(draft.Reason))
            throw new InvalidOperationException("Enter a reason. It becomes part of the permanent audit history.");

        // The transaction covers the helpers' reads, the period checks and the insert. If anything
        // throws before CommitAsync, disposing the uncommitted transaction rolls it back.
        await using var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // IDs are trimmed, with blanks turned to null, and the effective date is cut to midnight.
        // PostedAtUtc is stored as Unix seconds. An empty description falls back to the type name,
        // for example "DonorRefund". FundId is left unset here; the helpers fill it where the type
        // needs one.
        var entity = new FinancialAdjustmentEntity
        {
            OrganizationId = draft.OrganizationId,
            AdjustmentType = draft.Type.ToString(),
            EffectiveDate = draft.EffectiveDate.Date,
            Amount = draft.Amount,
            SourceBankAccountId = NullIfWhiteSpace(draft.SourceBankAccountId),
            DestinationBankAccountId = NullIfWhiteSpace(draft.DestinationBankAccountId),
            SourceRecordId = NullIfWhiteSpace(draft.SourceRecordId),
            Description = string.IsNullOrWhiteSpace(draft.Description) ? draft.Type.ToString() : draft.Description.Trim(),
            Reason = draft.Reason.Trim(),
            PostedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            PostedByMemberId = NullIfWhiteSpace(draft.PostedByMemberId)
        };

        // Each helper validates the records it references and may overwrite bank accounts, source
        // record fields, fund and amount. Period checks therefore run after this switch, on the
        // final values. Transfer leaves FundId null, so a bank transfer has no fund legs.
        switch (draft.Type)
        {
            case FinancialAdjustmentType.Transfer:
                await PrepareTransferAsync(db, entity, cancellationToken).ConfigureAwait(false);
                break;
            case FinancialAdjustmentType.FundTransfer:
                // Only fund transfers take fund IDs from the draft. The other types derive their
                // fund from the source record.
                entity.FundId = NullIfWhiteSpace(draft.SourceFundId);
                entity.DestinationFundId = NullIfWhiteSpace(draft.DestinationFundId);
                await PrepareFundTransferAsync(db, entity, cancellationToken).ConfigureAwait(false);
                break;
            case FinancialAdjustmentType.DonorRefund:
                await PrepareDonorRefundAsync(db, entity, cancellationToken).ConfigureAwait(false);
                break;
            case FinancialAdjustmentType.ExpenseVoid:
                await PrepareExpenseCorrectionAsync(db, entity, isVoid: true, cancellationToken).ConfigureAwait(false);
                break;
            case FinancialAdjustmentType.VendorCredit:
                await PrepareExpenseCorrectionAsync(db, entity, isVoid: false, cancellationToken).ConfigureAwait(false);
                break;
            default:
                throw new InvalidOperationException("The adjustment type is not supported.");
        }

        // The organization-wide period (null account) is checked first. Then each bank account the
        // adjustment touches is checked on the same effective date.
        await FinancialReconciliationService.EnsurePeriodOpenAsync(
            db, entity.OrganizationId, null, entity.EffectiveDate, cancellationToken);
        // Null entries are dropped and duplicates removed, so an account is checked only once. A
        // fund transfer has no accounts, so the loop does nothing for it.
        foreach (var bankAccountId in new[] { entity.SourceBankAccountId, entity.DestinationBankAccountId }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.Ordinal))
        {
            await FinancialReconciliationService.EnsurePeriodOpenAsync(
                db, entity.OrganizationId, bankAccountId, entity.EffectiveDate, cancellationToken).ConfigureAwait(false);
        }

        db.FinancialAdjustments.Add(entity);
        // SaveChangesAsync fills any store-generated values on the entity before the commit makes
        // the row visible, and the caller receives that same entity.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return entity;
    }

    /// <summary>
    /// Posts a mirror row that points back to the original through ReversesFinancialAdjustmentId.
    /// The mirror has the same positive amount, type, accounts, source record and funds. The
    /// negation happens in GetBankLegs and GetFundLegs. Each original can be reversed only once,
    /// and a reversal can never be reversed itself.
    /// </summary>
    public async Task<FinancialAdjustmentEntity> ReverseAsync(
        string organizationId,
        string financialAdjustmentId,
        DateTime reversalDate,
        string reason,
        string? reversedByMemberId,
        CancellationToken cancellationToken = default)
    {
        if (_postingService is not null)
        {
            return await (_postingService as IFinancialAdjustmentPostingService
                ?? throw new InvalidOperationException(
                    "Atomic adjustment reversals are unavailable in this installation. "
                    + "No local-only reversal was created."))
                .ReverseAdjustmentAsync(
                    organizationId, financialAdjustmentId, reversalDate,
                    reason, reversedByMemberId, cancellationToken).ConfigureAwait(false);
        }

        // The reason is checked only on the local path. A delegated call passes the reason on
        // unchecked.
        if (string.IsNullOrWhiteSpace(reason))
            throw new InvalidOperationException("Enter a reason for reversing the adjustment.");

        await using var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // SingleOrDefaultAsync throws if more than one row matches. No match in the organization
        // gives the not-found message.
        var original = await db.FinancialAdjustments.SingleOrDefaultAsync(
            item => item.OrganizationId == organizationId
                && item.FinancialAdjustmentId == financialAdjustmentId,
            cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("The selected adjustment could not be found.");
        // Multi-fund originals are refused here, so the FundAllocationsJson copied into the mirror
        // below is always null on this path.
        if (original.FundAllocationsJson is not null)
            throw new InvalidOperationException(
                "A multi-fund reversal requires the atomic adjustment service. "
                + "Its original fund portions were retained unchanged.");
        if (!string.IsNullOrWhiteSpace(original.ReversesFinancialAdjustmentId))
            throw new InvalidOperationException("A reversal record cannot itself be reversed. Post a new correction instead.");

        // An earlier reversal of this original in the same organization blocks a second one,
        // keeping at most one mirror per original.
        if (await db.FinancialAdjustments.AnyAsync(
            item => item.OrganizationId == organizationId
                && item.ReversesFinancialAdjustmentId == financialAdjustmentId,
            cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidOperationException("This adjustment has already been reversed.");
        }

        // Periods are checked on the reversal date, not the original's effective date. A reversal
        // can therefore be posted in an open period after the original's period has closed.
        await FinancialReconciliationService.EnsurePeriodOpenAsync(
            db, organizationId, null, reversalDate.Date, cancellationToken);
        foreach (var bankAccountId in new[] { original.SourceBankAccountId, original.DestinationBankAccountId }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.Ordinal))
        {
            await FinancialReconciliationService.EnsurePeriodOpenAsync(
                db, organizationId, bankAccountId, reversalDate.Date, cancellationToken).ConfigureAwait(false);
        }
        // Type, source record type and source record ID are copied unchanged. This lets
        // ActiveSourceAdjustmentTotalAsync find the mirror alongside its original and leave the
        // original out of the active totals.
        var reversal = new FinancialAdjustmentEntity
        {
            OrganizationId = organizationId,
            AdjustmentType = original.AdjustmentType,
            EffectiveDate = reversalDate.Date,
            Amount = original.Amount,
            SourceBankAccountId = original.SourceBankAccountId,
            DestinationBankAccountId = original.DestinationBankAccountId,
            SourceRecordType = original.SourceRecordType,
            SourceRecordId = original.SourceRecordId,
            FundId = original.FundId,
            FundAllocationsJson = original.FundAllocationsJson,
            DestinationFundId = original.DestinationFundId,
            Description = "Reversal: " + original.Description,
            Reason = reason.Trim(),
            ReversesFinancialAdjustmentId = original.FinancialAdjustmentId,
            PostedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            PostedByMemberId = NullIfWhiteSpace(reversedByMemberId)
        };
        db.FinancialAdjustments.Add(reversal);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return reversal;
    }

    /// <summary>
    /// Returns the bank-account effects of one row, with money leaving an account as negative. For
    /// example, a transfer of 100 from A to B gives A -100 and B +100, and its reversal gives A
    /// +100 and B -100. A donor refund has only a source leg, and a void or vendor credit has only
    /// a destination leg. Fund transfers have no bank legs.
    /// </summary>
    public static IReadOnlyList<FinancialAdjustmentBankLeg> GetBankLegs(FinancialAdjustmentEntity item)
    {
        FinancialAdjustmentFundAllocations.Read(item);
        // A row that points at another adjustment is a reversal, so every amount it produces is
        // negated.
        var sign = string.IsNullOrWhiteSpace(item.ReversesFinancialAdjustmentId) ? 1m : -1m;
        var result = new List<FinancialAdjustmentBankLeg>(2);
        // Parsing ignores case. An unknown type name gives an empty list instead of an exception.
        if (!Enum.TryParse<FinancialAdjustmentType>(item.AdjustmentType, true, out var type)) return result;
        if ((type == FinancialAdjustmentType.Transfer || type == FinancialAdjustmentType.DonorRefund)
            && !string.IsNullOrWhiteSpace(item.SourceBankAccountId))
        {
            result.Add(new FinancialAdjustmentBankLeg(
                item.FinancialAdjustmentId, "Source", item.SourceBankAccountId,
                -item.Amount * sign, item.SourceCleared,
                item.SourceReconciledBankStatementCycleId,
                item.EffectiveDate, item.Description));
        }
        if (type == FinancialAdjustmentType.Transfer && !string.IsNullOrWhiteSpace(item.DestinationBankAccountId))
        {
            result.Add(new FinancialAdjustmentBankLeg(
                item.FinancialAdjustmentId, "Destination", item.DestinationBankAccountId,
                item.Amount * sign, item.DestinationCleared,
                item.DestinationReconciledBankStatementCycleId,
                item.EffectiveDate, item.Description));
        }
        // A void or vendor credit returns money to the account the payment came from, so its
        // destination leg is positive.
        if ((type == FinancialAdjustmentType.ExpenseVoid || type == FinancialAdjustmentType.VendorCredit)
            && !string.IsNullOrWhiteSpace(item.DestinationBankAccountId))
        {
            result.Add(new FinancialAdjustmentBankLeg(
                item.FinancialAdjustmentId, "Destination", item.DestinationBankAccountId,
                item.Amount * sign, item.DestinationCleared,
                item.DestinationReconciledBankStatementCycleId,
                item.EffectiveDate, item.Description));
        }
        return result;
    }

    /// <summary>
    /// Returns the signed fund effects represented by the two-sided general ledger.
    /// Bank-only legacy adjustments therefore intentionally return no fund legs.
    /// </summary>
    public static IReadOnlyList<FinancialAdjustmentFundLeg> GetFundLegs(
        FinancialAdjustmentEntity item)
    {
        // Stored fund portions take precedence over the single FundId and DestinationFundId
        // fields.
        var fundPortions = FinancialAdjustmentFundAllocations.Read(item);
        var sign = string.IsNullOrWhiteSpace(item.ReversesFinancialAdjustmentId) ? 1m : -1m;
        if (!Enum.TryParse<FinancialAdjustmentType>(item.AdjustmentType, true, out var type))
            return [];
        if (fundPortions is not null)
        {
            // One leg per portion is produced. Refund portions are negated because money leaves
            // those funds. For example, a refund with portions F1 60 and F2 40 gives F1 -60 and F2
            // -40, and its reversal gives F1 +60 and F2 +40.
            return fundPortions.Select(portion => new FinancialAdjustmentFundLeg(
                    portion.FundId,
                    portion.Amount * sign
                        * (type == FinancialAdjustmentType.DonorRefund ? -1m : 1m)))
                .ToArray();
        }
        // Without portions, a fund transfer of 100 gives the source fund -100 and the destination
        // fund +100. A refund takes the amount out of FundId, and a void or credit puts it back
        // into FundId. Transfers fall to the empty default.
        return type switch
        {
            FinancialAdjustmentType.FundTransfer => new FinancialAdjustmentFundLeg[]
            {
                new(item.FundId, -item.Amount * sign),
                new(item.DestinationFundId, item.Amount * sign)
            },
            FinancialAdjustmentType.DonorRefund => new[]
            {
                new FinancialAdjustmentFundLeg(
                    item.FundId, -item.Amount * sign)
            },
            FinancialAdjustmentType.ExpenseVoid or FinancialAdjustmentType.VendorCredit => new[]
            {
                new FinancialAdjustmentFundLeg(item.FundId, item.Amount * sign)
            },
            _ => []
        };
    }

    /// <summary>
    /// Requires two different, non-blank fund IDs that both belong to the organization. It then
    /// clears the bank and source record fields, so the row never produces bank legs or per-account
    /// period checks.
    /// </summary>
    private static async Task PrepareFundTransferAsync(
        CharitySyncDbContext db, FinancialAdjustmentEntity entity, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(entity.FundId)
            || string.IsNullOrWhiteSpace(entity.DestinationFundId)
            || entity.FundId == entity.DestinationFundId)
        {
            throw new InvalidOperationException("Select two different funds for a fund transfer.");
        }

        // The two IDs are already known to differ, so a count of 2 expects one matching row for
        // each. A missing fund, or one in another organization, gives a different count.
        var fundCount = await db.Funds.AsNoTracking()
            .CountAsync(item => item.OrganizationId == entity.OrganizationId
                && (item.FundId == entity.FundId || item.FundId == entity.DestinationFundId), cancellationToken);
        if (fundCount != 2)
            throw new InvalidOperationException("One or both transfer funds are unavailable in this organization.");

        entity.SourceBankAccountId = null;
        entity.DestinationBankAccountId = null;
        entity.SourceRecordType = null;
        entity.SourceRecordId = null;
    }

    /// <summary>
    /// Requires two different accounts, both non-deleted and in the organization. Any source record
    /// the draft carried is then cleared, because a transfer refers to no transaction.
    /// </summary>
    private static async Task PrepareTransferAsync(
        CharitySyncDbContext db, FinancialAdjustmentEntity entity, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(entity.SourceBankAccountId)
            || string.IsNullOrWhiteSpace(entity.DestinationBankAccountId))
        {
            throw new InvalidOperationException("Select both the source and destination accounts.");
        }
        if (entity.SourceBankAccountId == entity.DestinationBankAccountId)
            throw new InvalidOperationException("A transfer requires two different accounts.");

        // The accounts are known to differ here, so a count of 2 expects one live row for each of
        // the two accounts.
        var accountCount = await db.BankAccounts.AsNoTracking()
            .CountAsync(item => item.OrganizationId == entity.OrganizationId
                && !item.IsDeleted
                && (item.BankAccountId == entity.SourceBankAccountId
                    || item.BankAccountId == entity.DestinationBankAccountId), cancellationToken)
            .ConfigureAwait(false);
        if (accountCount != 2)
            throw new InvalidOperationException("One or both transfer accounts are unavailable.");

        entity.SourceRecordType = null;
        entity.SourceRecordId = null;
    }

    /// <summary>
    /// Ties the refund to an income transaction, meaning one row or its whole group. The refund is
    /// drawn from the single bank account and single fund of those rows. The amount is capped at
    /// the part of the income not already covered by active refunds.
    /// </summary>
    private static async Task PrepareDonorRefundAsync(
        CharitySyncDbContext db, FinancialAdjustmentEntity entity, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(entity.SourceRecordId))
            throw new InvalidOperationException("Select the income transaction being refunded.");
        var rows = await LoadIncomeTransactionAsync(
            db, entity.OrganizationId, entity.SourceRecordId, cancellationToken).ConfigureAwait(false);
        // The rows must share exactly one non-blank bank account. Rows with no account, or rows
        // split across accounts, are rejected.
        var accounts = rows.Select(item => item.BankAccountId)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.Ordinal).ToList();
        if (accounts.Count != 1)
            throw new InvalidOperationException("The original income must have one bank account before it can be refunded.");
        entity.SourceBankAccountId = accounts[0];
        entity.DestinationBankAccountId = null;
        entity.SourceRecordType = "Income";
        // The source is normalized to the lowest IncomeId of the group, ordinally, so refunds
        // selected from any row of a split income share one key. For example, a group of I2 and I1
        // is recorded against I1.
        entity.SourceRecordId = rows.OrderBy(item => item.IncomeId, StringComparer.Ordinal)
            .First().IncomeId;
        entity.FundId = RequireLegacySingleFund(rows.Select(item => item.FundId));
        var originalTotal = rows.Sum(item => item.Amount);
        var refundedTotal = await ActiveSourceAdjustmentTotalAsync(
            db, entity.OrganizationId, FinancialAdjustmentType.DonorRefund,
            "Income", entity.SourceRecordId, cancellationToken).ConfigureAwait(false);
        // For example, an income of 500 with 200 already refunded leaves 300. A request for 350 is
        // rejected, while exactly 300 is accepted.
        if (entity.Amount > originalTotal - refundedTotal)
            throw new InvalidOperationException($"The remaining refundable amount is {originalTotal - refundedTotal:C}.");
    }

    /// <summary>
    /// Handles voids and vendor credits against a single budget expense row. The money goes back
    /// into the payment's account as the destination. A void always takes the full payment total,
    /// while a credit is capped at the part not already credited.
    /// </summary>
    private static async Task PrepareExpenseCorrectionAsync(
        CharitySyncDbContext db,
        FinancialAdjustmentEntity entity,
        bool isVoid,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(entity.SourceRecordId))
        {
            throw new InvalidOperationException(
                isVoid ? "Select the payment being voided." : "Select the payment receiving the vendor credit.");
        }

        // The selected ID may name either an expense transaction or a single budget expense. Both
        // are searched among the organization's live rows.
        var rows = await db.BudgetExpenses.Where(
            item => item.OrganizationId == entity.OrganizationId
                    && !item.IsDeleted
                    && (item.ExpenseTransactionId == entity.SourceRecordId
                        || item.BudgetExpenseId == entity.SourceRecordId))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        if (rows.Count == 0)
            throw new InvalidOperationException("The original payment could not be found.");
        // IgnoreQueryFilters lets the context's global filters be bypassed, so an expense
        // transaction still blocks the local path even when those filters would hide it.
        var grouped = rows.Any(item => item.ExpenseTransactionId is not null)
            || await db.ExpenseTransactions.IgnoreQueryFilters().AnyAsync(
                item => item.OrganizationId == entity.OrganizationId
                    && item.ExpenseTransactionId == entity.SourceRecordId,
                cancellationToken).ConfigureAwait(false);
        if (grouped)
        {
            throw new InvalidOperationException(
                "A grouped payment requires the atomic adjustment service. "
                + "No individual allocation was corrected locally.");
        }

        // No row has an ExpenseTransactionId at this point, so this is the first row's
        // BudgetExpenseId.
        var sourceId = rows.First().ExpenseTransactionId ?? rows.First().BudgetExpenseId;

        var accounts = rows.Select(item => item.BankAccountId)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (accounts.Count != 1)
            throw new InvalidOperationException("The original payment must have one bank account before it can be corrected.");

        entity.SourceBankAccountId = null;
        entity.DestinationBankAccountId = accounts[0];
        entity.SourceRecordType = "ExpenseTransaction";
        entity.SourceRecordId = sourceId;
        entity.FundId = RequireLegacySingleFund(rows.Select(item => item.FundId));

        var type = isVoid ? FinancialAdjustmentType.ExpenseVoid : FinancialAdjustmentType.VendorCredit;
        var originalTotal = rows.Sum(item => item.Amount);
        // Voids and vendor credits are totaled separately. Existing credits therefore neither
        // block a void nor reduce its amount.
        var existingTotal = await ActiveSourceAdjustmentTotalAsync(
            db, entity.OrganizationId, type, entity.SourceRecordType, sourceId, cancellationToken).ConfigureAwait(false);
        if (isVoid)
        {
            if (existingTotal > 0)
                throw new InvalidOperationException("This payment already has an active void.");
            // For example, an 80.00 payment with no active void stores a void of 80.00, whatever
            // amount the draft carried.
            entity.Amount = originalTotal;
        }
        else if (entity.Amount > originalTotal - existingTotal)
        {
            // For example, an 80.00 payment with 30.00 of active credits allows a further credit
            // of up to 50.00.
            throw new InvalidOperationException($"The remaining vendor-credit amount is {(originalTotal - existingTotal):C}.");
        }
    }

    /// <summary>
    /// An income transaction is the income row and, when it was split across funds, every live row
    /// of its income group.
    /// </summary>
    private static async Task<IReadOnlyList<IncomeEntity>> LoadIncomeTransactionAsync(
        CharitySyncDbContext db, string organizationId, string incomeId, CancellationToken cancellationToken)
    {
        // The selected row itself must be live. SingleOrDefaultAsync throws if the ID matches more
        // than one row.
        var income = await db.Incomes.AsNoTracking().SingleOrDefaultAsync(
                item => item.OrganizationId == organizationId && item.IncomeId == incomeId && !item.IsDeleted, cancellationToken)
            .ConfigureAwait(false) ?? throw new InvalidOperationException("The selected income transaction could not be found.");
        if (string.IsNullOrWhiteSpace(income.IncomeGroupId))
            return [income];
        // The group query uses the same filters, so its result also contains the selected row.
        return await db.Incomes.AsNoTracking().Where(item => item.OrganizationId == organizationId
                && item.IncomeGroupId == income.IncomeGroupId && !item.IsDeleted)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sums the amounts of live, non-reversal adjustments of one type against one source record,
    /// leaving out any original that has a reversal among these rows. For example, refunds R1 100
    /// and R2 50 plus a reversal of R1 give a total of 50.
    /// </summary>
    private static async Task<decimal> ActiveSourceAdjustmentTotalAsync(
        CharitySyncDbContext db,
        string organizationId,
        FinancialAdjustmentType type,
        string sourceRecordType,
        string sourceRecordId,
        CancellationToken cancellationToken)
    {
        var adjustments = await db.FinancialAdjustments.AsNoTracking().Where(
            item => item.OrganizationId == organizationId
                    && item.AdjustmentType == type.ToString()
                    && item.SourceRecordType == sourceRecordType
                    && item.SourceRecordId == sourceRecordId
                    && !item.IsDeleted)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // This works because ReverseAsync copies the type and source fields, so each mirror falls
        // into this same query as its original.
        var reversedIds = adjustments.Where(item => !string.IsNullOrWhiteSpace(item.ReversesFinancialAdjustmentId))
            .Select(item => item.ReversesFinancialAdjustmentId!)
            .ToHashSet(StringComparer.Ordinal);
        return adjustments.Where(item => string.IsNullOrWhiteSpace(item.ReversesFinancialAdjustmentId)
                && !reversedIds.Contains(item.FinancialAdjustmentId))
            .Sum(item => item.Amount);
    }

    /// <summary>
    /// Non-blank values are returned trimmed, so IDs and member IDs are stored without surrounding
    /// spaces.
    /// </summary>
    private static string? NullIfWhiteSpace(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Returns the single fund shared by the rows. No rows, or rows spread over two or more funds,
    /// throw.
    /// </summary>
    private static string RequireLegacySingleFund(IEnumerable<string> fundIds)
    {
        // Taking two distinct values is enough to tell one fund from several without reading the
        // whole sequence.
        var funds = fundIds.Distinct(StringComparer.Ordinal).Take(2).ToArray();
        if (funds.Length != 1)
            throw new InvalidOperationException(
                "A multi-fund correction requires the atomic adjustment service. "
                + "No original fund classification was discarded.");
        return funds[0];
    }
}
