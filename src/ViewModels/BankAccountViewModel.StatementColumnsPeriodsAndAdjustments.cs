/*
 * Holds the bindable state for mapping statement columns, setting accounting period bounds and
 * closes, reviewing reconciliation exceptions and undeposited aging, and building financial
 * adjustments. Each [ObservableProperty] field becomes a generated public property that raises
 * change notifications. The plain computed properties are recalculated from the current
 * collections each time they are read.
 */
using System.Collections.ObjectModel;
using System.Data.Common;
using CharitySync.Data.Entities;
using CharitySync.Messages;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.Controls;
using static CharitySync.ViewModels.BankAccountViewModel;

namespace CharitySync.ViewModels;

public partial class BankAccountViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    /// <summary>
    /// All five statement column fields start as empty strings rather than null, so bindings read
    /// an empty value before any column is chosen.
    /// </summary>
    [ObservableProperty] 
    private string statementDescriptionColumn = "";

    [ObservableProperty] 
    private string statementAmountColumn = "";

    [ObservableProperty] 
    private string statementCreditColumn = "";

    [ObservableProperty] 
    private string statementDebitColumn = "";

    [ObservableProperty] 
    private string statementBalanceColumn = "";

    /// <summary>
    /// Both period bounds start on the normalized form of today, so the opening period is a single
    /// day.
    /// </summary>
    /// <summary>The date part only, with no time zone kind, as period bounds are stored.</summary>
    private static DateTime NormalizeDate(DateTime value) => DateTime.SpecifyKind(value.Date, DateTimeKind.Unspecified);

    [ObservableProperty]
    private DateTime accountingPeriodStart = NormalizeDate(DateTime.Today);

    [ObservableProperty]
    private DateTime accountingPeriodEnd = NormalizeDate(DateTime.Today);

    [ObservableProperty]
    private ObservableCollection<FinancialPeriodCloseEntity> periodCloses = new();

    [ObservableProperty]
    private ObservableCollection<FinancialPeriodCloseEntity> visiblePeriodCloses = new();

    [ObservableProperty]
    private FinancialPeriodCloseEntity? selectedPeriodClose;

    [ObservableProperty]
    private ObservableCollection<ReconciliationExceptionRow> reconciliationExceptions = new();

    [ObservableProperty]
    private ObservableCollection<UndepositedAgingRow> undepositedAging = new();

    /// <summary>
    /// The count and total default to zero, while OldestUndepositedDate is nullable and so can hold
    /// no date at all.
    /// </summary>
    [ObservableProperty]
    private int undepositedTransactionCount;

    [ObservableProperty]
    private decimal undepositedTotal;

    [ObservableProperty]
    private DateTime? oldestUndepositedDate;

    [ObservableProperty]
    private ObservableCollection<MonthEndChecklistItem> monthEndChecklist = new();

    public bool HasReconciliationExceptions => ReconciliationExceptions.Count > 0;
    /// <summary>
    /// The message depends on the count: 0 gives the fixed message, 1 gives "1 item need review.",
    /// and 3 gives "3 items need review.".
    /// </summary>
    public string ReconciliationExceptionSummary => ReconciliationExceptions.Count == 0
        ? "No aged reconciliation exceptions were found."
        : $"{ReconciliationExceptions.Count} item{(ReconciliationExceptions.Count == 1 ? string.Empty : "s")} need review.";

    /// <summary>
    /// These two counts split StatementMatches on HasMatch, so together they add up to its full
    /// count. Each read enumerates the rows again.
    /// </summary>
    public int SuggestedStatementMatchCount => StatementMatches.Count(row => row.HasMatch);
    public int UnmatchedStatementRowCount => StatementMatches.Count(row => !row.HasMatch);

    [ObservableProperty]
    private ObservableCollection<BankReconAdjustment> adjustments = new();

    /// <summary>
    /// The check is an exact, case-sensitive match against the second entry of
    /// FinancialAdjustmentTypes, so renaming that entry breaks it. A null selection gives false.
    /// </summary>
    public bool IsFundTransfer => SelectedFinancialAdjustmentType == "Fund transfer";
    public IReadOnlyList<string> FinancialAdjustmentTypes { get; } = new[]
    {
        "Adjust source amount",
        "Fund transfer",
        "Move to another bank",
        "Clear fund restriction (bad data)"
    };

    [ObservableProperty]
    private ObservableCollection<FundEntity> financialAdjustmentFunds = new();

    [ObservableProperty]
    private FundEntity? financialAdjustmentSourceFund;

    [ObservableProperty]
    private FundEntity? financialAdjustmentDestinationFund;

    [ObservableProperty]
    private string? selectedFinancialAdjustmentType;

    /// <summary>
    /// Unlike the period bounds, this date is not passed through NormalizeDate, so it keeps
    /// DateTime.Today's Local kind.
    /// </summary>
    [ObservableProperty]
    private DateTime financialAdjustmentDate = DateTime.Today;

    [ObservableProperty]
    private decimal financialAdjustmentAmount;

    /// <summary>
    /// The source and destination bank accounts are nullable, so either one can be left unselected.
    /// </summary>
    [ObservableProperty]
    private BankAccount? financialAdjustmentSourceAccount;

    [ObservableProperty]
    private BankAccount? financialAdjustmentDestinationAccount;

    [ObservableProperty]
    private ObservableCollection<FinancialSourceRecordRow> financialSourceRecords = new();

    [ObservableProperty]
    private FinancialSourceRecordRow? selectedFinancialSourceRecord;

    [ObservableProperty]
    private string? financialSourceNotice;

    [ObservableProperty]
    private string? financialAdjustmentDescription;
}
