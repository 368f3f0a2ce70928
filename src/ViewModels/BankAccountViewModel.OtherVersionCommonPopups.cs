/*
 * Holds the bank-account screen's commands: posting and reversing financial corrections, creating,
 * updating, reversing and exporting deposit batches, importing and applying bank statements,
 * recalculating the reconciliation difference, and switching between workspace sections. Commands
 * that post or reverse corrections, change deposit batches or apply statement matches first refuse
 * to run while the selected accounting period is locked. Input problems are reported by setting
 * ReconcileWarning and returning, not by throwing. After a change is saved, most commands reload
 * through LoadAccountingWorkspaceAsync so the lists reflect the stored state. Setting
 * ActiveWorkspace runs OnActiveWorkspaceChanged, which clears statement selections whenever the
 * user leaves statement review.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using CharitySync.Data;
using CharitySync.Messages;
using CharitySync.Services;
using CharitySync.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Graphics;

namespace CharitySync.ViewModels;

public partial class BankAccountViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    [RelayCommand]
    private void AddAdjustment()
    {
        // The new adjustment starts at zero as an increase, so adding it does not change any total
        // until the user edits the amount.
        var adjustment = new BankReconAdjustment
        {
            Amount = 0,
            IsIncrease = true,
            Description = "Adjustment"
        };
        ReconciliationAdjustments.Add(adjustment);
        ReconcileWarning = "Enter target balance before checking difference";
        // The dependent totals are re-announced by hand because adding to the collection does not
        // raise change notifications for these computed properties.
        OnPropertyChanged(nameof(TotalUndeposited));
        OnPropertyChanged(nameof(DepositsInProcess));
    }

    [RelayCommand]
    private async Task PostFinancialAdjustmentAsync()
    {
        if (SelectedAccount == null) return;
        if (AdvancedToolsPeriodClose.IsLocked)
        {
            CommonPopups.ShowMessage("This accounting period is closed. Reopen it before posting a correction.", "Period Closed");
            return;
        }

        if (SelectedFinancialSourceRecord == null)
        {
            ReconcileWarning = "Select a posted transaction before creating a correction.";
            return;
        }

        // NumberStyles.Any with the current culture accepts currency symbols, thousands separators
        // and parentheses. For example, "(12.50)" parses as -12.50.
        if (!decimal.TryParse(SelectedFinancialAdjustmentAmount, NumberStyles.Any, CultureInfo.CurrentCulture, out var amount))
        {
            ReconcileWarning = "Enter a valid correction amount.";
            return;
        }

        // The period check runs only when a related date was chosen. Corrections with no related
        // date skip it entirely.
        if (SelectedRelatedDate is { } relatedDate &&
            !AccountingPeriodHelper.IsInSelectedPeriod(relatedDate, AdvancedToolsPeriodClose.SelectedPeriod))
        {
            // The all-time period gets its own message because no single date can be placed within
            // it.
            ReconcileWarning = AdvancedToolsPeriodClose.SelectedPeriod?.IsAllTime == true
                ? "Select a specific accounting period first."
                : $"Related batch date must be in {AdvancedToolsPeriodClose.SelectedPeriodLabel}.";
            return;
        }

        var request = new FinancialAdjustmentRequest(
            ParseAdjustmentType(SelectedFinancialAdjustmentType),
            SelectedAccount.BankAccountId,
            SelectedFinancialSourceRecord.RecordId,
            amount,
            SelectedCreditOffsetAccount?.BankAccountId,
            SelectedRelatedFundId,
            SelectedRelatedProjectId,
            SelectedRelatedDate,
            SelectedRelatedType,
            SelectedRelatedReference,
            SelectedRelatedDescription,
            SelectedFinancialAdjustmentDate,
            SelectedFinancialAdjustmentDescription,
            SelectedFinancialAdjustmentReason);
        // The admin flag is passed as a plain bool. A missing auth service counts as non-admin and
        // gives a null member id.
        var result = await _financialAdjustmentService.PostFinancialAdjustmentAsync(_currentOrgId, _authService?.GetCurrentMemberId(), request, _authService?.IsCurrentMemberAdmin() == true, SortOrder);
        if (!result.Succeeded)
        {
            ReconcileWarning = result.FailureReason ?? "Correction was not posted.";
            return;
        }
        // The account's exception cache is cleared before any refresh, so the reconciliation split
        // and workspace reloads run after the cached exceptions are dropped.
        _bankingRepository.ClearReconciliationExceptionCache(SelectedAccount.BankAccountId);
        await RefreshReconciliationSplitAsync();
        ClearAdvancedToolsEntryFields();
        // The source selection and entry fields are reset so the same posted transaction is not
        // corrected twice by a repeated click.
        SelectedFinancialSourceRecord = null;
        HasHiddenStatements = false;
        await LoadAccountingWorkspaceAsync();
        await RefreshAdvancedToolsAsync();
        CommonPopups.ShowMessage($"Posted correction from {result.SourceRecordId}.", "Financial Correction");
    }

    [RelayCommand]
    private async Task ReverseFinancialAdjustmentAsync()
    {
        if (SelectedFinancialAdjustmentRecord == null)
        {
            ReconcileWarning = "Select a correction to reverse.";
            return;
        }
        if (AdvancedToolsPeriodClose.IsLocked)
        {
            CommonPopups.ShowMessage("This accounting period is closed. Reopen it before reversing a correction.", "Period Closed");
            return;
        }

        // The prompt shows the correction's effective date in short date format. Any answer other
        // than "Reverse" leaves the correction in place.
        var confirm = CommonPopups.ShowConfirmMessage($"Reverse correction from {SelectedFinancialAdjustmentRecord.EffectiveDate:d}?", "Reverse Correction", "Reverse", "Keep");
        if (!confirm)
            return;

        var result = await _financialAdjustmentService.ReverseFinancialAdjustmentAsync(_currentOrgId, _authService?.GetCurrentMemberId(), SelectedFinancialAdjustmentRecord.FinancialAdjustmentId, isAdmin: _authService?.IsCurrentMemberAdmin() == true, SortOrder);
        if (!result.Succeeded)
        {
            ReconcileWarning = result.FailureReason ?? "Correction was not reversed.";
            return;
        }
        // SelectedAccount is dereferenced with the null-forgiving operator. This command relies on
        // an account already being selected when a correction is selected.
        _bankingRepository.ClearReconciliationExceptionCache(SelectedAccount!.BankAccountId);
        await RefreshSplitReconciliationSummaryAsync();
        await LoadAccountingWorkspaceAsync();
        await RefreshAdvancedToolsAsync();
    }

    [RelayCommand]
    private async Task CreateDepositBatchAsync()
    {
        if (SelectedAccount == null) return;
        if (AdvancedToolsPeriodClose.IsLocked)
        {
            CommonPopups.ShowMessage("This accounting period is closed. Reopen it before creating a deposit.", "Period Closed");
            return;
        }
        // This parse uses the default number style and the current culture, so the thousands
        // separators used by the culture are accepted but a currency symbol fails. The correction
        // amount parse above does accept a currency symbol.
        if (!decimal.TryParse(DepositBatchTotal, out var total))
        {
            ReconcileWarning = "Enter a valid deposit batch total.";
            return;
        }
        if (!AccountingPeriodHelper.IsInSelectedPeriod(DepositDate, AdvancedToolsPeriodClose.SelectedPeriod))
        {
            ReconcileWarning = AdvancedToolsPeriodClose.SelectedPeriod?.IsAllTime == true
                ? "Select a specific accounting period before creating a deposit batch."
                : $"Deposit batch date must be in {AdvancedToolsPeriodClose.SelectedPeriodLabel}.";
            // When the date falls outside the period, the period context and the hidden accounts
            // are refreshed before returning so the screen shows the current period state.
            await RefreshPeriodContextAsync();
            RefreshAccountingPodHiddenAccounts();
            return;
        }

        // cloneCheck stays null when no transactions are selected, and then the batch is saved
        // without any period prompt.
        AccountingPeriodCloneCheckResult? cloneCheck = null;
        if (SelectedDepositTransactions.Count > 0)
        {
            // The local database connection lives only inside this block. It is used solely to
            // write the audit entries for a closed-period approval.
            using var accountingRepository = new LocalDB(false, _pathService.GetDbPath());
            // Each guarded transaction becomes a tuple of transaction id, its allocation to this
            // account, a null slot, that allocation's amount, and the transaction date as the old
            // date.
            var allocationsToCheck = SelectedDepositTransactions
                .Where(transaction => ShouldGuardAllocationClone(transaction, SelectedAccount.BankAccountId, DepositDate, total))
                .Select(transaction =>
                {
                    var allocation = transaction.Allocations.First(item => item.AccountId == SelectedAccount.BankAccountId);
                    return (transaction.TransactionId, allocation.AllocationId, (int?)null, Amount: allocation.Amount, OldDate: transaction.TransactionDate);
                })
                .ToList();
            // When the first pass finds nothing, a second pass keeps only transactions whose
            // date-to-deposit quarter shift is nonzero and that still pass the guard.
            if (allocationsToCheck.Count == 0)
            {
                allocationsToCheck = SelectedDepositTransactions
                    .Select(transaction => new { Transaction = transaction, Preview = CalculateCloneQuarter(transaction.TransactionDate, DepositDate) })
                    .Where(item => item.Preview.ShiftedQuarters != 0)
                    .Where(item => ShouldGuardAllocationClone(item.Transaction, SelectedAccount.BankAccountId, DepositDate, total))
                    .Select(item =>
                    {
                        var allocation = item.Transaction.Allocations.First(allocation => allocation.AccountId == SelectedAccount.BankAccountId);
                        return (item.Transaction.TransactionId, allocation.AllocationId, (int?)null, Amount: allocation.Amount, OldDate: item.Transaction.TransactionDate);
                    })
                    .ToList();
            }

            // The evaluation is made against the selected period, which the null-forgiving
            // operator assumes is set once the date check above has passed.
            cloneCheck = await AccountingPeriodCloneCheckHelper.EvaluateAsync(
                _pathService,
                _apiClient,
                allocationsToCheck,
                AdvancedToolsPeriodClose.SelectedPeriod!);
            if (cloneCheck.NeedsApprovalW9 || cloneCheck.NeedsClosedPeriodW9)
            {
                // The prompt result has three possible outcomes. A null result means the user
                // cancelled, and the batch is not saved. A dictionary holds closed-period reasons
                // keyed by account id. A bool means a plain approval.
                var result = AccountingPeriodCloneCheckHelper.ShowPrompt(cloneCheck, "Create Deposit");
                if (result is null)
                {
                    ReconcileWarning = cloneCheck.Message;
                    return;
                }
                if (result is Dictionary<string, string> closedPeriodReason)
                {
                    // The lock snapshot is created before the reason lookup. If the selected
                    // account has no reason, the snapshot still exists but the batch is not saved.
                    await cloneCheck.LockSnapshot!.EnsureCreatedAsync();
                    if (!closedPeriodReason.TryGetValue(SelectedAccount.BankAccountId, out var reason))
                    {
                        ReconcileWarning = cloneCheck.Message;
                        return;
                    }
                    // One audit entry is written for each checked allocation, with details in the
                    // form "snapshotId|accountId|reason".
                    foreach (var allocationToCheck in allocationsToCheck)
                        await accountingRepository.AddAllocationAuditEntryAsync(
                            allocationToCheck.TransactionId,
                            allocationToCheck.AllocationId,
                            AllocationAuditActions.ClosedPeriodCloneApproved,
                            _authService?.GetCurrentMemberId(),
                            $"{cloneCheck.LockSnapshot.LockSnapshotId}|{SelectedAccount.BankAccountId}|{reason}");
                }
                else if (result is bool)
                {
                    await cloneCheck.LockSnapshot!.EnsureCreatedAsync();
                }
            }
        }

        // Each item's amount is the transaction's allocation to this account, or 0 when the
        // transaction has none. The expected total is the typed value and is not compared with the
        // item sum.
        var batch = new DepositBatch
        {
            Date = DepositDate,
            ExpectedTotal = total,
            BankAccountId = SelectedAccount.BankAccountId,
            Created = DateTime.Now,
            Items = SelectedDepositTransactions.Select(transaction => new DepositBatchItem
            {
                TransactionId = transaction.TransactionId,
                Amount = transaction.Allocations.FirstOrDefault(a => a.AccountId == SelectedAccount.BankAccountId)?.Amount ?? 0,
                IncludeInDeposit = true
            }).ToList()
        };
        await _depositBatchService.SaveBatchAsync(batch);
        ReconcileWarning = $"Deposit batch created for {DepositDate:d}.";
        await LoadAccountingWorkspaceAsync();
    }

    [RelayCommand]
    private async Task UpdateDepositBatchAsync()
    {
        if (SelectedAccount == null) return;
        if (AdvancedToolsPeriodClose.IsLocked)
        {
            CommonPopups.ShowMessage("This accounting period is closed. Reopen it before changing a deposit.", "Period Closed");
            return;
        }
        if (!decimal.TryParse(DepositBatchTotal, out var total))
        {
            ReconcileWarning = "Enter a valid deposit batch total.";
            return;
        }
        if (!AccountingPeriodHelper.IsInSelectedPeriod(DepositDate, AdvancedToolsPeriodClose.SelectedPeriod))
        {
            ReconcileWarning = AdvancedToolsPeriodClose.SelectedPeriod?.IsAllTime == true
                ? "Select a specific accounting period before updating a deposit batch."
                : $"Deposit batch date must be in {AdvancedToolsPeriodClose.SelectedPeriodLabel}.";
            await RefreshPeriodContextAsync();
            RefreshAccountingPodHiddenAccounts();
            return;
        }

        // The current selection is captured first, because the old dates and the
        // replace-then-reverse step below all refer to this earlier batch.
        var previousBatch = SelectedDepositBatch;
        if (SelectedDepositTransactions.Count > 0)
        {
            using var accountingRepository = new LocalDB(false, _pathService.GetDbPath());
            var allocationsToCheck = SelectedDepositTransactions
                .Where(transaction => ShouldGuardAllocationClone(transaction, SelectedAccount.BankAccountId, DepositDate, total))
                .Select(transaction =>
                {
                    var allocation = transaction.Allocations.First(allocation => allocation.AccountId == SelectedAccount.BankAccountId);
                    // A transaction that was already in the earlier batch takes that batch's date
                    // as its old date, as long as the date is real. For example, a transaction
                    // dated Mar 28 in a batch dated Apr 2 moving to Apr 5 gets Apr 2 as its old
                    // date.
                    var oldDate = previousBatch?.Items.Any(item => item.TransactionId == transaction.TransactionId) == true &&
                                  previousBatch.Date != DateTime.MinValue
                        ? previousBatch.Date
                        : transaction.TransactionDate;
                    return (transaction.TransactionId, allocation.AllocationId, (int?)null, Amount: allocation.Amount, OldDate: oldDate);
                })
                .ToList();
            // Allocations on cycle-locked transactions are grouped by their recorded period end
            // date, falling back to the old date. Only groups lying outside the selected period
            // are kept.
            var cycleAllocationGroups = allocationsToCheck
                .Where(allocation => _cycleLockedPeriodTransactionIds.Contains(allocation.TransactionId))
                .GroupBy(allocation => _cycleRecordedAccountingPeriodEndDates.TryGetValue(allocation.TransactionId, out var endDate) ? endDate : allocation.OldDate)
                .Where(group => !AccountingPeriodHelper.IsInSelectedPeriod(group.Key, AdvancedToolsPeriodClose.SelectedPeriod))
                .ToList();
            var workAllocations = cycleAllocationGroups.SelectMany(group => group).ToList();
            if (workAllocations.Count > 0)
            {
                // The last group's key serves as the old date for the whole cycle check, and the
                // deposit date is the new date.
                var workCloneCheck = await AccountingPeriodCloneCheckHelper.EvaluateAsync(
                    _pathService,
                    _apiClient,
                    workAllocations.Select(allocation => (allocation.TransactionId, allocation.AllocationId, (int?)null, allocation.Amount, allocation.OldDate)),
                    cycleAllocationGroups[^1].Key,
                    DepositDate);
                // Only cancelling this prompt stops the update. Approving it creates no lock
                // snapshot and writes no audit entry.
                var workResult = AccountingPeriodCloneCheckHelper.ShowPrompt(workCloneCheck, "Move Deposit to Another Period");
                if (workResult is null)
                {
                    ReconcileWarning = workCloneCheck.Message;
                    return;
                }
            }
            // Cycle-locked transactions are removed here so they are not checked a second time by
            // the ordinary evaluation below.
            allocationsToCheck = allocationsToCheck.Where(allocation => !_cycleLockedPeriodTransactionIds.Contains(allocation.TransactionId)).ToList();
            if (allocationsToCheck.Count == 0)
            {
                // The fallback also drops transactions whose old date already equals the deposit
                // date, since those are not moving.
                allocationsToCheck = SelectedDepositTransactions
                    .Select(transaction => new { Transaction = transaction, Preview = CalculateCloneQuarter(transaction.TransactionDate, DepositDate), OldDate = previousBatch?.Items.Any(item => item.TransactionId == transaction.TransactionId) == true && previousBatch.Date != DateTime.MinValue ? previousBatch.Date : transaction.TransactionDate })
                    .Where(item => item.OldDate != DepositDate)
                    .Where(item => item.Preview.ShiftedQuarters != 0)
                    .Where(item => ShouldGuardAllocationClone(item.Transaction, SelectedAccount.BankAccountId, DepositDate, total))
                    .Select(item =>
                    {
                        var allocation = item.Transaction.Allocations.First(allocation => allocation.AccountId == SelectedAccount.BankAccountId);
                        return (item.Transaction.TransactionId, allocation.AllocationId, (int?)null, Amount: allocation.Amount, OldDate: item.OldDate);
                    })
                    .ToList();
            }

            // A null earlier batch, or one with an unset date, falls back to the first
            // allocation's old date. For an empty list that default tuple gives DateTime.MinValue,
            // which skips the evaluation.
            var oldDate = previousBatch?.Date == DateTime.MinValue
                ? allocationsToCheck.FirstOrDefault().OldDate
                : previousBatch?.Date ?? allocationsToCheck.FirstOrDefault().OldDate;
            if (oldDate != DateTime.MinValue)
            {
                var evaluated = await AccountingPeriodCloneCheckHelper.EvaluateAsync(
                    _pathService,
                    _apiClient,
                    allocationsToCheck,
                    oldDate,
                    DepositDate);
                // Unlike creation, the bool branch here creates the snapshot only when NeedsW9 is
                // also set.
                if (evaluated.NeedsApprovalW9 || evaluated.NeedsClosedPeriodW9)
                {
                    var result = AccountingPeriodCloneCheckHelper.ShowPrompt(evaluated, "Update Deposit");
                    if (result is null)
                    {
                        ReconcileWarning = evaluated.Message;
                        return;
                    }
                    if (result is Dictionary<string, string> closedPeriodReason)
                    {
                        await evaluated.LockSnapshot!.EnsureCreatedAsync();
                        if (!closedPeriodReason.TryGetValue(SelectedAccount.BankAccountId, out var reason))
                        {
                            ReconcileWarning = evaluated.Message;
                            return;
                        }
                        foreach (var allocationToCheck in allocationsToCheck)
                            await accountingRepository.AddAllocationAuditEntryAsync(
                                allocationToCheck.TransactionId,
                                allocationToCheck.AllocationId,
                                AllocationAuditActions.ClosedPeriodCloneApproved,
                                _authService?.GetCurrentMemberId(),
                                $"{evaluated.LockSnapshot.LockSnapshotId}|{SelectedAccount.BankAccountId}|{reason}");
                    }
                    else if (result is bool && evaluated.NeedsW9)
                    {
                        await evaluated.LockSnapshot!.EnsureCreatedAsync();
                    }
                }
            }
        }

        // The replacement is built as a new batch from the current selections, not by editing the
        // earlier batch in place.
        var batch = new DepositBatch
        {
            Date = DepositDate,
            ExpectedTotal = total,
            BankAccountId = SelectedAccount.BankAccountId,
            Items = SelectedDepositTransactions.Select(transaction => new DepositBatchItem
            {
                TransactionId = transaction.TransactionId,
                Amount = transaction.Allocations.FirstOrDefault(a => a.AccountId == SelectedAccount.BankAccountId)?.Amount ?? 0,
                IncludeInDeposit = true
            }).ToList()
        };
        // When no deposit date was entered and the previous batch has a real date, the saved batch
        // keeps that date.
        if (previousBatch != null && previousBatch.Date != DateTime.MinValue && DepositDate == DateTime.MinValue)
            batch.Date = previousBatch.Date;
        // The earlier batch's creation time is carried over unless it was never set, in which case
        // the current time is used.
        batch.Created = previousBatch?.Created == DateTime.MinValue
            ? DateTime.Now
            : previousBatch?.Created ?? DateTime.Now;
        batch.Updated = DateTime.Now;
        // The status is reset to whatever default a freshly constructed batch has.
        batch.Status = new DepositBatch().Status;
        // The new batch is saved before the earlier one is reversed. A transmitted earlier batch
        // is never reversed and remains alongside the new one.
        await _depositBatchService.SaveBatchAsync(batch);
        if (previousBatch != null && previousBatch.Status != DepositBatchStatus.Transmitted)
            await _depositBatchService.ReverseBatchAsync(previousBatch.DepositBatchId);
        ReconcileWarning = $"Deposit batch updated for {DepositDate:d}.";
        await LoadAccountingWorkspaceAsync();
    }

    [RelayCommand]
    private async Task ReverseDepositBatchAsync()
    {
        if (SelectedDepositBatch == null) return;
        if (AdvancedToolsPeriodClose.IsLocked)
        {
            CommonPopups.ShowMessage("This accounting period is closed. Reopen it before reversing a deposit.", "Period Closed");
            return;
        }
        // The prompt names the batch by date. Choosing "Keep" leaves the batch as it is.
        if ( !CommonPopups.ShowConfirmMessage($"Undo deposit batch from {SelectedDepositBatch.Date:d}?", "Undo Deposit Batch", "Undo", "Keep") )
            return;
        await _depositBatchService.ReverseBatchAsync(SelectedDepositBatch.DepositBatchId);
        await LoadAccountingWorkspaceAsync();
    }

    [RelayCommand]
    private async Task CorrectDepositBatchAsync()
    {
        if (SelectedAccount == null || SelectedDepositBatch == null) return;
        if (AdvancedToolsPeriodClose.IsLocked)
        {
            CommonPopups.ShowMessage("This accounting period is closed. Reopen it before correcting a deposit.", "Period Closed");
            return;
        }
        if ( !CommonPopups.ShowConfirmMessage($"Reverse and replace deposit batch from {SelectedDepositBatch.Date:d}?", "Reverse & Replace Deposit Batch", "Replace", "Keep") )
            return;
        // Only the reversal happens here. The replacement has to be created afterwards through the
        // create command with fresh selections.
        await _depositBatchService.ReverseBatchAsync(SelectedDepositBatch.DepositBatchId);
        ReconcileWarning = $"Deposit batch reversed for {SelectedDepositBatch.Date:d}. Select replacement deposits and create a new batch.";
        await LoadAccountingWorkspaceAsync();
    }

    [RelayCommand]
    private async Task ExportDepositSlipAsync()
    {
        // A blank total blocks the export, but a non-blank total that fails to parse is printed as
        // 0 on the slip.
        if (SelectedAccount == null || DepositDate == DateTime.MinValue || string.IsNullOrWhiteSpace(DepositBatchTotal))
        {
            ReconcileWarning = "Enter a deposit date and batch total before exporting.";
            return;
        }

        var logo = await _realOrgRepository.TryGetCurrentOrganizationLogoByIdAsync(_currentOrgId);
        // A default profile is used when none is found, so the slip is still built without
        // organization details.
        var org = await new CharitySync.Services.Reporting.CurrentOrganizationProfileProvider(_realOrgRepository)
            .GetCurrentOrganizationProfileAsync(_currentOrgId) ?? new OrganizationProfile();
        var bytes = DepositSlipPdfBuilder.Build(org, SelectedAccount.DisplayLabel,
            DepositDate, decimal.TryParse(DepositBatchTotal, out var total) ? total : 0, SelectedDepositTransactions, logo);
        var docsPath = AppFileSystem.Documents;
        // The file name carries only the deposit date, so a second export for the same date
        // overwrites the first one in Documents.
        var fileName = $"DepositSlip_{DepositDate:yyyyMMdd}.pdf";
        var path = Path.Combine(docsPath, fileName);
        await File.WriteAllBytesAsync(path, bytes);
        // The slip is handed to the platform share sheet rather than opened directly.
        await Share.RequestAsync(new ShareFileRequest { Title = "Deposit Slip", File = new ShareFile(path) });
    }

    [RelayCommand]
    private async Task ImportStatementCsvAsync()
    {
        await _statementImportWorkflowService.ImportStatementCsvAsync(_currentOrgId);
    }

    [RelayCommand]
    private async Task ApplyStatementMatchesAsync()
    {
        if (SelectedAccount == null || SelectedStatement == null)
        {
            ReconcileWarning = "Select an account and statement first.";
            return;
        }
        if (AdvancedToolsPeriodClose.IsLocked)
        {
            ReconcileWarning = "This accounting period is closed. Reopen it before reconciling transactions to bank statements.";
            return;
        }

        // The statement's transactions and its ending balance, converted from double to decimal,
        // are saved before matching so the engine works on stored rows.
        await _statementImportWorkflowService.SaveStatementTransactionsAsync(
            _currentOrgId,
            SelectedStatement,
            (decimal)StatementEndingBalance,
            CancellationToken.None);
        // The matches are refreshed both before and after applying, so the engine starts from
        // current matches and the screen then shows the result.
        await RefreshStatementMatchesAsync(SelectedStatement);
        var applied = await _statementReconciliationEngine.ApplyHighConfidenceMatchesAsync(SelectedAccount.BankAccountId, SelectedStatement);
        await RefreshStatementMatchesAsync(SelectedStatement);
        ReconcileWarning = $"Applied {applied} high-confidence statement matches.";
    }
    [RelayCommand]
    private void Recalculate()
    {
        // The amounts of reconciling rows not yet deposited are totalled, and that total is taken
        // off the statement balance to give the target.
        decimal pending = _regularReconciling.Where(t => !t.IsDeposited).Sum(t => t.Amount);
        decimal sysAmount = SelectedAccountSummary?.ReconciliationAmount ?? 0m;
        // The selected statement's ending balance is preferred over the typed one.
        decimal target = (SelectedStatement?.EndingBalance ?? (decimal)StatementEndingBalance) - pending;
        // Example: statement 1000.00, pending 3.00 and system 995.00 give a target of 997.00 and a
        // difference of 2.00. Because the difference is positive and pending lies between 0.01 and
        // 5, the pending-transaction message is shown.
        decimal diff = Math.Round(target - sysAmount, 2);

        ReconcileDifference = diff;
        // The order of the checks matters. A difference with no small pending amount but within ±5
        // (for example -3.00) gets the rounding message, and anything larger gets the plain
        // out-of-balance message.
        if (diff == 0)
            ReconcileWarning = "Balanced";
        else if (diff > 0 && pending is >= 0.01m and <= 5m)
            ReconcileWarning = $"Out of balance by {diff:C} — your statement balance may include a pending transaction not yet posted. Wait a day or two and recalculate before adjusting.";
        else if (Math.Abs(diff) <= 5m)
            ReconcileWarning = $"Out of balance by {diff:C} — likely a small rounding difference.";
        else
            ReconcileWarning = $"Out of balance by {diff:C}";
        OnPropertyChanged(nameof(TotalUndeposited));
        OnPropertyChanged(nameof(DepositsInProcess));
        OnPropertyChanged(nameof(TotalAvailable));
        OnPropertyChanged(nameof(TotalBalanceDisplay));
    }

    [RelayCommand]
    private void AddAccount()
    {
        // A missing auth service is treated the same as a non-admin member.
        if (_authService?.IsCurrentMemberAdmin() != true)
        {
            CommonPopups.ShowMessage("Adding bank accounts is an administrator action.", "Bank Accounts");
            return;
        }
        var name = CommonPopups.PromptForText("Bank account name:", "New Bank Account");
        // A cancelled or blank name stops the command before edit mode is switched on.
        if ( name is null || string.IsNullOrWhiteSpace(name) )
            return;

        IsAccountEditMode = true;
        CommonPopups.ShowMessage("Account added. Review the starting balance and save.", "Bank Accounts");
    }

    [RelayCommand]
    private void ToggleLock()
    {
        if (_authService?.IsCurrentMemberAdmin() != true)
        {
            CommonPopups.ShowMessage("Locking bank accounts is an administrator action.", "Bank Accounts");
            return;
        }
        // Toggling edit mode is what locks or unlocks the workspace. The status text is cleared
        // later by a task that is started but not awaited.
        IsAccountEditMode = !IsAccountEditMode;
        StatusMessage = IsAccountEditMode ? "Workspace unlocked." : "Workspace locked.";
        ClearStatusAfterDelayAsync();
    }

    [RelayCommand]
    private void ClearSelectedStatementRecord()
    {
        SelectedStatementRecord = null;
    }

    [RelayCommand]
    private void ToggleAccountingDetails()
    {
        ShowAccountingDetails = !ShowAccountingDetails;
    }

    [RelayCommand]
    private async Task ShowWorkspaceAsync(string? workspace)
    {
        // An unrecognized name leaves the workspace unchanged. The parse ignores case.
        if (!Enum.TryParse<BankingWorkspaceSection>(workspace, ignoreCase: true, out var section))
            return;

        ActiveWorkspace = section;
        // Deposit review loads its data on entry, and statement review clears any earlier
        // statement selection on entry.
        if (section == BankingWorkspaceSection.DepositReview)
            await InitializeDepositReviewAsync();
        if (ActiveWorkspace == BankingWorkspaceSection.StatementReview)
            await ClearStatementReviewSelectionAsync();
    }

    [RelayCommand]
    private async Task ShowDepositWorkspaceAsync()
    {
        ActiveWorkspace = BankingWorkspaceSection.DepositReview;
        await InitializeDepositReviewAsync();
    }

    [RelayCommand]
    private async Task ShowStatementHistoryAsync()
    {
        ActiveWorkspace = BankingWorkspaceSection.StatementReview;
        await ClearStatementReviewSelectionAsync();
    }

    [RelayCommand]
    private async Task ReviewExceptionAsync(ReconciliationExceptionRow? row)
    {
        if (row == null || SelectedAccount == null)
            return;

        // The exception category string selects the destination. Categories that are not listed go
        // to the mappings section with a generic message.
        switch (row.Category)
        {
            case "Missing MELMERO ID":
                ActiveWorkspace = BankingWorkspaceSection.NeedsMappings;
                CommonPopups.ShowMessage($"Add a Donor Type & Project ID for {row.Description}, then refresh this list.", "Missing MELMERO ID");
                NotifyMonthEndReadinessProperties();
                break;
            case "Missing Original Tax Year":
                // The record id is put into the search query before jumping, so the transactions
                // list opens filtered to that record.
                SourceRecordQuery = row.RecordId;
                await JumpToWorkingTransactionAsync(SelectedAccount.BankAccountId, row.RecordId);
                ActiveWorkspace = BankingWorkspaceSection.Transactions;
                CommonPopups.ShowMessage("Completing the original tax year must be saved as a compensating edit that preserves import lineage.", "Transaction Review");
                break;
            case "Needs Credit Account":
                SourceRecordQuery = row.RecordId;
                await JumpToWorkingTransactionAsync(SelectedAccount.BankAccountId, row.RecordId);
                ActiveWorkspace = BankingWorkspaceSection.Transactions;
                CommonPopups.ShowMessage("Open the transaction allocation and credit the source account before resubmitting.", "Transaction Review");
                break;
            // These two categories fall through to the same handling.
            case "Missing Check Number":
            case "Edited Since Import":
                SourceRecordQuery = row.RecordId;
                await JumpToWorkingTransactionAsync(SelectedAccount.BankAccountId, row.RecordId);
                ActiveWorkspace = BankingWorkspaceSection.Transactions;
                CommonPopups.ShowMessage("These rows need review before the next Melmero submission.", "Transaction Review");
                break;
            default:
                ActiveWorkspace = BankingWorkspaceSection.NeedsMappings;
                CommonPopups.ShowMessage("Open the guided fix step before refreshing this list.", "Reconciliation Exceptions");
                break;
        }
    }

    [RelayCommand]
    private async Task ShowAdvancedToolsAsync()
    {
        // The batch and readiness data are loaded before the section is shown, so it does not open
        // with stale values.
        await LoadAdvancedDepositBatchAsync();
        await RefreshPeriodReadinessAsync();
        ActiveWorkspace = BankingWorkspaceSection.AdvancedTools;
    }

    [RelayCommand]
    private void EditSelectedStatement()
    {
        if (InspectorFlyoutStatement == null)
            return;

        StatementEditDate = InspectorFlyoutStatement.StartDate;
        StatementEditEnd = InspectorFlyoutStatement.EndDate;
        // The ending balance is converted from decimal to double for the edit field.
        // ApplyStatementMatchesAsync converts it back.
        StatementEditEnding = (double)InspectorFlyoutStatement.EndingBalance;
        IsStatementEditMode = true;
        SelectedContextStatement = InspectorFlyoutStatement;
        // The reload is started without being awaited, so this command returns before the review
        // finishes refreshing.
        _ = ReloadStatementReviewAsync();
    }

    [RelayCommand]
    private async Task CancelStatementEditsAsync()
    {
        // A confirmation is asked only when there are unsaved changes. Choosing "Keep Editing"
        // keeps the draft.
        if ( HasUnsavedChanges && !CommonPopups.ShowConfirmMessage("Discard unsaved statement changes?", "Discard Changes", "Discard Changes", "Keep Editing") )
            return;

        // The draft is reverted and the flag cleared before reloading, so the reload does not see
        // pending edits.
        RevertStatementDraftToPersisted();
        HasUnsavedChanges = false;
        await ReloadStatementReviewAsync();
        CommonPopups.ShowMessage("Statement changes discarded.", "Saved");
    }

    [RelayCommand]
    private async Task RefreshPeriodReadinessAsync()
    {
        // Readiness is computed using recorded end dates for the selected period.
        var readiness = await _accountingPeriodReadinessService.RefreshAsync(_currentOrgId, AdvancedToolsPeriodClose.SelectedPeriod, ClosingMode.RecordedEndDates, CancellationToken.None);
        PeriodBlockerCount = readiness.Blockers.Count;
        // Each blocker becomes one line in the form "Period {status}: error1, error2".
        PeriodBlockerItems = new ObservableCollection<string>(readiness.Blockers.Select(blocker => $"Period {blocker.Status}: {string.Join(", ", blocker.CloseErrors)}"));
        AdvancedToolsPeriodClose.UpdateSnapshotReadiness(readiness.SelectedSnapshot is null
            ? "No readiness snapshot has been generated for this period."
            : "Readiness snapshot generated; blockers are listed below when present.");
    }

    [RelayCommand]
    private async Task ExportStatementReviewExcelAsync()
    {
        // The export needs an account, a statement in the inspector and its review. If any is
        // missing, the command does nothing.
        if ( SelectedAccount == null || InspectorFlyoutStatement == null || InspectorFlyoutReview == null )
            return;

        var logo = await _realOrgRepository.TryGetCurrentOrganizationLogoByIdAsync(_currentOrgId);
        var org = await new CharitySync.Services.Reporting.CurrentOrganizationProfileProvider(_realOrgRepository)
            .GetCurrentOrganizationProfileAsync(_currentOrgId) ?? new OrganizationProfile();

        var bytes = StatementReviewExportBuilder.BuildExcel(
            GetStatementWorkspaceTitle(), SelectedAccount, [InspectorFlyoutStatement], org, logo);
        var path = Path.Combine(AppFileSystem.Documents, StatementReviewExportBuilder.GetDefaultFileName(GetStatementWorkspaceTitle(), "xlsx"));
        await File.WriteAllBytesAsync(path, bytes);
        // Unlike the deposit slip, the workbook is opened directly with the platform launcher.
        await Launcher.Default.OpenAsync(new OpenFileRequest { File = new ReadOnlyFile(path) });
    }

    /// <summary>
    /// Runs after ActiveWorkspace changes. It re-announces the properties that depend on the
    /// section before clearing state.
    /// </summary>
    partial void OnActiveWorkspaceChanged(BankingWorkspaceSection value)
    {
        OnPropertyChanged(nameof(CanExportAccountingReport));
        OnPropertyChanged(nameof(BankingWorkspaceHelp));

        // Leaving statement review drops the accounting context, both statement selections and the
        // loaded statement transactions. Both branches then refresh the edit panel state.
        if (value != BankingWorkspaceSection.StatementReview)
        {
            ClearAccountingContextOnExit();
            SelectedStmts = null;
            SelectedStatement = null;
            StatementTransactions.Clear();
            RefreshStatementEditPanelState();
        }
        else
        {
            RefreshStatementEditPanelState();
        }
    }

    /// <summary>
    /// Export is offered only in the ledger report and statement review sections. It is
    /// re-announced on every workspace change.
    /// </summary>
    public bool CanExportAccountingReport =>
        ActiveWorkspace is BankingWorkspaceSection.LedgerReport or BankingWorkspaceSection.StatementReview;
}
