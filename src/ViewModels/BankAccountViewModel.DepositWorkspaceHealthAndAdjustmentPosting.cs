/*
 * Loads and refreshes the reconciliation side of the bank account screen: the deposit workspace of
 * past batches and unbatched income candidates, the health review with undeposited aging, the
 * month-end checklist, statement balances and manual adjustment rows, and the financial correction
 * workspace. Every asynchronous load captures the organization and selected account before
 * awaiting and compares them with _currentOrgId and SelectedAccount afterwards, dropping results
 * that belong to a selection the user has since left. Posting a correction first checks guards and
 * drafts, then freezes the form into a FinancialAdjustmentDraft and hands it to
 * RunFinancialPostingAsync together with a condition built from the captured organization, member,
 * account and workspace.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Messages;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;

namespace CharitySync.ViewModels;

public partial class BankAccountViewModel
{
    /// <summary>
    /// Rebuilds both deposit lists for one account: history rows come from the reconciliation
    /// service, and candidates are incomes on the account that are in no deposit batch and not
    /// reconciled to a statement cycle.
    /// </summary>
    async Task LoadDepositWorkspaceAsync(CharitySyncDbContext ctx, string orgId,
        string selectedAccountId)
    {
        // Both lists are emptied before any await, so a failing query leaves them empty rather
        // than showing rows from the previous account.
        DepositBatches.Clear();
        DepositCandidates.Clear();
        var history = await _reconciliation.LoadDepositBatchesAsync(orgId, selectedAccountId);
        foreach (var item in history)
            DepositBatches.Add(new DepositBatchRow
            {
                DepositBatchId = item.DepositBatchId, DepositDate = item.DepositDate,
                Reference = item.Reference, TotalAmount = item.TotalAmount,
                AllocationCount = item.AllocationCount, IsReversed = item.IsReversed,
                ReversalReason = item.ReversalReason, Owner = this
            });
        // Picks the first batch, in the order the service returned them, that is not reversed;
        // null when every batch is reversed or there are none.
        SelectedDepositBatch = DepositBatches.FirstOrDefault(batch => !batch.IsReversed);
        // Sorting by donation date matters below: GroupBy keeps source order, so the first income
        // in each group is the earliest one.
        var incomes = await ctx.Incomes.AsNoTracking()
            .Where(i => i.OrganizationId == orgId && i.BankAccountId == selectedAccountId &&
                i.DepositBatchId == null && i.ReconciledBankStatementCycleId == null)
            .OrderBy(i => i.DonationDate).ToListAsync();
        var unbatchedIds = incomes.Select(income => income.IncomeId)
            .ToHashSet(StringComparer.Ordinal);
        // Loads every split whose first or second income id is among the unbatched incomes, so a
        // split is found from either side.
        var splits = await ctx.IncomeSplitFundAllocations.AsNoTracking()
            .Where(split => split.OrganizationId == orgId &&
                (unbatchedIds.Contains(split.IncomeId1) ||
                    (split.IncomeId2 != null && unbatchedIds.Contains(split.IncomeId2))))
            .ToListAsync();
        // Maps each non-blank income id of a split to that split; ToDictionary throws if one
        // income id is reached through two splits or appears twice in one split.
        var splitByIncome = splits.SelectMany(split => new[] { split.IncomeId1, split.IncomeId2 }
            .Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => new { IncomeId = id!, Split = split }))
            .ToDictionary(item => item.IncomeId, item => item.Split, StringComparer.Ordinal);
        // Group key precedence is the income group id, then the id of the split it belongs to,
        // then the income's own id. Example: incomes A (40) and B (60) with no group id that share
        // split S form one candidate of 100, dated at A's donation date and described as "Split
        // income transaction" unless A has notes.
        foreach (var group in incomes.GroupBy(income =>
            !string.IsNullOrWhiteSpace(income.IncomeGroupId) ? income.IncomeGroupId!
            : splitByIncome.TryGetValue(income.IncomeId, out var split)
                ? split.IncomeSplitFundAllocationEntityId : income.IncomeId))
        {
            var groupIncomes = group.ToList();
            // The candidate carries the primary income's id and notes; the date is the group's
            // minimum and the amount the group's sum.
            var primary = groupIncomes[0];
            DepositCandidates.Add(new DepositBatchCandidate
            {
                Owner = this, IncomeId = primary.IncomeId,
                TransactionDate = groupIncomes.Min(item => item.DonationDate),
                Description = primary.Notes ?? (groupIncomes.Count > 1 ? "Split income transaction" : "Income transaction"),
                Amount = groupIncomes.Sum(item => item.Amount)
            });
        }
    }

    /// <summary>
    /// Returns silently with no organization but tells the user when no account is selected.
    /// </summary>
    [RelayCommand]
    public async Task RefreshReconciliationHealthAsync()
    {
        if (string.IsNullOrWhiteSpace(_currentOrgId)) return;
        var organizationId = _currentOrgId;
        var accountId = SelectedAccount?.BankAccountId;
        if (string.IsNullOrWhiteSpace(accountId))
        {
            StatusMessage = "Select a bank account before refreshing reconciliation review.";
            return;
        }
        try
        {
            await LoadReconciliationHealthAsync(organizationId, accountId);
            // The success message is shown only if the organization and account did not change
            // while the review loaded.
            if (organizationId == _currentOrgId && accountId == SelectedAccount?.BankAccountId)
                StatusMessage = "Reconciliation review refreshed from this device's current records.";
        }
        catch (Exception ex)
        {
            // Failures are not rethrown; they are reported through _organizationLoads onto
            // OperationStatus.
            _organizationLoads.ReportFailure(ex, OperationStatus, "refreshing reconciliation review",
                "The reconciliation review could not be refreshed.");
        }
    }

    async Task LoadReconciliationHealthAsync(string organizationId, string bankAccountId)
    {
        var review = await _reconciliation.LoadHealthReviewAsync(organizationId, bankAccountId,
            DateTime.Today, 7);
        // Drops the review if the user switched organization or account during the await, so old
        // figures never overwrite the new selection.
        if (organizationId != _currentOrgId || bankAccountId != SelectedAccount?.BankAccountId)
            return;
        // Exception kinds collapse to four display categories; any kind not listed, including ones
        // added later, is shown as "Adjustment".
        ReconciliationExceptions = new ObservableCollection<ReconciliationExceptionRow>(
            review.Exceptions.Select(item => new ReconciliationExceptionRow
            {
                RecordId = item.RecordId,
                Category = item.Kind switch
                {
                    ReconciliationExceptionKind.UndepositedIncome or ReconciliationExceptionKind.StaleUndepositedIncome => "Undeposited",
                    ReconciliationExceptionKind.UnreconciledDeposit or ReconciliationExceptionKind.StaleDepositBatch => "Deposit",
                    ReconciliationExceptionKind.ClearedUnreconciledExpense => "Payment",
                    ReconciliationExceptionKind.ClearedUnreconciledIncome => "Receipt",
                    _ => "Adjustment"
                },
                TransactionDate = item.TransactionDate,
                Description = item.Description,
                Amount = item.Amount,
                AgeDays = item.AgeDays
            }));
        UndepositedAging = new ObservableCollection<UndepositedAgingRow>(
            review.UndepositedAging.Select(item => new UndepositedAgingRow
            {
                Label = item.Label,
                TransactionCount = item.TransactionCount,
                TotalAmount = item.TotalAmount
            }));
        UndepositedTransactionCount = review.UndepositedTransactionCount;
        UndepositedTotal = review.UndepositedTotal;
        OldestUndepositedDate = review.OldestUndepositedDate;
        // Raised explicitly after ReconciliationExceptions has been replaced, so bindings to these
        // two properties reread them.
        OnPropertyChanged(nameof(HasReconciliationExceptions));
        OnPropertyChanged(nameof(ReconciliationExceptionSummary));
        // Set only after every health value is assigned, and before the attention and checklist
        // refreshes run.
        _healthReviewLoaded = true;
        RefreshStatementAttention();
        RefreshMonthEndChecklist();
    }

    /// <summary>
    /// Replaces the whole checklist from the current readiness, export flag, period bounds and
    /// closes rather than editing items in place.
    /// </summary>
    void RefreshMonthEndChecklist()
    {
        MonthEndChecklist = new ObservableCollection<MonthEndChecklistItem>(BuildPeriodChecklist(
            PeriodStatementReadiness, HasCurrentLedgerExport, AccountingPeriodStart,
            AccountingPeriodEnd, PeriodCloses));
    }

    /// <summary>
    /// Statement balances are copied only when a statement review exists; without one the previous
    /// values stay. AdjustmentsTotal is always recomputed.
    /// </summary>
    void ComputeBalances()
    {
        var review = CurrentStatementReview;
        if (review is not null)
        {
            OpeningBalance = review.Preview.OpeningBalance;
            BookBalance = review.Preview.BookEndingBalance;
            StatementEndingBalance = review.Preview.StatementEndingBalance;
            ReconciledDifference = review.Preview.Difference;
        }
        // Increases add and decreases subtract: an increase of 50 and a decrease of 20 give 30.
        AdjustmentsTotal = Adjustments.Sum(a => a.IsIncrease ? a.Amount : -a.Amount);
    }

    [RelayCommand]
    public void AddAdjustment()
    {
        // RequireEdit reports through OperationStatus when editing is not allowed; otherwise a
        // blank adjustment row is appended.
        if (Access.RequireEdit(OperationStatus, "add a reconciliation adjustment"))
            Adjustments.Add(new BankReconAdjustment());
    }

    /// <summary>
    /// With includeSourceRecords false the source picker is not reloaded and the existing source
    /// list and notice are kept.
    /// </summary>
    async Task LoadFinancialAdjustmentWorkspaceAsync(
        CharitySyncDbContext db, string organizationId, string bankAccountId,
        bool includeSourceRecords = true)
    {
        if (includeSourceRecords)
        {
            // The member id is captured before the await so a change of signed-in member during
            // the load also discards the results.
            var memberId = _authService?.GetCurrentMemberId();
            var sources = await FinancialCorrectionSourcePicker.LoadAsync(db, organizationId,
                bankAccountId);
            if (organizationId != _currentOrgId ||
                bankAccountId != SelectedAccount?.BankAccountId ||
                memberId != _authService?.GetCurrentMemberId())
                return;
            _allFinancialSourceRecords.Clear();
            _allFinancialSourceRecords.AddRange(sources.Records.Select(item => new FinancialSourceRecordRow
            {
                RecordId = item.RecordId, RecordType = item.RecordType, Date = item.Date,
                Description = item.Description, Amount = item.Amount,
                AllocationCount = item.AllocationCount
            }));
            FinancialSourceNotice = sources.Notice;
            // Refilters the freshly loaded sources for the currently chosen correction type.
            RefreshFinancialSourceRecords();
        }
        var adjustments = await _financialAdjustments.LoadAsync(organizationId, bankAccountId);
        var funds = await db.Funds.AsNoTracking().Where(item => item.OrganizationId == organizationId)
            .OrderBy(item => item.Name).ToListAsync();
        // A second staleness check, because two more awaits ran after the first one.
        if (organizationId != _currentOrgId || bankAccountId != SelectedAccount?.BankAccountId)
            return;
        FinancialAdjustmentFunds = new ObservableCollection<FundEntity>(funds);
        // Existing correction allocation rows get current fund names; a fund no longer listed
        // shows its raw id.
        foreach (var row in CorrectionFundAllocations)
            row.Name = FinancialAdjustmentFunds.FirstOrDefault(
                item => item.FundId == row.FundId)?.Name ?? row.FundId;
        var fundNames = FinancialAdjustmentFunds.ToDictionary(item => item.FundId,
            item => item.Name, StringComparer.Ordinal);
        // Collects the ids that some adjustment reverses. An entry can be reversed only if it is
        // not itself a reversal and no other entry reverses it: if B reverses A, neither A nor B
        // offers a reversal.
        var reversedIds = adjustments.Where(item => !string.IsNullOrWhiteSpace(item.ReversesFinancialAdjustmentId))
            .Select(item => item.ReversesFinancialAdjustmentId!).ToHashSet(StringComparer.Ordinal);
        var accountNames = Accounts.ToDictionary(item => item.BankAccountId,
            item => string.IsNullOrWhiteSpace(item.AccountName) ? item.BankName : item.AccountName,
            StringComparer.Ordinal);
        // Fund transfers list source and destination fund names ("Unavailable" when unknown);
        // other types join the non-blank source and destination bank accounts with an arrow,
        // unknown ones shown as "Bank account".
        FinancialAdjustmentHistory = new ObservableCollection<FinancialAdjustmentRow>(
            adjustments.Select(item => new FinancialAdjustmentRow
            {
                FinancialAdjustmentId = item.FinancialAdjustmentId, EffectiveDate = item.EffectiveDate,
                AdjustmentType = FriendlyAdjustmentType(item.AdjustmentType),
                Description = item.Description, Reason = item.Reason, Amount = item.Amount,
                Accounts = item.AdjustmentType == "FundTransfer"
                    ? $"Funds: {fundNames.GetValueOrDefault(item.FundId ?? string.Empty, "Unavailable")} → {fundNames.GetValueOrDefault(item.DestinationFundId ?? string.Empty, "Unavailable")}"
                    : string.Join(" → ", new[] { item.SourceBankAccountId, item.DestinationBankAccountId }
                    .Where(value => !string.IsNullOrWhiteSpace(value)).Select(value =>
                    accountNames.GetValueOrDefault(value!, "Bank account"))),
                IsReversal = !string.IsNullOrWhiteSpace(item.ReversesFinancialAdjustmentId),
                CanReverse = string.IsNullOrWhiteSpace(item.ReversesFinancialAdjustmentId) &&
                    !reversedIds.Contains(item.FinancialAdjustmentId)
            }));
        SelectedFinancialAdjustment = FinancialAdjustmentHistory.FirstOrDefault();
        // ??= keeps a source account the user already chose and only defaults it to the selected
        // account.
        FinancialAdjustmentSourceAccount ??= SelectedAccount;
    }

    /// <summary>
    /// Donor refunds draw on income records, expense voids and vendor credits on expense records,
    /// newest first; other types have no source records, so the list and selection become empty.
    /// </summary>
    void RefreshFinancialSourceRecords()
    {
        var type = ParseAdjustmentType(SelectedFinancialAdjustmentType);
        var recordType = type switch
        {
            FinancialAdjustmentType.DonorRefund => "Income",
            FinancialAdjustmentType.ExpenseVoid or FinancialAdjustmentType.VendorCredit => "Expense",
            _ => null
        };
        var records = recordType is null
            ? Enumerable.Empty<FinancialSourceRecordRow>()
            : _allFinancialSourceRecords.Where(item => item.RecordType == recordType).OrderByDescending(item => item.Date);
        FinancialSourceRecords = new ObservableCollection<FinancialSourceRecordRow>(records);
        SelectedFinancialSourceRecord = FinancialSourceRecords.FirstOrDefault();
    }

    /// <summary>
    /// Maps the display label back to the enum; null or any unmatched label yields Transfer.
    /// </summary>
    static FinancialAdjustmentType ParseAdjustmentType(string? value) => value switch
    {
        "Fund transfer" => FinancialAdjustmentType.FundTransfer,
        "Donor refund" => FinancialAdjustmentType.DonorRefund,
        "Expense void" => FinancialAdjustmentType.ExpenseVoid,
        "Vendor credit" => FinancialAdjustmentType.VendorCredit,
        _ => FinancialAdjustmentType.Transfer
    };

    /// <summary>
    /// Parses the stored type case-insensitively and returns the display label; a value that does
    /// not parse is shown unchanged.
    /// </summary>
    static string FriendlyAdjustmentType(string value) =>
        Enum.TryParse<FinancialAdjustmentType>(value, true, out var type)
            ? type switch
            {
                FinancialAdjustmentType.FundTransfer => "Fund transfer",
                FinancialAdjustmentType.DonorRefund => "Donor refund",
                FinancialAdjustmentType.ExpenseVoid => "Expense void",
                FinancialAdjustmentType.VendorCredit => "Vendor credit",
                _ => "Transfer"
            }
            : value;

    [RelayCommand]
    public async Task PostFinancialAdjustmentAsync()
    {
        // Stops when another operation or a confirmation is running, when edit rights are missing
        // (RequireEdit reports that itself) or when no organization is loaded.
        if (IsBusy || IsPostingFinancial || IsReadingStatement || _isConfirmingAdjustment ||
            !Access.RequireEdit(OperationStatus, "post a financial adjustment") ||
            string.IsNullOrWhiteSpace(_currentOrgId)) return;
        // Any unsaved account, statement or deposit draft blocks posting, including a deposit
        // reference typed without selected receipts.
        if (HasBlockingDraftsForAdjustmentPosting(HasUnsavedAccountChanges, HasUnsavedStatementChanges,
            HasUnsavedDepositChanges, SelectedDepositCount, DepositBatchReference))
        {
            OperationStatus.ShowWarning("Save or clear the account, statement and deposit drafts before posting a correction.");
            return;
        }
        var organizationId = _currentOrgId;
        // Corrections need their full original fund distribution loaded first.
        if (!IsCorrectionSourceReady())
        {
            OperationStatus.ShowWarning("Review the complete original fund distribution before posting. Wait for loading, or synchronize and select the source again.");
            return;
        }
        // Member, account and workspace are captured now so the condition below can tell whether
        // they changed while the post was awaited.
        var memberId = _authService?.GetCurrentMemberId();
        var accountId = SelectedAccount?.BankAccountId;
        var workspace = ActiveWorkspace;
        // The draft is a snapshot; edits made while posting do not change what is posted.
        var draft = CaptureFinancialAdjustmentDraft(organizationId, memberId);
        // Stays null in this method, so on the History workspace the condition holds only when
        // BuildClearedDepositDraft also returns null, meaning no deposit reference and no selected
        // candidates.
        string? confirmedClearedDraft = null;
        // The third argument checks that organization and member are unchanged and, on the History
        // workspace, that the same account is selected with no unsaved account, statement or
        // deposit drafts.
        await RunFinancialPostingAsync(organizationId,
            async () => await _financialAdjustments.PostAsync(draft),
            () => $"{draft.Type} correction posted.",
            () => organizationId == _currentOrgId && memberId == _authService?.GetCurrentMemberId() &&
                (workspace != "History" ||
                (accountId == SelectedAccount?.BankAccountId && !HasUnsavedAccountChanges &&
                 !HasUnsavedStatementChanges && !HasUnsavedDepositChanges &&
                 confirmedClearedDraft == BuildClearedDepositDraft())));
    }

    /// <summary>
    /// The deposit being drafted (its reference and selected receipts) as one key; null when no
    /// deposit is drafted.
    /// </summary>
    string? BuildClearedDepositDraft() =>
        SelectedDepositCount == 0 && string.IsNullOrWhiteSpace(DepositBatchReference)
            ? null
            : DepositBatchReference.Trim() + "|" + string.Join(",",
                DepositCandidates.Where(candidate => candidate.IsSelected).Select(candidate => candidate.IncomeId));

    /// <summary>
    /// A pure static check of the draft flags; a deposit reference of only whitespace does not
    /// block.
    /// </summary>
    internal static bool HasBlockingDraftsForAdjustmentPosting(
        bool accountDraft, bool statementDraft, bool depositHistoryDraft,
        int selectedDepositCandidates, string? depositReference) =>
        accountDraft || statementDraft || depositHistoryDraft || selectedDepositCandidates > 0 ||
        !string.IsNullOrWhiteSpace(depositReference);

    /// <summary>
    /// Copies only the fields the chosen type uses: bank accounts for Transfer, funds for
    /// FundTransfer, and the correction fund draft for expense voids, vendor credits and donor
    /// refunds; the selected source record id is passed for every type.
    /// </summary>
    FinancialAdjustmentDraft CaptureFinancialAdjustmentDraft(string organizationId,
        string? memberId)
    {
        var type = ParseAdjustmentType(SelectedFinancialAdjustmentType);
        return new FinancialAdjustmentDraft(type, organizationId, FinancialAdjustmentDate,
            FinancialAdjustmentAmount,
            type == FinancialAdjustmentType.Transfer ? FinancialAdjustmentSourceAccount?.BankAccountId : null,
            type == FinancialAdjustmentType.Transfer ? FinancialAdjustmentDestinationAccount?.BankAccountId : null,
            SelectedFinancialSourceRecord?.RecordId, FinancialAdjustmentDescription,
            FinancialAdjustmentReason, memberId,
            type == FinancialAdjustmentType.FundTransfer ? FinancialAdjustmentSourceFund?.FundId : null,
            type == FinancialAdjustmentType.FundTransfer ? FinancialAdjustmentDestinationFund?.FundId : null,
            type is FinancialAdjustmentType.ExpenseVoid or FinancialAdjustmentType.VendorCredit or FinancialAdjustmentType.DonorRefund
                ? _correctionFundDraft : null);
    }
}
