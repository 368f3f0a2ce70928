/*
 * Holds the observable page state of the bank account view model. The CommunityToolkit generator
 * implements each partial property and raises change notification when it is set. String defaults
 * give the first screen its workspace, exception scope, filter and sort, and summaries start as
 * empty strings. The collections start empty, and replacing one with a new instance is what
 * notifies.
 */
using System.Collections.ObjectModel;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CharitySync.ViewModels;

/// <summary>The page state the workspace, statement review and exception pieces read and set.</summary>
public partial class BankAccountViewModel
{
    [ObservableProperty]
    public partial string ActiveWorkspace { get; set; } = "Reconcile a month";

    [ObservableProperty]
    public partial bool IsStatementEditing { get; set; }

    [ObservableProperty]
    public partial bool HasCurrentLedgerExport { get; set; }

    [ObservableProperty]
    public partial StatementReviewRecord? SelectedStatementRecord { get; set; }

    /// <summary>
    /// Assigning a new collection raises change notification for this property; adding items raises
    /// only the collection's own events.
    /// </summary>
    [ObservableProperty]
    public partial ObservableCollection<StatementReviewRecord> VisibleStatementRecords { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<ReconciliationExceptionRow> VisibleReconciliationExceptions { get; set; } = [];

    [ObservableProperty]
    public partial string ExceptionScope { get; set; } = "Selected statement";

    [ObservableProperty]
    public partial bool ShowAdvancedActions { get; set; }

    [ObservableProperty]
    public partial bool ShowAccountingDetails { get; set; }

    [ObservableProperty]
    public partial string? StatementRecordSearch { get; set; }

    [ObservableProperty]
    public partial string StatementRecordFilter { get; set; } = "All records";

    [ObservableProperty]
    public partial string StatementRecordSort { get; set; } = "Date, oldest first";

    [ObservableProperty]
    public partial bool IsUnresolvedReviewExpanded { get; set; }

    [ObservableProperty]
    public partial string OlderAccountItemsSummary { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string StatementAttentionSummary { get; set; } = string.Empty;

    [ObservableProperty]
    public partial PeriodStatementReadiness? PeriodStatementReadiness { get; set; }

    /// <summary>
    /// Hook called by the toolkit when IsPostingFinancial changes; if no part of the class
    /// implements it, the compiler removes its calls.
    /// </summary>
    partial void OnIsPostingFinancialChanged(bool value);
}
