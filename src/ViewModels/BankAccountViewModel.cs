/*
 * Declares part of a partial bank account view model that implements the receiver interface for
 * selected-organization change messages, and holds its shared state. That state covers the
 * correction fund preview rows, observable loading and status values, readonly service fields, the
 * scope of an imported statement, and a set of flags and counters. The rows collection is created
 * once and has no setter, so callers always see the same instance while its contents change.
 * HasCorrectionFundAllocations reads the count on every access: one row gives false and two give
 * true.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Messages;
using CharitySync.Services;
using CharitySync.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;

namespace CharitySync.ViewModels;

/// <summary>
/// ViewModel for managing bank accounts.
/// Implements CommunityToolkit.Mvvm ObservableObject for property change notification
/// and IRecipient for selected-organization change messages.
/// </summary>
public partial class BankAccountViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    /// <summary>The fund-balancing lines of the latest correction preview.</summary>
    public ObservableCollection<CorrectionFundAllocationRow> CorrectionFundAllocations { get; } = new();

    /// <summary>True when the latest correction preview produced more than one fund-balancing line.</summary>
    public bool HasCorrectionFundAllocations => CorrectionFundAllocations.Count > 1;

    /// <summary>
    /// The toolkit generates public IsLoadingCorrectionFunds and CorrectionFundStatus properties
    /// from these fields, and those properties raise change notifications. The status may be null.
    /// </summary>
    [ObservableProperty] private bool _isLoadingCorrectionFunds;
    [ObservableProperty] private string? _correctionFundStatus;

    private int _correctionFundLoadVersion;
    private string? _correctionFundPreviewRecordId;
    private FinancialAdjustmentType? _correctionFundPreviewType;

    private IReadOnlyList<FinancialAdjustmentFundLeg>? _correctionFundDraft;

    private string? _acceptedPostingRecoveryAccount;
    private string? _acceptedPostingRecoveryWorkspace;
    private int _pendingPostingRefreshVersion;
    private int _savedPostingOutcomeGeneration;

    private readonly DatabaseContext _db;
    private readonly IApplicationDataSessionFactory _sessions;
    private readonly FinancialReconciliationService _reconciliation;
    private readonly BankStatementImportService _statementImport;
    private readonly IFinancialReportExportService _financialReportExports;
    private readonly FinancialAdjustmentService _financialAdjustments;
    private readonly FinancialAccountingControlService _accountingControls;
    private readonly IFinancialPostingService _financialPosting;
    private readonly IFinancialStatementService _statementPosting;
    private readonly AuthService _authService;
    private readonly LatestOrganizationTaskRunner _organizationLoads;

    private BankStatementImportDocument? _importedStatementDocument;
    /// <summary>
    /// A null value means no imported statement scope is held. When set, it pairs the organization,
    /// account key and cycle with a Start and End date.
    /// </summary>
    private (string OrganizationId, string AccountKey, string CycleId, DateTime Start, DateTime End)? _importedStatementScope;
    private string? _importedStatementFileName;

    /// <summary>
    /// The list is created empty and the field is readonly, so only its contents can change, never
    /// the reference.
    /// </summary>
    private readonly List<FinancialSourceRecordRow> _allFinancialSourceRecords = [];
    private bool _updatingDepositCandidateSelection;
    private bool _suppressWorkspaceRefresh;
    /// <summary>
    /// The initial and maximum count are both one, so only one caller can hold it at a time and a
    /// second wait blocks until it is released.
    /// </summary>
    private readonly SemaphoreSlim _workspaceRefreshLock = new(1, 1);
    private int _workspaceRefreshVersion;
    private int _statementInspectionVersion;
    private bool _allowUnsavedReload;
    private bool _isConfirmingAdjustment;
    private string? _currentOrgId;
    private string? _loadedOrganizationId;

    private BankStatementCycle? _selectedStatement;

    private string? _toolsAccountKey;
    private bool _depositToolsLoaded;
    private bool _correctionHistoryLoaded;
    private bool _correctionEditorLoaded;
    private bool _healthReviewLoaded;
    private int _periodReadinessVersion;
}
