/*
 * Manages the multi-fund side of the income editor, where one receipt's total Amount is split into
 * per-fund portions held in FundEntries. Funds are picked through MultiFundChoices, which mirror
 * the Funds collection; toggling a choice rebuilds SelectedFunds, capped at 20. Restoring a
 * grouped receipt rebuilds the entries by summing that group's rows per entered fund. Any entry
 * change re-raises the allocation totals and messages. Saving copies the editor row onto a shared
 * entity and passes the per-fund amounts to IncomeFundAllocationService in one session. Two flags
 * stop the choice handler from reacting while the code itself writes IsSelected.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Messages;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.ObjectModel;

namespace CharitySync.ViewModels;

public partial class IncomeViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    /// <summary>
    /// While true, OnFundChoiceChanged ignores choice toggles; IsRestoringFundEntries exposes the
    /// value.
    /// </summary>
    private bool _restoringIncomeSelection;
    /// <summary>
    /// Set only by SyncFundChoices, so its own IsSelected writes are not treated as user toggles.
    /// </summary>
    private bool _updatingFundChoices;
    /// <summary>
    /// RestoreGroupedFundEntries sets this to the single fund id when a group has several rows that
    /// were all entered under that one fund; otherwise it is null.
    /// </summary>
    private string? _automaticSplitSourceFundId;

    private readonly DatabaseContext _context;
    private readonly IApplicationDataSessionFactory _sessions;
    private readonly IOrganizationReferenceDataService _referenceData;
    private readonly LatestOrganizationTaskRunner _organizationLoads;
    private OrganizationFinancialDefaultsEntity? _financialDefaults;
    private string? _currentOrgId;
    private string _currentSortColumn = "IncomeId";
    private bool _offersNoDonor = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedAllocation), nameof(HasSelectedAllocation))]
    public partial IncomeModelViewEntity? SelectedIncomeRow { get; set; }

    /// <summary>
    /// Returns the editable allocation row.
    /// </summary>
    public IncomeModelViewEntity? SelectedAllocation =>
        SelectedIncome is { IsEditorDraft: true, IsSplitTransaction: true }
        && SelectedIncomeRow is { IsSplitTransaction: true, IsTransactionSummary: false } row
        && string.Equals(row.SplitGroupId, SelectedIncome.SplitGroupId, StringComparison.Ordinal)
            ? row
            : null;

    public bool HasSelectedAllocation => SelectedAllocation is not null;

    internal bool IsRestoringFundEntries => _restoringIncomeSelection;

    [ObservableProperty]
    public partial bool IsMultiFundMode { get; set; }

    [ObservableProperty]
    public partial IList<object>? SelectedFunds { get; set; }

    public bool CanStartIncome => !IsExpanded && !IsBusy;
    public bool ShowSingleFundFields => !IsMultiFundMode;

    /// <summary>
    /// Returns true with no SelectedIncome, because every null check passes. For a receipt, the
    /// mode can change only while it has no income group, is not cleared, has no deposit date or
    /// batch, and is not reconciled.
    /// </summary>
    public bool CanChangeFundMode =>
        string.IsNullOrWhiteSpace(SelectedIncome?.IncomeGroupId)
        && SelectedIncome?.Cleared != true
        && SelectedIncome?.DepositDate is null
        && String.IsNullOrWhiteSpace(SelectedIncome?.DepositBatchId)
        && string.IsNullOrWhiteSpace(SelectedIncome?.ReconciledBankStatementCycleId);

    /// <summary>The fund portions entered so far in multi-fund mode.</summary>
    public decimal FundAllocatedTotal => FundEntries.Sum(r => r.Amount);

    /// <summary>Positive when allocations still need to account for Amount.</summary>
    public decimal FundAllocationDifference => (SelectedIncome?.Amount ?? 0m) - FundAllocatedTotal;

    /// <summary>True when Amount is positive and the fund portions account for every cent of it.</summary>
    public bool FundAmountsMatch =>
        FundEntries.Count is >= 1 and <= 20
        && SelectedIncome is { Amount: > 0m }
        && SelectedIncome.Amount == decimal.Round(SelectedIncome.Amount, 2)
        && FundEntries.All(r => r.Amount > 0m && r.Amount == decimal.Round(r.Amount, 2))
            && FundAllocationDifference == 0m;

    public string FundAllocationSummary =>
        $"Receipt total: {SelectedIncome?.Amount ?? 0m:C} · Allocated: {FundAllocatedTotal:C}";

    /// <summary>
    /// The checks run in order so the most basic missing input is reported first. Amount 100 with
    /// portions 60 and 30 leaves a difference of 10, giving "Remaining to allocate".
    /// </summary>
    public string FundAllocationMessage
    {
        get
        {
            if (SelectedIncome?.Amount is null or <= 0m)
                return "Enter the receipt's total Amount above.";
            if (FundEntries.Count == 0)
                return "Select the funds for this receipt.";
            if (FundAmountsMatch)
                return "Amounts match. Every cent is allocated.";
            // Catches negative portions and values such as 10.005. A zero portion passes this
            // check.
            if (FundEntries.Any(r => r.Amount < 0m || r.Amount != decimal.Round(r.Amount, 2))
                || SelectedIncome.Amount != decimal.Round(SelectedIncome.Amount, 2))
                return "Use positive amounts with no more than two decimal places.";
            if (FundAllocationDifference > 0m)
                return $"Remaining to allocate: {FundAllocationDifference:C}. Save is unavailable until the amounts match.";
            // Reached when the amounts sum exactly but the totals still don't match. For example,
            // Amount 100 with portions 100 and 0 fails the positive-portion rule, and more than 20
            // entries also ends here.
            if (FundAllocationDifference == 0m)
                return "Enter a positive portion amount for every selected fund.";

            // Only a negative difference is left here: Amount 100 with portions 70 and 40 is over
            // by 10.
            return $"Over allocated by {Math.Abs(FundAllocationDifference):C}. Reduce the portions to match the receipt total.";
        }
    }

    /// <summary>
    /// Each call adds another CollectionChanged handler, so this should run once.
    /// </summary>
    private void InitializeFundChoices()
    {
        Funds.CollectionChanged += OnAvailableFundsChanged;
        RefreshFundChoices();
    }

    private void OnAvailableFundsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        RefreshFundChoices();
    }

    private void RefreshFundChoices()
    {
        // Old choices are unsubscribed before clearing so that discarded choices no longer call
        // back.
        foreach (var old in MultiFundChoices)
            old.PropertyChanged -= OnFundChoiceChanged;

        MultiFundChoices.Clear();
        // Blank fund ids are skipped, and DistinctBy keeps only the first fund for each id.
        foreach (var fund in Funds.Where(f => !string.IsNullOrWhiteSpace(f.FundId)).DistinctBy(f => f.FundId))
        {
            var choice = new IncomeFundChoice
            {
                Fund = fund,
                IsSelected = SelectedFunds
                    .OfType<FundEntity>()
                    .Any(f => f.FundId == fund.FundId)
            };
            choice.PropertyChanged += OnFundChoiceChanged;
            MultiFundChoices.Add(choice);
        }
    }

    /// <summary>
    /// Pushes SelectedFunds into the choices. The finally block resets the flag even if a write
    /// throws.
    /// </summary>
    private void SyncFundChoices()
    {
        _updatingFundChoices = true;
        try
        {
            var ids = SelectedFunds.OfType<FundEntity>().Select(f => f.FundId).ToHashSet(StringComparer.Ordinal);
            foreach (var choice in MultiFundChoices)
                choice.IsSelected = ids.Contains(choice.Fund.FundId);
        }
        finally
        {
            _updatingFundChoices = false;
        }
    }

    private void OnFundChoiceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_updatingFundChoices || _restoringIncomeSelection || e.PropertyName != nameof(IncomeFundChoice.IsSelected))
            return;

        var selected = MultiFundChoices
            .Where(c => c.IsSelected)
            .Select(c => c.Fund)
            .ToList();
        // Above 20, the choices are reverted to the previous SelectedFunds rather than accepting
        // the new toggle.
        if (selected.Count > 20)
        {
            OperationStatus.ShowWarning("A receipt can include at most 20 selected funds.");
            SyncFundChoices();
            return;
        }

        // A new collection instance makes the generated setter see a changed value and raise
        // notification.
        SelectedFunds = new ObservableCollection<object>(selected);
    }

    /// <summary>
    /// A fund's own default type wins. If that id names a missing or deleted type, this returns
    /// null with no fallback. Otherwise it uses the current SelectedIncomeType, then the
    /// organization default when that type is not deleted.
    /// </summary>
    private IncomeTypeEntity? GetNewFundIncomeType(FundEntity fund)
    {
        if (!string.IsNullOrWhiteSpace(fund.DefaultIncomeTypeId))
            return IncomeTypes.FirstOrDefault(t => t.IncomeTypeId == fund.DefaultIncomeTypeId && !t.IsDeleted);

        return SelectedIncomeType
            ?? IncomeTypes.FirstOrDefault(t => t.IncomeTypeId == _financialDefaults?.DefaultIncomeTypeId && !t.IsDeleted);
    }

    /// <summary>
    /// Handlers are detached first so removed entries stop updating the totals.
    /// </summary>
    private void ResetFundEntries()
    {
        foreach (var entry in FundEntries)
            entry.PropertyChanged -= FundEntryChanged;

        FundEntries.Clear();
    }

    private void FundEntryChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        NotifyFundAllocationSummary();
    }

    /// <summary>
    /// Every derived allocation property is computed on read, so each one must be raised here after
    /// any entry change.
    /// </summary>
    private void NotifyFundAllocationSummary()
    {
        OnPropertyChanged(nameof(FundAllocatedTotal));
        OnPropertyChanged(nameof(FundAllocationDifference));
        OnPropertyChanged(nameof(FundAmountsMatch));
        OnPropertyChanged(nameof(FundAllocationSummary));
        OnPropertyChanged(nameof(FundAllocationMessage));
        RefreshDonorPolicy();
    }

    private void RestoreGroupedFundEntries(IncomeModelViewEntity? selected)
    {
        ResetFundEntries();
        _automaticSplitSourceFundId = null;
        // Multi-fund mode is on exactly when the restored row belongs to an income group.
        IsMultiFundMode = !string.IsNullOrWhiteSpace(selected?.IncomeGroupId);
        SelectedFunds = new ObservableCollection<object>();

        if (IsMultiFundMode && selected is not null)
        {
            var rows = Incomes.Where(i => i.IncomeGroupId == selected.IncomeGroupId).ToList();
            // The group's stored total wins. Without it, the row amounts are summed.
            selected.Amount = selected.IncomeGroupTotal ?? rows.Sum(i => i.Amount);
            // Rows are grouped by the fund they were entered under, falling back to FundId. For
            // example, two rows of 30 and 20 entered under fund A form one group, the source fund
            // becomes A, and one entry of 50 results.
            var grouped = rows.GroupBy(i => i.EnteredFundId ?? i.FundId).ToList();
            _automaticSplitSourceFundId = rows.Count > 1 && grouped.Count == 1
                ? grouped[0].Key
                : null;

            foreach (var group in grouped)
            {
                var fund = Funds.FirstOrDefault(f => f.FundId == group.Key);
                // A fund missing from Funds is skipped, so its amount is not in FundEntries and
                // the totals can differ from Amount.
                if (fund is null) continue;
                var entry = new IncomeFundEntry
                {
                    Fund = fund,
                    IncomeTypes = IncomeTypes,
                    IncomeType = IncomeTypes.FirstOrDefault(t => t.IncomeTypeId == group.First().IncomeTypeId),
                    Amount = group.Sum(i => i.Amount)
                };
                entry.PropertyChanged += FundEntryChanged;
                FundEntries.Add(entry);
                SelectedFunds.Add(fund);
            }
        }

        // SelectedFunds was filled through Add, not reassigned, so choices are synced and the
        // property is raised explicitly.
        SyncFundChoices();
        OnPropertyChanged(nameof(CanChangeFundMode));
        OnPropertyChanged(nameof(SelectedFunds));

        NotifyFundAllocationSummary();
    }

    /// <summary>
    /// Saves one receipt with its fund portions in a single database save.
    /// </summary>
    private async Task SaveMultiFundIncomeAsync()
    {
        EnsureCurrentOrganization();
        var org = _currentOrgId ?? throw new InvalidOperationException("Select an organization first.");

        var shared = new IncomeEntity();
        MapToEntity(shared, SelectedIncome!);
        // With no bank account selected, an empty id is stored.
        shared.BankAccountId = SelectedBankAccount?.BankAccountId ?? string.Empty;

        // A portion without an income type is sent with an empty type id.
        var inputs = FundEntries
            .Select(r => new IncomeFundAmount(r.Fund.FundId, r.IncomeType?.IncomeTypeId ?? string.Empty, r.Amount))
            .ToList();
        // Empty for a receipt that has never been grouped.
        var groupId = SelectedIncome!.IncomeGroupId;

        // The session is disposed when the method returns, after the save completes.
        await using var db = await _sessions.OpenAsync();
        // An existing receipt is required only when the editor row already has an IncomeId.
        await IncomeFundAllocationService.SaveAsync(
            db, org, shared, inputs, groupId,
            requireExistingReceipt: !string.IsNullOrWhiteSpace(SelectedIncome.IncomeId));
    }
}
