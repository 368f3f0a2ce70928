/*
 * Drives the income receipt editor's reference-data pickers, edit-locking, validation and save
 * flow. Derived properties such as CanOmitDonorType, ShowDonorPicker and ReceiptEditIssue feed the
 * bound choices and CanEditReceipt, and RefreshDonorPolicy and UpdateCanSave re-raise and
 * recompute them after a selection changes. LoadPageAsync reloads rows while
 * _restoringIncomeSelection makes picker setters ignore binding writes, then restores the
 * selection and sort. SaveIncomeAsync sends either the multi-fund path or a single allocation
 * through IncomeFundAllocationService, then reloads through RefreshAfterIncomeSaveAsync.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using CharitySync.Data.Entities;
using CharitySync.Services;
using CharitySync.Data;
using System.Linq.Expressions;
using CharitySync.Database;
using CharitySync.Messages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CharitySync.Helpers;


namespace CharitySync.ViewModels;

public partial class IncomeViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    [ObservableProperty]
    public partial BankAccountEntity? SelectedBankAccount { get; set; }

    [ObservableProperty] public partial string BusyText { get; set; } = "Working...";
    [ObservableProperty] public partial bool IsBusy { get; set; }
    [ObservableProperty] public partial IncomeTypeEntity? SelectedIncomeType { get; set; }
    [ObservableProperty] public partial bool IsNewFundMode { get; set; }
    [ObservableProperty] public partial bool ShowFundAllocations { get; set; }
    [ObservableProperty] public partial bool CanSaveIncome { get; set; }

    [ObservableProperty] public partial string? DonorTypeError { get; set; }
    [ObservableProperty] public partial string? DonorError { get; set; }
    [ObservableProperty] public partial string? IncomeTypeError { get; set; }
    [ObservableProperty] public partial string? FundError { get; set; }
    [ObservableProperty] public partial string? AmountError { get; set; }
    [ObservableProperty] public partial string? PaymentMethodError { get; set; }
    [ObservableProperty] public partial string? BankAccountError { get; set; }

    public PageAccessState Access { get; }

    /// <summary>
    /// Besides its own getters, this value gates HasSourceIncomeType, so a cleared issue also hides
    /// the check-register caption.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEditReceipt)), NotifyPropertyChangedFor(nameof(HasReceiptEditIssue)), NotifyPropertyChangedFor(nameof(HasSourceIncomeType))]
    public partial string? ReceiptEditIssue { get; private set; }

    /// True when the selected row represents a multi-fund receipt (edited via
    /// the allocation editor) rather than a plain single-fund transaction.
    public bool IsEditingSplitTransaction =>
        SelectedIncome?.IsSplitTransaction == true || !string.IsNullOrWhiteSpace(SelectedIncome?.IncomeGroupId);

    public bool HasReceiptEditIssue => ReceiptEditIssue is not null;

    /// <summary>
    /// All three must hold: edit access, no operation running, and no lock reason from
    /// GetReceiptEditIssue.
    /// </summary>
    public bool CanEditReceipt => Access.CanEdit && !IsBusy && !HasReceiptEditIssue;

    /// Exposes the existing simple/advanced toggle as binding-safe state. The
    /// switch remains the only control for this mutually exclusive editor.
    public bool IsTransactionView
    {
        get => !ShowFundAllocations;
        // Only a true value acts, switching back to the single-fund view; assigning false is
        // ignored, so the allocation view is reached through ShowFundAllocations alone.
        set
        {
            if (value)
            {
                ShowFundAllocations = false;
            }
        }
    }

    /// Bank account picker is only relevant for non-in-kind receipts. In-kind
    /// receipts have no bank account (there's no money moving).
    public bool IsBankAccountPickerVisible
    {
        get
        {
            if (IsMultiFundMode)
            {
                return true; // allocations may include bank account rows
            }

            return !IsInKindEnabled;
        }
    }

    /// Donor picker only shows when the donor type actually has members to pick
    /// from. This follows the type's explicit `SelectMembers` flag; types without
    /// the flag fall back to exact name matching.
    public bool ShowDonorPicker
    {
        get
        {
            var type = SelectedDonorType;
            if (type is null)
            {
                return false;
            }

            // An explicit SelectMembers value wins either way; only a null flag falls back to the
            // trimmed, case-insensitive name test.
            return type.SelectMembers == true
                || (!type.SelectMembers.HasValue
                    && string.Equals(type.Name?.Trim(), "Individual", StringComparison.OrdinalIgnoreCase));
        }
    }

    public bool DonorIsRequired => ShowDonorPicker;

    /// <summary>
    /// In multi-fund mode an empty allocation list never allows omission, and every entry's income
    /// type must allow it. Otherwise the selected type decides, or, when there is none and a lock
    /// issue exists, the source type name from the register.
    /// </summary>
    public bool CanOmitDonorType => IsMultiFundMode
        ? FundEntries.Count > 0 && FundEntries.All(entry => IncomeDonorPolicy.AllowsNoDonor(entry.IncomeType?.Name))
        : IncomeDonorPolicy.AllowsNoDonor(SelectedIncomeType?.Name ?? (HasSourceIncomeType ? SelectedIncome?.SourceIncomeTypeName : null));

    public string DonorTypeLabel => CanOmitDonorType ? "Donor type (optional)" : "Donor Type";

    public bool HasSourceIncomeType => HasReceiptEditIssue && SelectedIncome?.SourceIncomeTypeName is not null;
    public string SourceIncomeTypeCaption => $"From the check register: {SelectedIncome?.SourceIncomeTypeName}";

    /// <summary>
    /// Builds a new list with the no-donor sentinel first only while omission is allowed; otherwise
    /// the bound collection itself is returned.
    /// </summary>
    public IList DonorTypeChoices => CanOmitDonorType
        ? DonorTypes.Prepend(_noDonorChoice).ToList()
        : DonorTypes;

    public DonorTypeEntity? SelectedDonorTypeChoice
    {
        get
        {
            // The sentinel is shown for a row that has no donor ids, or for a posted row (cleared,
            // deposited or reconciled) whose placeholder donor the policy displays as no donor.
            if (CanOmitDonorType && SelectedIncome is { } selected
                && (HasNoDonor(selected)
                    || ShowsPostedPlaceholderAsNoDonor(selected, SelectedDonorType?.Name)))
            {
                return _noDonorChoice;
            }

            return string.IsNullOrWhiteSpace(SelectedDonorType?.DonorTypeId) ? null : SelectedDonorType;
        }
        set
        {
            // Writes are dropped while a reload restores the selection, when editing is locked,
            // and for null, so bindings resetting the picker cannot overwrite the row.
            if (value is null || _restoringIncomeSelection || !CanEditReceipt) return;

            if (ReferenceEquals(value, _noDonorChoice))
            {
                // The sentinel may stay in the list briefly after the policy changes, so it is
                // checked again here.
                if (!CanOmitDonorType)
                {
                    return;
                }

                SelectedDonorType = _noDonorChoice;
            }
            else if (DonorTypes.Contains(value))
            {
                SelectedDonorType = value;
            }
        }
    }

    void OnDonorTypesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(DonorTypeChoices));
        OnPropertyChanged(nameof(SelectedDonorTypeChoice));
    }

    /// <summary>
    /// Either a real donor type id is set, or omission is allowed and the row itself carries
    /// neither a donor type nor a donor id.
    /// </summary>
    bool HasValidDonorType => !string.IsNullOrWhiteSpace(SelectedDonorType?.DonorTypeId)
        || (CanOmitDonorType && SelectedIncome is { } selected && HasNoDonor(selected));

    public bool IsInKindEnabled => SelectedIncomeType
        ?.Name?.Equals("Donations – In-Kind", StringComparison.OrdinalIgnoreCase) == true;

    IEnumerable<IncomeModelViewEntity> GetReceiptParts(IncomeModelViewEntity selected)
    {
        // Grouped receipts are collected by IncomeGroupId; rows without one fall back to matching
        // SplitGroupId.
        return string.IsNullOrWhiteSpace(selected.IncomeGroupId)
            ? Incomes.Where(part => part.SplitGroupId == selected.SplitGroupId)
            : Incomes.Where(part => part.IncomeGroupId == selected.IncomeGroupId);
    }

    string? GetReceiptEditIssue(IncomeModelViewEntity selected)
    {
        // DefaultIfEmpty keeps the selected row in the check even when no sibling rows are found
        // in Incomes.
        var parts = IsEditingSplitTransaction
            ? GetReceiptParts(selected).DefaultIfEmpty(selected).ToList()
            : new List<IncomeModelViewEntity> { selected };
        // The checks run in priority order and the first match wins, so a receipt that is both
        // mismatched and reconciled reports the mismatch.
        if (parts.Any(part => part.HasSplitDiscrepancy))
        {
            return "This receipt is missing a fund allocation or the amounts don't match. Sync now, then reopen the receipt to review all allocations.";
        }

        if (parts.Any(part => part.ReconciledAtUtc.HasValue
                              || !string.IsNullOrWhiteSpace(part.ReconciledBankStatementCycleId)))
        {
            return "This income is on a reconciled bank statement. To correct it, ask a finance administrator to review that statement in Account information.";
        }

        if (parts.Any(part => part.DepositDate.HasValue
                              || !string.IsNullOrWhiteSpace(part.DepositBatchId)))
        {
            return "This income is part of a saved deposit. Review the deposit in Account information before making a correction.";
        }

        if (parts.Any(part => part.Cleared))
        {
            return "This income is marked as cleared. If it needs correcting, review its clearing status in Account information first.";
        }

        return null;
    }

    static bool HasNoDonor(IncomeModelViewEntity row) =>
        string.IsNullOrWhiteSpace(row.DonorTypeId) && string.IsNullOrWhiteSpace(row.DonorId);

    static bool ShowsPostedPlaceholderAsNoDonor(IncomeModelViewEntity row, string? donorTypeName) =>
        IncomeDonorPolicy.DisplaysNoDonor(row.IncomeTypeName, row.DonorId, row.DonorTypeId, donorTypeName)
        && (row.Cleared
            || row.DepositDate.HasValue
            || row.ReconciledAtUtc.HasValue
            || !string.IsNullOrWhiteSpace(row.DepositBatchId)
            || !string.IsNullOrWhiteSpace(row.ReconciledBankStatementCycleId));

    void OnSelectedIncomePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only amount edits matter here; other property changes on the row are ignored.
        if (e.PropertyName != nameof(IncomeModelViewEntity.Amount)) return;

        // A split that starts with a single automatic allocation keeps that
        // allocation in step with the editable total until a second is added.
        if (_automaticSplitSourceFundId is not null
            && FundEntries.Count == 1
            && FundEntries[0].Fund.FundId == _automaticSplitSourceFundId)
        {
            FundEntries[0].Amount = SelectedIncome!.Amount;
        }

        NotifyFundAllocationSummary();
    }

    void RefreshDonorPolicy()
    {
        // _offersNoDonor remembers the last policy so the label and choice list are re-raised only
        // when omission flips, while the selected choice is re-raised every time.
        if (_offersNoDonor != CanOmitDonorType)
        {
            _offersNoDonor = CanOmitDonorType;
            OnPropertyChanged(nameof(CanOmitDonorType));
            OnPropertyChanged(nameof(DonorTypeLabel));
            OnPropertyChanged(nameof(DonorTypeChoices));
        }
        OnPropertyChanged(nameof(SelectedDonorTypeChoice));
        RefreshSelectedReferenceDataStatus();
        UpdateCanSave();
    }

    void ClearErrors()
    {
        // Errors are reset to empty strings rather than null.
        DonorTypeError = DonorError = IncomeTypeError = FundError = AmountError = PaymentMethodError = BankAccountError = string.Empty;
    }

    void UpdateCanSave()
    {
        bool donorTypeSelected = HasValidDonorType;
        bool donorSelected = !DonorIsRequired || !string.IsNullOrWhiteSpace(SelectedDonor?.MemberId);

        // Errors are only cleared here, never set; a satisfied donor field drops its stale
        // message.
        if (donorTypeSelected) DonorTypeError = string.Empty;
        if (donorSelected) DonorError = string.Empty;

        // Multi-fund mode additionally needs matching allocation totals, an income type on every
        // allocation and a bank account; a zero or negative total always blocks saving.
        CanSaveIncome = donorTypeSelected
            && donorSelected
            && !string.IsNullOrWhiteSpace(SelectedPaymentMethod?.PaymentMethodId)
            && SelectedIncome is { Amount: > 0 }
            && (!IsMultiFundMode
                || (FundAmountsMatch
                    && FundEntries.All(r => !string.IsNullOrWhiteSpace(r.IncomeType?.IncomeTypeId))
                    && !string.IsNullOrWhiteSpace(SelectedBankAccount?.BankAccountId)));
    }

    [RelayCommand]
    public async Task LoadPageAsync(bool preserveSort = false)
    {
        // Sort state is captured before reloading because LoadRowsAsync may reset it.
        var prevCol = _currentSortColumn;
        var prevAsc = _currentSortAscending;

        EnsureCurrentOrganization();
        await Access.RefreshAsync(_currentOrgId);

        await ExecuteAsync(async () =>
        {
            var canReadReceipts = Access.AccessLevel != ViewAccessLevel.None;
            // Without read access the list and selection are emptied and saving disabled instead
            // of loading rows.
            if (!canReadReceipts)
            {
                Incomes.Clear();
                SelectedIncome = null;
                ClearErrors();
                NotifyFundAllocationSummary();
                CanSaveIncome = false;
                OnPropertyChanged(nameof(CanEditReceipt));
                return;
            }

            IncomeModelViewEntity? previousSelection = SelectedIncome;
            // Set before rows load so selection changes during the reload do not write back
            // through the picker setters; it is cleared once the donor policy is refreshed.
            _restoringIncomeSelection = true;
            await LoadRowsAsync(preserveSort, prevCol, prevAsc);

            if (preserveSort || prevCol != null)
            {
                // The previous selection is matched again by IncomeId because the reload creates
                // new row objects; an unsaved one leaves the fresh entry the reload started.
                SelectedIncome = Incomes.FirstOrDefault(row => string.Equals(row.IncomeId, previousSelection?.IncomeId, StringComparison.Ordinal))
                    ?? SelectedIncome;
                RefreshDonorPolicy();
                _restoringIncomeSelection = false;

                // A blank previous column means no user sort to reapply.
                if (!string.IsNullOrWhiteSpace(prevCol))
                {
                    _currentSortColumn = prevCol;
                    _currentSortAscending = prevAsc;
                    ApplySort();
                }
            }
            else
            {
                // A fresh load with no previous sort starts with nothing selected.
                SelectedIncome = null;
                RefreshDonorPolicy();
                _restoringIncomeSelection = false;
            }

            OnPropertyChanged(nameof(CanEditReceipt));
        }, "Loading income...");
    }

    [RelayCommand]
    public async Task SaveIncomeAsync()
    {
        // A second save while one is running is a programming error, not a user warning, so it
        // throws.
        if (IsBusy)
        {
            throw new InvalidOperationException("Income is already being saved. Wait for it to finish.");
        }
        if (!Access.RequireEdit(OperationStatus, "Saving income"))
        {
            return;
        }

        // The mutation scope is held until the whole method, including the post-save refresh,
        // completes.
        using var mutationScope = Access.BeginMutation();
        var validationMessage = GetSaveValidationMessage();
        if (validationMessage is not null)
        {
            OperationStatus.ShowWarning(validationMessage);
            return;
        }
        OperationStatus.Begin(string.IsNullOrWhiteSpace(SelectedIncome!.IncomeId)
            ? "Adding income…" : "Saving income changes…");

        // The grouped path saves every allocation itself and skips the single-fund mapping below.
        if (IsMultiFundMode)
        {
            await ExecuteAsync(SaveMultiFundIncomeAsync, "Saving grouped income...");
            await RefreshAfterIncomeSaveAsync();
            return;
        }

        var needsReview = false;
        EnsureCurrentOrganization();
        var orgId = _currentOrgId ?? "1";
        // The draft is captured before awaiting, so a selection change during the save does not
        // swap the row being written.
        var draft = SelectedIncome!;
        await ExecuteAsync(async () =>
        {
            // A single-fund receipt is saved as one allocation of the same receipt service, so a
            // fund's automatic allocation rule and the receipt checks apply to it as well.
            var shared = new IncomeEntity();
            MapToEntity(shared, draft);
            // The picker's account wins, then the row's own account, and an empty string when
            // neither is set.
            shared.BankAccountId = SelectedBankAccount?.BankAccountId ?? draft.BankAccountId ?? string.Empty;
            await using var db = await _sessions.OpenAsync();
            await IncomeFundAllocationService.SaveAsync(
                db, orgId, shared,
                [new IncomeFundAmount(draft.FundId ?? string.Empty, draft.IncomeTypeId ?? string.Empty, draft.Amount)],
                draft.IncomeGroupId,
                requireExistingReceipt: !string.IsNullOrWhiteSpace(draft.IncomeId));
        }, string.IsNullOrWhiteSpace(SelectedIncome?.IncomeId) ? "Adding income..." : "Updating income...");
        await RefreshAfterIncomeSaveAsync(needsReview);
    }

    async Task RefreshAfterIncomeSaveAsync(bool needsReview = false)
    {
        try
        {
            // Reloading with preserveSort keeps the user's sort and re-selects the saved row by
            // IncomeId before the entry is cleared.
            await LoadPageAsync(true);
            ClearEntry();
        }
        catch (Exception ex)
        {
            // The save has already succeeded here, so a refresh failure is reported and shown as a
            // warning, not rethrown.
            _organizationLoads.ReportFailure(ex, null,
                "refreshing income after saving",
                "The saved income list could not be refreshed.");
            OperationStatus.ShowWarning("Income was saved on this device. Reopen Income to refresh the list.");
            return;
        }

        if (needsReview)
        {
            OperationStatus.ShowWarning("The receipt was saved on this device. Open Data administration to review its synchronization issue.");
        }
        else
        {
            OperationStatus.Complete("Income saved on this device. Synchronization is queued.");
        }
    }

    /// Splits a receipt total by weight, rounding the second allocation and
    /// giving the remainder to the first. An attempt to give an allocation less
    /// than one cent is rejected rather than silently producing a broken split.
    internal static (decimal First, decimal Second) SplitReceiptTotal(decimal total, decimal firstWeight, decimal secondWeight)
    {
        // Example: total 100 with weights 1 and 2 gives second = Round(66.666…, 2) = 66.67 and
        // first = 33.33. Two zero weights make the decimal division throw DivideByZeroException.
        var second = decimal.Round(total * (secondWeight / (firstWeight + secondWeight)), 2);
        var first = total - second;
        // A zero second weight is allowed and gives first the whole total. With total 0.01 and
        // equal weights, 0.005 rounds to even as 0.00, so the split is rejected.
        if (first <= 0 || (secondWeight > 0 && second <= 0))
        {
            throw new InvalidOperationException("The receipt total must give each saved allocation at least one cent.");
        }

        return (first, second);
    }

    /// Distinguishes an old advanced split from ordinary single-fund Income.
    static bool IsCompleteLegacySplit(IncomeSplitFundAllocationEntity split, IReadOnlyCollection<IncomeEntity> rows)
    {
        var hasSecond = !string.IsNullOrWhiteSpace(split.IncomeId2);
        // The row count must match the number of split ids, the two ids must differ, and every row
        // must be positive and ungrouped.
        if (rows.Count != (hasSecond ? 2 : 1) || split.IncomeId1 == split.IncomeId2 ||
            rows.Any(row => row.Amount <= 0 || !string.IsNullOrWhiteSpace(row.IncomeGroupId)))
        {
            return false;
        }

        var first = rows.SingleOrDefault(row => row.IncomeId == split.IncomeId1);
        var second = hasSecond ? rows.SingleOrDefault(row => row.IncomeId == split.IncomeId2) : null;
        // Each amount and fund uses the override when present, otherwise the original value, and
        // the row amounts must sum to the override-or-original total.
        return first is not null
            && first.Amount == (split.OverrideAmount1 ?? split.OriginalAmount1)
            && first.FundId == (split.OverrideFundId1 ?? split.OriginalFundId1)
            && (!hasSecond || second is not null
                && second.Amount == (split.OverrideAmount2 ?? split.OriginalAmount2)
                && second.FundId == (split.OverrideFundId2 ?? split.OriginalFundId2))
            && rows.Sum(row => row.Amount) == (split.OverrideTotalAmount ?? split.OriginalTotalAmount);
    }
}
