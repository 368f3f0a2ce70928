/*
 * Holds the bindable state behind the bank account screen: accounts and their statement cycles,
 * the financial adjustment history with its search, range and export choices, busy and status
 * text, and one dirty flag for each editing area. The four dirty flags are combined into
 * HasUnsavedChanges and into a readable message that names each dirty area. RefreshDraftDirtyState
 * works out the draft flag from the current draft fields, and ClearFinancialDrafts resets those
 * fields and clears the flag. RefreshVisibleStatements rebuilds the visible statement list from
 * Statements using the selected account and year.
 */
using System.Collections.ObjectModel;
using CharitySync.Messages;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace CharitySync.ViewModels;

public partial class BankAccountViewModel : ObservableObject,
    IRecipient<SelectedOrganizationChangedMessage>
{
    [ObservableProperty]
    public partial string FinancialAdjustmentReason { get; set; } = string.Empty;

    [ObservableProperty]
    public partial ObservableCollection<FinancialAdjustmentRow> FinancialAdjustmentHistory { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<FinancialAdjustmentRow> VisibleFinancialAdjustmentHistory { get; set; } = [];

    [ObservableProperty]
    public partial FinancialAdjustmentRow SelectedFinancialAdjustment { get; set; }

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string BusyText { get; set; } = "Ready";

    [ObservableProperty]
    public partial ObservableCollection<BankAccount> Accounts { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<BankStatementCycle> Statements { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<BankStatementCycle> VisibleStatements { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<string> StatementYearFilters { get; set; } = [];

    /// <summary>
    /// The default "All years" does not parse as an integer, so RefreshVisibleStatements applies no
    /// year filter until a numeric year such as "2023" is chosen.
    /// </summary>
    [ObservableProperty]
    public partial string SelectedStatementYear { get; set; } = "All years";

    public IReadOnlyList<string> HistoryRangeOptions { get; } = ["All history", "Last 12 months", "Last 24 months", "Last 5 years"];

    public IReadOnlyList<string> HistoryExportFormats { get; } = ["Excel", "PDF"];

    [ObservableProperty]
    public partial string SelectedHistoryRange { get; set; } = "All history";

    [ObservableProperty]
    public partial string HistorySearchText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string SelectedHistoryExportFormat { get; set; } = "Excel";

    [ObservableProperty]
    public partial int HistoryDisplayLimit { get; set; } = 50;

    [ObservableProperty]
    public partial bool HasMoreHistory { get; set; }

    [ObservableProperty]
    public partial bool HasActiveHistoryFilter { get; set; }

    [ObservableProperty]
    public partial bool HasHistoryResults { get; set; }

    [ObservableProperty]
    public partial string HistoryDisplaySummary { get; set; } = string.Empty;

    [ObservableProperty]
    public partial BankAccount SelectedAccount { get; set; }

    /// <summary>
    /// Starts as true, so the accounts begin in the locked state.
    /// </summary>
    [ObservableProperty]
    public partial bool AccountsLocked { get; set; } = true;

    [ObservableProperty]
    public partial bool HasSelectedStatement { get; set; }

    [ObservableProperty]
    public partial bool HasPersistedSelectedStatement { get; set; }

    [ObservableProperty]
    public partial bool HasUnsavedAccountChanges { get; set; }

    [ObservableProperty]
    public partial bool HasUnsavedStatementChanges { get; set; }

    [ObservableProperty]
    public partial bool HasUnsavedDepositChanges { get; set; }

    [ObservableProperty]
    public partial bool HasUnsavedDraftChanges { get; set; }

    [ObservableProperty]
    public partial string StatusMessage { get; set; } = string.Empty;

    public OperationStatus OperationStatus { get; } = new();

    /// <summary>
    /// A computed property over the four flags, true when any one of them is set.
    /// </summary>
    public bool HasUnsavedChanges => HasUnsavedAccountChanges ||
        HasUnsavedStatementChanges ||
        HasUnsavedDepositChanges ||
        HasUnsavedDraftChanges;

    public string UnsavedChangesMessage
    {
        get
        {
            // Areas are added in a fixed order, so with account and draft changes the result is
            // "Unsaved bank account, financial draft changes have not been saved."
            List<string> areas = [];
            if (HasUnsavedAccountChanges) areas.Add("bank account");
            if (HasUnsavedStatementChanges) areas.Add("statement");
            if (HasUnsavedDepositChanges) areas.Add("deposit history");
            if (HasUnsavedDraftChanges) areas.Add("financial draft");
            return "Unsaved " + string.Join(", ", areas) + " changes have not been saved.";
        }
    }

    private void RefreshDraftDirtyState()
    {
        // A negative amount counts as a draft as well, and description, reason or batch reference
        // text made only of whitespace does not.
        HasUnsavedDraftChanges = FinancialAdjustmentAmount != 0 ||
                                 !string.IsNullOrWhiteSpace(FinancialAdjustmentDescription) ||
                                 !string.IsNullOrWhiteSpace(FinancialAdjustmentReason) ||
                                 HasCorrectionAllocationDraft ||
                                 !string.IsNullOrWhiteSpace(DepositBatchReference) ||
                                 SelectedDepositCount > 0;
    }

    /// <summary>
    /// The RelayCommand attribute generates a bindable command that runs this method.
    /// </summary>
    [RelayCommand]
    private void ClearFinancialDrafts()
    {
        FinancialAdjustmentAmount = 0;
        FinancialAdjustmentDescription = string.Empty;
        FinancialAdjustmentReason = string.Empty;
        SelectedFinancialSourceRecord = null;
        ResetCorrectionFundEditor();
        DepositBatchReference = string.Empty;
        // The flag is raised while every candidate is deselected and lowered in finally, so it is
        // reset even if a setter throws. The total is then recalculated once, after the loop.
        _updatingDepositCandidateSelection = true;
        try
        {
            foreach (DepositBatchCandidate candidate in DepositCandidates)
            {
                candidate.IsSelected = false;
            }
        }
        finally
        {
            _updatingDepositCandidateSelection = false;
        }
        RecalculateSelectedDepositTotal();
        // Set to false directly, without rechecking the fields, because every draft field has just
        // been reset.
        HasUnsavedDraftChanges = false;
        OperationStatus.Complete("Financial drafts cleared.");
    }

    private void RefreshVisibleStatements()
    {
        // With no account selected the id is null, so only statements whose Account or
        // BankAccountId is null match.
        string? accountId = SelectedAccount?.BankAccountId;
        IEnumerable<BankStatementCycle> statements = Statements.Where(item => item.Account?.BankAccountId == accountId);
        // A year such as "2024" keeps only cycles dated in 2024, and any text that is not a number
        // leaves the account filter as the only one.
        if (int.TryParse(SelectedStatementYear, out int year))
        {
            statements = statements.Where(item => item.CycleDate.Year == year);
        }

        // A new collection instance is assigned rather than editing the old one, so the property
        // setter raises a change notification for the whole list.
        VisibleStatements = new ObservableCollection<BankStatementCycle>(statements);
    }

}
