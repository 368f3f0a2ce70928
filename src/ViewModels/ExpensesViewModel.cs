/*
 * Drives an expense entry page and a recovery flow for saved payment approvals. Reference data,
 * expenses and vendors for the current organization load through the injected services into
 * observable collections. Search, transaction collapsing and column sorting turn the raw
 * allocation rows into FilteredExpenses, and the selected row feeds the form, whose save, delete,
 * clearing and approval commands call LoadAsync after a confirmed change. The recovery flow lists
 * the signed-in member's saved approval operations and lets them be retried, checked or settled
 * from a reviewed server version. Async commands capture organization and member first, re-check
 * both after awaits, and drop results once either changed.
 */
using System.Collections.ObjectModel;
using CharitySync.Data.Entities;
using CharitySync.Messages;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;

namespace CharitySync.ViewModels;

public partial class ExpensesViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    /// <summary>
    /// Always replaced with a new collection rather than edited in place:
    /// HasPendingApprovalOperations is only re-announced when this property's setter runs, so Add
    /// or Remove on the existing collection would leave it stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingApprovalOperations))]
    private ObservableCollection<FinancialPostingPendingItem> pendingApprovalOperations = new();
    /// <summary>
    /// Organization and member the current pending list was loaded for. Only
    /// RefreshApprovalRecoveryAsync sets them and ResetApprovalRecovery clears them; review, retry
    /// and outcome checks refuse an item unless both still equal the current organization and
    /// signed-in member.
    /// </summary>
    private string? _approvalRecoveryOrganization;
    private string? _approvalRecoveryMember;
    /// <summary>
    /// Gates recovery work separately from IsBusy: list loading, review and outcome checks set only
    /// this flag, while retry and apply set both. Loading, review, apply, retry and outcome check
    /// all return early when either flag is already set.
    /// </summary>
    [ObservableProperty] private bool isApprovalRecoveryBusy;

    /// <summary>
    /// Server review produced by ReviewAcceptedApprovalAsync; ApplyAcceptedApprovalRecoveryAsync
    /// only proceeds while this still holds the same instance it started with, so a newer review or
    /// a cancel during its dialog aborts the apply.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAcceptedApprovalRecoveryReview))]
    private FinancialPostingRecoveryReview? acceptedApprovalRecoveryReview;

    /// <summary>
    /// Audit reason typed by the member; apply refuses to start while it is blank and sends the
    /// value captured before its confirmation dialog.
    /// </summary>
    [ObservableProperty] private string acceptedApprovalRecoveryReason = string.Empty;
    public bool HasAcceptedApprovalRecoveryReview => AcceptedApprovalRecoveryReview != null;
    public bool HasPendingApprovalOperations => PendingApprovalOperations.Count > 0;

    /// <summary>
    /// The pattern binds as Kind equal to Payment and Operation being one of the four names, so
    /// only evidence update, submit, approve and reject payment operations enter the recovery list;
    /// every other item from LoadPendingAsync is dropped.
    /// </summary>
    private static bool IsApprovalOperation(FinancialPostingPendingItem item) =>
        item.Kind == "Payment" && item.Operation is "UpdateExpenseEvidence" or "SubmitExpense" or "ApproveExpense" or "RejectExpense";

    /// <summary>
    /// Re-checked after awaits in the recovery commands: the captured organization and member must
    /// still be current and the page must still allow editing, so losing edit access mid-operation
    /// also discards the result.
    /// </summary>
    private bool ApprovalScopeCurrent(string org, string actor) =>
        org == _currentOrgId && actor == _authService?.GetCurrentMemberId() && Access.CanEdit;

    /// <summary>
    /// Returns the recovery area to empty. Dismissing the outcome first bumps the outcome
    /// generation, so an outcome check still awaiting the server discards its answer instead of
    /// showing it in the new scope.
    /// </summary>
    private void ResetApprovalRecovery()
    {
        DismissSavedApprovalOutcome();
        PendingApprovalOperations = new ObservableCollection<FinancialPostingPendingItem>();
        _approvalRecoveryOrganization = null;
        _approvalRecoveryMember = null;
        CancelAcceptedApprovalRecovery();
    }

    /// <summary>
    /// Lists the saved approval operations for the current organization and member. A missing
    /// posting service, organization or member resets the area and warns; otherwise the list is
    /// refreshed and a status is shown only if the scope did not change while loading.
    /// </summary>
    [RelayCommand]
    private async Task LoadPendingApprovalOperationsAsync()
    {
        if (IsBusy || IsApprovalRecoveryBusy || !Access.RequireEdit(OperationStatus, "review saved approval operations"))
            return;
        var org = _currentOrgId;
        var actor = _authService?.GetCurrentMemberId();
        if (_financialPosting == null || string.IsNullOrWhiteSpace(org) || string.IsNullOrWhiteSpace(actor))
        {
            ResetApprovalRecovery(); OperationStatus.ShowWarning("Sign in and select an organization to review its saved payment approvals online."); return;
        }
        IsApprovalRecoveryBusy = true;
        try
        {
            await RefreshApprovalRecoveryAsync(org, actor);
            // The non-null assertions hold because the blank check above returned earlier; the
            // completion text depends on whether any approval operations survived the filter.
            if (ApprovalScopeCurrent(org!, actor!)) OperationStatus.Complete(HasPendingApprovalOperations
                ? "Your exact saved approval requests are listed below. Confirming never creates a replacement payment or approval."
                : "No saved payment approval operations need confirmation for this signed-in member.");
        }
        catch (Exception ex)
        {
            // Errors from a scope the user has already left are swallowed, so another
            // organization's failure is never attached to the current page.
            if (ApprovalScopeCurrent(org!, actor!))
                _organizationLoads.ReportFailure(ex, OperationStatus, "loading saved approval operations", "Saved approvals could not be loaded. Their original requests remain retained.");
        }
        finally { IsApprovalRecoveryBusy = false; }
    }

    /// <summary>
    /// Dismisses any outcome evidence, loads every pending item for the organization and member,
    /// then drops the result if the scope moved during the await. Callers must have checked
    /// _financialPosting, which is dereferenced with the null-forgiving operator. The list and its
    /// recorded scope are set together at the end.
    /// </summary>
    private async Task RefreshApprovalRecoveryAsync(string org, string actor)
    {
        DismissSavedApprovalOutcome();
        var items = await _financialPosting!.LoadPendingAsync(org, actor);
        if (!ApprovalScopeCurrent(org, actor)) return;
        PendingApprovalOperations = new ObservableCollection<FinancialPostingPendingItem>(items.Where(IsApprovalOperation));
        _approvalRecoveryOrganization = org; _approvalRecoveryMember = actor;
    }

    [RelayCommand]
    private void CancelAcceptedApprovalRecovery()
    {
        AcceptedApprovalRecoveryReview = null;
        AcceptedApprovalRecoveryReason = string.Empty;
    }

    /// <summary>
    /// Asks the posting service for a full review of an operation the server already accepted while
    /// newer local drafts exist. The guard accepts the item only if it is reviewable, is an
    /// approval operation, belongs to the scope the list was loaded for and is still listed by
    /// CommandId.
    /// </summary>
    [RelayCommand]
    private async Task ReviewAcceptedApprovalAsync(FinancialPostingPendingItem item)
    {
        var org = _currentOrgId;
        var actor = _authService?.GetCurrentMemberId();
        if (IsBusy || IsApprovalRecoveryBusy || _financialPosting == null || item?.CanReviewAccepted != true
            || !IsApprovalOperation(item) || string.IsNullOrWhiteSpace(org) || string.IsNullOrWhiteSpace(actor)
            || org != _approvalRecoveryOrganization || actor != _approvalRecoveryMember
            || !PendingApprovalOperations.Any(row => row.CommandId == item.CommandId)
            || !Access.RequireEdit(OperationStatus, "review an accepted payment approval")) return;
        IsApprovalRecoveryBusy = true;
        // The earlier review and reason are cleared before any await, so nothing stale can be
        // applied while the new review loads or if it fails.
        CancelAcceptedApprovalRecovery();
        try
        {
            // Access is refreshed before the server call so ApprovalScopeCurrent sees the latest
            // CanEdit; each await is followed by a scope check.
            await Access.RefreshAsync(org);
            if (!ApprovalScopeCurrent(org, actor)) return;
            var review = await _financialPosting.ReviewAcceptedRecoveryAsync(org, actor, item.CommandId);
            if (!ApprovalScopeCurrent(org, actor)) return;
            AcceptedApprovalRecoveryReview = review;
            OperationStatus.Complete("Review the complete payment differences below. No drafts have been replaced and no approval has been resent.");
        }
        catch (Exception ex)
        {
            if (!ApprovalScopeCurrent(org, actor)) return;
            // InvalidOperationException messages go straight to the user as warnings; other
            // exceptions go through the task runner's failure reporting with the retention
            // message.
            if (ex is InvalidOperationException)
                OperationStatus.ShowWarning(ex.Message);
            else _organizationLoads.ReportFailure(ex, OperationStatus, "reviewing accepted payment recovery",
                "The accepted approval and all newer local drafts remain retained.");
        }
        finally { IsApprovalRecoveryBusy = false; }
    }

    [RelayCommand]
    private async Task ApplyAcceptedApprovalRecoveryAsync()
    {
        // Applies the reviewed server version. The review and selected expense are captured once;
        // after the confirmation dialog and again after refreshing access, the scope, the
        // selection and the review instance must all be unchanged, otherwise the method returns
        // without applying.
        var review = AcceptedApprovalRecoveryReview; var selectedExpense = SelectedExpense;
        if (IsBusy || IsApprovalRecoveryBusy || _financialPosting == null || review == null
            || !ApprovalScopeCurrent(review.OrganizationId, review.MemberId)
            || !Access.RequireEdit(OperationStatus, "apply a reviewed accepted payment")) return;
        if (string.IsNullOrWhiteSpace(AcceptedApprovalRecoveryReason))
        { OperationStatus.ShowWarning("Enter an audit reason after reviewing the differences."); return; }
        var reason = AcceptedApprovalRecoveryReason;
        // applied records whether the service reported completion, letting the catch tell a failed
        // apply from a failed refresh after a completed one. The finally block releases IsBusy
        // only if the review's organization is still current, so it does not clear a busy state
        // set by a load for a newly selected organization.
        IsApprovalRecoveryBusy = true; IsBusy = true; BusyText = "Applying reviewed payment recovery..."; var applied = false;
        try
        {
            // Without an injected dialog service a ConfirmationDialogService is created here, so a
            // confirmation is always requested before the server version is used; declining
            // returns with nothing applied.
            var confirmed = await (_confirmationDialogs ?? new ConfirmationDialogService()).ConfirmAsync(
                "Use the reviewed server payment?",
                $"{review.Guidance}\n\n{review.Differences.Count} record difference(s), {review.QueuedVersionCount} queued version(s), {review.ConflictCount} conflict(s). Unsaved entry fields will be refreshed. The original approval will not be sent again.",
                "Use server version", "Keep drafts");
            if (!confirmed) return;
            if (!ApprovalScopeCurrent(review.OrganizationId, review.MemberId) || selectedExpense != SelectedExpense || review != AcceptedApprovalRecoveryReview) return;
            await Access.RefreshAsync(review.OrganizationId);
            if (!ApprovalScopeCurrent(review.OrganizationId, review.MemberId) || selectedExpense != SelectedExpense || review != AcceptedApprovalRecoveryReview) return;
            // The mutation scope is a using declaration, so it stays open until the end of the try
            // block, covering the apply, LoadAsync and the list refresh.
            using var mutation = Access.BeginMutation();
            var result = await _financialPosting.ApplyAcceptedRecoveryAsync(review, reason);
            applied = result.Completed;
            if (!ApprovalScopeCurrent(review.OrganizationId, review.MemberId)) return;
            // On success the review is cleared, the page reloads, which resets the entry form, and
            // the pending list is reloaded so the settled operation disappears if the server no
            // longer reports it.
            CancelAcceptedApprovalRecovery(); await LoadAsync();
            await RefreshApprovalRecoveryAsync(review.OrganizationId, review.MemberId);
            if (ApprovalScopeCurrent(review.OrganizationId, review.MemberId)) OperationStatus.Complete(result.Message ?? "The reviewed current server payment was applied. Superseded draft evidence remains in the recovery audit.");
        }
        catch (Exception ex)
        {
            // After a completed apply any later exception is reported as a refresh problem,
            // warning against repeating the financial action.
            if (!ApprovalScopeCurrent(review.OrganizationId, review.MemberId)) return;
            CancelAcceptedApprovalRecovery();
            if (applied) OperationStatus.ShowWarning("Recovery was applied, but the payment view could not refresh. Reload or synchronize; do not repeat the financial action.");
            else if (ex is InvalidOperationException) OperationStatus.ShowWarning(ex.Message);
            else _organizationLoads.ReportFailure(ex, OperationStatus, "applying accepted payment recovery", "No replacement approval was sent. Refresh saved operations to review the retained recovery state.");
        }
        finally { IsApprovalRecoveryBusy = false; if (review.OrganizationId == _currentOrgId) { IsBusy = false; BusyText = "Processing..."; } }
    }

    /// <summary>
    /// Replays the original saved request under its original command ID. Unlike review and outcome
    /// checks, a scope mismatch here resets the whole recovery area and warns, since the list on
    /// screen belongs to a different member or organization.
    /// </summary>
    [RelayCommand]
    private async Task RetryPendingApprovalAsync(FinancialPostingPendingItem item)
    {
        if (IsBusy || IsApprovalRecoveryBusy || _financialPosting == null || item == null || !IsApprovalOperation(item) || !Access.RequireEdit(OperationStatus, "confirm a saved approval operation")) return;
        var org = _currentOrgId; var actor = _authService?.GetCurrentMemberId();
        if (string.IsNullOrWhiteSpace(org) || string.IsNullOrWhiteSpace(actor) || org != _approvalRecoveryOrganization || actor != _approvalRecoveryMember || !PendingApprovalOperations.Any(row => row.CommandId == item.CommandId))
        { ResetApprovalRecovery(); OperationStatus.ShowWarning("The signed-in member or organization changed. Review that member's saved operations before confirming one."); return; }
        // Items that cannot be retried, accepted with newer local drafts preserved, are refused
        // with a warning and never replayed.
        if (!item.CanRetry)
        {
            OperationStatus.ShowWarning("This operation was accepted but newer local drafts were preserved. It needs complete-transaction review; replay cannot decide which accounting version is correct."); return;
        }
        // Both busy flags are set for the retry; the finally block releases IsBusy only while the
        // same organization is current.
        IsApprovalRecoveryBusy = true; IsBusy = true; BusyText = "Confirming saved approval..."; OperationStatus.Begin("Retrying the original approval command ID and exact saved request, not submitting a replacement.");
        var confirmed = false;
        try
        {
            using var mutation = Access.BeginMutation();
            var result = await _financialPosting.RetryPendingAsync(org!, actor!, item.CommandId);
            // confirmed needs both completion and no review requirement; a completed result that
            // still needs review is treated as unconfirmed and shows the service message.
            confirmed = result.Completed && !result.NeedsReview;
            if (!ApprovalScopeCurrent(org!, actor!)) return;
            // The pending list is refreshed before LoadAsync, and the page reload happens only
            // when the original request was confirmed.
            await RefreshApprovalRecoveryAsync(org!, actor!);
            if (!ApprovalScopeCurrent(org!, actor!)) return;
            if (confirmed) { await LoadAsync(); if (ApprovalScopeCurrent(org!, actor!)) OperationStatus.Complete("The original saved payment approval was confirmed and its current server records were refreshed."); }
            else OperationStatus.ShowWarning(result.Message ?? "The original approval is still awaiting confirmation; its saved request remains retained.");
        }
        catch (Exception ex)
        {
            if (!ApprovalScopeCurrent(org!, actor!)) return;
            // Once confirmed, any exception is about the refresh, so the warning tells the member
            // not to resubmit.
            if (confirmed) OperationStatus.ShowWarning("The original approval was confirmed, but this page could not refresh. Reload this page; do not submit the approval again.");
            else if (ex is InvalidOperationException) OperationStatus.ShowWarning(ex.Message);
            else _organizationLoads.ReportFailure(ex, OperationStatus, "confirming a saved approval", "The original approval could not be confirmed. Its exact request remains saved; do not submit a replacement.");
        }
        finally { IsApprovalRecoveryBusy = false; if (org == _currentOrgId) { IsBusy = false; BusyText = "Processing..."; } }
    }

    /// <summary>
    /// Outcome evidence for one saved approval, shown without retrying or posting anything.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSavedApprovalOutcomeReview))]
    private FinancialSavedOperationOutcomeReview? savedApprovalOutcomeReview;
    public bool HasSavedApprovalOutcomeReview => SavedApprovalOutcomeReview != null;
    /// <summary>
    /// Generation counter for outcome checks. Each dismissal increments it and a check remembers
    /// the value it started with: a check started at 3 whose result arrives after a list refresh or
    /// dismissal (now 4) is discarded in both its success and failure paths.
    /// </summary>
    private int _savedApprovalOutcomeGeneration;

    [RelayCommand]
    private void DismissSavedApprovalOutcome()
    {
        // Incremented before clearing so any check already in flight loses ownership even if no
        // review is currently shown.
        _savedApprovalOutcomeGeneration++;
        SavedApprovalOutcomeReview = null;
    }

    /// <summary>
    /// Reads what the server recorded for a saved approval without replaying it, using the same
    /// scope and list-membership guard as the accepted review.
    /// </summary>
    [RelayCommand]
    private async Task CheckSavedApprovalOutcomeAsync(FinancialPostingPendingItem item)
    {
        var org = _currentOrgId;
        var actor = _authService?.GetCurrentMemberId();
        if (IsBusy || IsApprovalRecoveryBusy || _financialPosting == null || item == null
            || !IsApprovalOperation(item) || string.IsNullOrWhiteSpace(org) || string.IsNullOrWhiteSpace(actor)
            || org != _approvalRecoveryOrganization || actor != _approvalRecoveryMember
            || !PendingApprovalOperations.Any(row => row.CommandId == item.CommandId)
            || !Access.RequireEdit(OperationStatus, "check the saved approval without retrying it")) return;

        // Dismiss first, then capture: the check owns the freshly incremented generation, and any
        // later dismissal or list refresh invalidates it.
        DismissSavedApprovalOutcome();
        var generation = _savedApprovalOutcomeGeneration;
        IsApprovalRecoveryBusy = true;
        try
        {
            await Access.RefreshAsync(org);
            if (!ApprovalScopeCurrent(org!, actor!)) return;
            var review = await _financialPosting.ReviewSavedOperationOutcomeAsync(org!, actor!, item.CommandId);
            // Besides generation and scope, the item must still be in the pending list, since a
            // refresh during the await may have removed it.
            if (generation != _savedApprovalOutcomeGeneration || !ApprovalScopeCurrent(org!, actor!)
                || !PendingApprovalOperations.Any(row => row.CommandId == item.CommandId)) return;
            // The returned evidence must identify this saved approval and organization
            // before it is shown in this member's scope.
            if (review.CommandId != item.CommandId || review.OrganizationId != org)
                throw new InvalidOperationException("The returned evidence does not identify this saved approval. No local records were changed.");
            SavedApprovalOutcomeReview = review;
            OperationStatus.Complete("Outcome evidence checked only. Nothing was posted, retried or marked complete; this does not verify a bank balance.");
        }
        catch (Exception ex)
        {
            // Failures of a superseded check are dropped the same way as its results.
            if (generation != _savedApprovalOutcomeGeneration || !ApprovalScopeCurrent(org!, actor!)) return;
            if (ex is InvalidOperationException)
                OperationStatus.ShowWarning(ex.Message);
            else _organizationLoads.ReportFailure(ex, OperationStatus, "checking saved approval evidence",
                "The original approval remains unchanged. Do not create a replacement while its result is uncertain.");
        }
        finally { IsApprovalRecoveryBusy = false; }
    }

    /// <summary>
    /// Filled in place by RefreshBudgetCategoriesAsync rather than replaced.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<BankAccountEntity> bankAccounts = new();

    /// <summary>
    /// Changing it writes the account ID into the current entry and re-evaluates Save;
    /// RefreshBudgetCategoriesAsync picks the primary account, or the first one when none is
    /// primary.
    /// </summary>
    [ObservableProperty]
    private BankAccountEntity? selectedBankAccount;
    /// <summary>
    /// Edit permission for this page: RequireEdit gates the commands, CanEdit is re-read in scope
    /// checks, RefreshAsync reloads it per organization, and BeginMutation wraps each write.
    /// </summary>
    public PageAccessState Access { get; }
    /// <summary>
    /// Status line shared by the commands; Begin, Complete and ShowWarning report progress and
    /// results.
    /// </summary>
    public OperationStatus OperationStatus { get; } = new();
    /// <summary>
    /// Validation text shown when saving without a category; cleared once a save passes validation.
    /// </summary>
    [ObservableProperty]
    private string categoryError = string.Empty;

    /// <summary>
    /// Raw rows as loaded, one per allocation; the form and allocation editor read from here, while
    /// the list shows FilteredExpenses.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<BudgetExpenseEntity> _expenses = new();
    
    /// <summary>
    /// Starts as an unsaved entry dated today; setting it runs OnSelectedExpenseChanged, which
    /// syncs the pickers and the extra allocations.
    /// </summary>
    [ObservableProperty]
    private BudgetExpenseEntity _selectedExpense = new BudgetExpenseEntity { DateOccurred = DateTime.Today };

    [ObservableProperty]
    private ObservableCollection<BudgetCategoryEntity> _budgetCategories = new();

    /// <summary>
    /// Setting it writes the category ID and name into SelectedExpense through
    /// OnSelectedBudgetCategoryChanged.
    /// </summary>
    [ObservableProperty]
    private BudgetCategoryEntity? _selectedBudgetCategory;

    [ObservableProperty]
    private ObservableCollection<FundEntity> _funds = new();

    /// <summary>
    /// Empty when no accounting control service or organization is available; loaded in LoadAsync
    /// and after saving a vendor.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ExpenseVendorEntity> _vendors = new();

    [ObservableProperty]
    private ExpenseVendorEntity? _selectedVendor;

    [ObservableProperty]
    private FundEntity? _selectedFund;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _busyText = "Processing...";

    /// <summary>
    /// Allocations beyond the first; the first allocation is SelectedExpense itself, so a payment
    /// split three ways has two rows here.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ExpenseAllocationRow> _additionalAllocations = new();

    /// <summary>
    /// Worked example: a primary amount of 40 with extra rows of 25 and 10 gives 75. Computed, so
    /// it is re-announced only through NotifyAllocationTotals.
    /// </summary>
    public decimal TransactionTotal => (SelectedExpense?.Amount ?? 0) + AdditionalAllocations.Sum(item => item.Amount);
    public bool HasAdditionalAllocations => AdditionalAllocations.Count > 0;

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    /// <summary>
    /// Display rows, always rebuilt as a new collection by filtering, collapsing and sorting.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<BudgetExpenseEntity> _filteredExpenses = new();

    /// <summary>
    /// False collapses each transaction into one summary row; true shows every allocation row.
    /// Changing it reruns ApplyFilter.
    /// </summary>
    [ObservableProperty]
    private bool _showAllocationDetails;

    /// <summary>
    /// Its change handler re-announces EvidenceAndApprovalToggleText.
    /// </summary>
    [ObservableProperty]
    private bool _isEvidenceAndApprovalExpanded;
    public string EvidenceAndApprovalToggleText =>
        IsEvidenceAndApprovalExpanded ? "Hide details" : "Show details";

    /// <summary>
    /// Whether the entry form is shown; paired with ButtonImage, which shows chevron_down when
    /// expanded and chevron_up when collapsed.
    /// </summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public string ButtonImage
    {
        get => _buttonImage;
        set => SetProperty(ref _buttonImage, value);
    }

    /// <summary>
    /// Replaced as a whole by BuildCategoryOptions; notification fires only when a different
    /// collection instance is assigned.
    /// </summary>
    public ObservableCollection<ExpenseCategoryOption> CategoryOptions
    {
        get => _categoryOptions;
        set
        {
            if (_categoryOptions != value)
            {
                _categoryOptions = value;
                OnPropertyChanged(nameof(CategoryOptions));
            }
        }
    }

    /// <summary>
    /// Picking an option pushes the category into SelectedBudgetCategory and the entry. The
    /// equality check at the top ends the round trip: OnSelectedBudgetCategoryChanged calls
    /// SyncSelectedCategoryOption, which assigns the same option instance back and returns here
    /// immediately.
    /// </summary>
    public ExpenseCategoryOption? SelectedCategoryOption
    {
        get => _selectedCategoryOption;
        set
        {
            if (_selectedCategoryOption == value)
                return;

            _selectedCategoryOption = value;
            OnPropertyChanged(nameof(SelectedCategoryOption));

            // Keep VM fields in sync when a new option is picked
            if (value == null)
            {
                SelectedBudgetCategory = null;
                if (SelectedExpense != null) // Clear category data
                {
                    SelectedExpense.BudgetCategoryId = null;
                    SelectedExpense.CategoryName = string.Empty;
                }
            }
            else
            {
                // An option without a BudgetCategoryId changes nothing but the selected option.
                // With an ID that is not in BudgetCategories, SelectedBudgetCategory becomes null,
                // and its change handler clears the entry's category.
                if (!string.IsNullOrWhiteSpace(value.BudgetCategoryId))
                {
                    var match = BudgetCategories.FirstOrDefault(c =>
                        c.BudgetCategoryId == value.BudgetCategoryId);
                    SelectedBudgetCategory = match;
                    if (match != null && SelectedExpense != null)
                    {
                        SelectedExpense.BudgetCategoryId = match.BudgetCategoryId;
                        SelectedExpense.CategoryName = match.Name;
                    }
                }
            }

            RaiseCommandStates();
        }
    }

    /// <summary>
    /// Only the expense service is required; every other service may be null and the features that
    /// need it return early or fall back. The task runner defaults to a new instance so failure
    /// reporting always has a target.
    /// </summary>
    public ExpensesViewModel(
        IExpenseApplicationService expensesService,
        AuthService? authService = null,
        LatestOrganizationTaskRunner? organizationLoads = null,
        FinancialAccountingControlService? accountingControls = null,
        IConfirmationDialogService? confirmationDialogs = null,
        IFinancialPostingService? financialPosting = null)
    {
        _expensesService = expensesService;
        _accountingControls = accountingControls;
        _authService = authService;
        _organizationLoads = organizationLoads ?? new LatestOrganizationTaskRunner();
        _confirmationDialogs = confirmationDialogs;
        _financialPosting = financialPosting;
        Access = new PageAccessState(authService, "ExpensesView", "Expenses");

        // WeakReferenceMessenger keeps only weak references to this recipient. Category changes
        // start a reload of reference data that is not awaited.
        WeakReferenceMessenger.Default.Register<BudgetCategoriesChangedMessage>(this, (_, _) => _ = RefreshBudgetCategoriesAsync());
        WeakReferenceMessenger.Default.Register<SelectedOrganizationChangedMessage>(this);
        try
        {
            // Seeds the current organization from the shell's selection; later changes arrive
            // through Receive.
            if (AppPage.Current is AppShell shell && shell.SelectedOrganization != null)
                _currentOrgId = shell.SelectedOrganization.OrganizationId;
        }
        catch (Exception ex)
        {
            _organizationLoads.ReportFailure(ex, null, "detecting the selected organization for expenses", "The selected organization could not be detected.");
        }
    }

    /// <summary>
    /// Substring search over the raw rows before collapsing. Worked example: a payment split into
    /// Food 30 and Rent 20 searched for food keeps only the Food row, which then appears alone with
    /// amount 30 rather than as a 50 summary.
    /// </summary>
    private void ApplyFilter()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(SearchQuery))
            {
                FilteredExpenses = new ObservableCollection<BudgetExpenseEntity>(
                    RowsForDisplay(Expenses));
                ApplySort(); // after refreshing FilteredExpenses
                return;
            }

            // Query and fields are lowercased invariantly; dates use the current culture's short
            // date format and amounts their default string form.
            var q = SearchQuery.Trim().ToLowerInvariant();

            var filtered = Expenses.Where(e =>
            {
                if (!string.IsNullOrWhiteSpace(e.CategoryName) &&
                    e.CategoryName.ToLowerInvariant().Contains(q))
                    return true;

                if (!string.IsNullOrWhiteSpace(e.FundName) &&
                    e.FundName.ToLowerInvariant().Contains(q))
                    return true;

                if (!string.IsNullOrWhiteSpace(e.Vendor) &&
                    e.Vendor.ToLowerInvariant().Contains(q))
                    return true;

                if (!string.IsNullOrWhiteSpace(e.Description) &&
                    e.Description.ToLowerInvariant().Contains(q))
                    return true;

                if (!string.IsNullOrWhiteSpace(e.Memo) &&
                    e.Memo.ToLowerInvariant().Contains(q))
                    return true;

                // Default dates and zero amounts are skipped, so a zero amount itself never
                // matches a query of 0.
                if (e.DateOccurred != default &&
                    e.DateOccurred.ToString("d").ToLowerInvariant().Contains(q))
                    return true;

                if (e.Amount != 0 &&
                    e.Amount.ToString().ToLowerInvariant().Contains(q))
                    return true;

                return false;
            }).ToList();

            FilteredExpenses = new ObservableCollection<BudgetExpenseEntity>(RowsForDisplay(filtered));
            ApplySort(); // reapply current sort after filtering
        }
        catch (Exception ex)
        {
            _organizationLoads.ReportFailure(ex, OperationStatus, "filtering expenses", "Expenses could not be filtered.");
        }
    }

    /// <summary>
    /// One option per budget category, with the category name as both display text and the name
    /// SyncSelectedCategoryOption matches on; sorted by name.
    /// </summary>
    private void BuildCategoryOptions()
    {
        var list = new List<ExpenseCategoryOption>();

        // Prefer structured budget categories
        foreach (var cat in BudgetCategories.OrderBy(c => c.Name))
        {
            list.Add(new ExpenseCategoryOption
            {
                Display = cat.Name,
                BudgetCategoryId = cat.BudgetCategoryId,
                RawCategory = cat.Name
            });
        }

        CategoryOptions = new ObservableCollection<ExpenseCategoryOption>(list.OrderBy(o => o.Display).ToList());
    }

    /// <summary>
    /// Reloads categories, funds, the default fund and bank accounts for the current organization,
    /// then re-syncs the form. Assigning SelectedBankAccount runs its change handler, so the
    /// current entry's BankAccountId becomes the primary or first account's ID.
    /// </summary>
    private async Task RefreshBudgetCategoriesAsync()
    {
        var reference = await _expensesService.LoadReferenceDataAsync(_currentOrgId);
        BudgetCategories.Clear();
        foreach (var c in reference.Categories) BudgetCategories.Add(c);
        Funds = new ObservableCollection<FundEntity>(reference.Funds);
        _defaultFundId = reference.DefaultFundId;
        BankAccounts.Clear();
        foreach (var a in reference.BankAccounts) BankAccounts.Add(a);
        SelectedBankAccount = BankAccounts.FirstOrDefault(a => a.IsPrimary) ?? BankAccounts.FirstOrDefault();

        // Re-sync the selected category against the updated categories
        if (SelectedExpense != null && BudgetCategories.Count > 0)
        {
            // Match by category ID
            var match = BudgetCategories.FirstOrDefault(c =>
                (!string.IsNullOrWhiteSpace(SelectedExpense.BudgetCategoryId) && c.BudgetCategoryId == SelectedExpense.BudgetCategoryId));

            // Matching is by ID only; when the entry has no category or an unknown one, a
            // selection that changes to null makes OnSelectedBudgetCategoryChanged clear the
            // entry's category ID and name as well.
            SelectedBudgetCategory = match;

            if (match != null)
            {
                SelectedExpense.BudgetCategoryId = match.BudgetCategoryId;
                SelectedExpense.CategoryName = match.Name;
            }
        }
        else
        {
            SelectedBudgetCategory = null;
        }


        // Order matters: options are built before the selected option is matched against them, and
        // the fund is synced from the entry before a new entry with no BudgetExpenseId receives
        // the default fund.
        BuildCategoryOptions();
        SyncSelectedCategoryOption();
        SyncSelectedFund();
        if (string.IsNullOrWhiteSpace(SelectedExpense?.BudgetExpenseId)) ApplyDefaultFund();
        RaiseCommandStates();
    }

    /// <summary>
    /// Controls SaveExpenseCommand: every extra allocation needs a category and a positive amount.
    /// The primary amount is not checked here; SaveExpenseAsync rejects amounts of zero or less
    /// with a warning.
    /// </summary>
    private bool CanSave()
    {
        if (SelectedExpense == null) return false;
        if (string.IsNullOrWhiteSpace(SelectedExpense.BudgetCategoryId) || SelectedBankAccount == null) return false;
        return AdditionalAllocations.All(item => item.SelectedCategory != null && item.Amount > 0);
    }

    /// <summary>
    /// In Details mode rows pass through unchanged. Otherwise rows are grouped by
    /// ExpenseTransactionId, falling back to BudgetExpenseId when it is null, so rows without a
    /// transaction stay single.
    /// </summary>
    private IEnumerable<BudgetExpenseEntity> RowsForDisplay(IEnumerable<BudgetExpenseEntity> source)
    {
        var rows = source.ToList();
        if (ShowAllocationDetails) return rows;

        // Current and future saves/edits write one row per allocation with a shared transaction ID.
        // Collapsed mode presents that payment once while this MVVM choice preserves full audit rows
        // in Details mode. The one-to-one fallback supports legacy or partially synchronized records.
        return rows.GroupBy(item => item.ExpenseTransactionId ?? item.BudgetExpenseId, StringComparer.Ordinal)
            .Select(group =>
            {
                // Ordinal ordering by BudgetExpenseId makes the first row deterministic; it
                // supplies the summary's shared fields and ID, which OnSelectedExpenseChanged uses
                // to find the real row. Example: rows a (30, cleared) and b (20, not cleared) give
                // a summary of 50, Cleared false, CategoryName 2 allocations. FundName is kept
                // only when all fund names agree ignoring case.
                var operative = group.OrderBy(item => item.BudgetExpenseId, StringComparer.Ordinal).ToList();
                var first = operative[0];
                if (operative.Count == 1) return first;
                return new BudgetExpenseEntity
                {
                    BudgetExpenseId = first.BudgetExpenseId,
                    ExpenseTransactionId = first.ExpenseTransactionId,
                    OrganizationId = first.OrganizationId,
                    BudgetCategoryId = first.BudgetCategoryId,
                    FundId = first.FundId,
                    Vendor = first.Vendor,
                    Amount = operative.Sum(item => item.Amount),
                    Description = first.Description,
                    Memo = first.Memo,
                    DateOccurred = first.DateOccurred,
                    Cleared = operative.All(item => item.Cleared),
                    BankAccountId = first.BankAccountId,
                    BankAccountName = first.BankAccountName,
                    CategoryName = $"{operative.Count} allocations",
                    FundName = operative.Select(item => item.FundName).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1
                        ? first.FundName : "Multiple funds",
                    IsTransactionSummary = true, AllocationCount = operative.Count,
                    ApprovalStatus = first.ApprovalStatus,
                    ReceiptUri = first.ReceiptUri, ReceiptDescription = first.ReceiptDescription,
                    ExpenseVendorId = first.ExpenseVendorId
                };
            });
    }

    /// <summary>
    /// Delete is enabled only for a saved row, one with a BudgetExpenseId.
    /// </summary>
    private bool CanDelete()
    {
        return !string.IsNullOrWhiteSpace(SelectedExpense?.BudgetExpenseId);
    }

    // ---- UI state helpers
    private void RaiseCommandStates()
    {
        // Re-evaluates CanSave and CanDelete; called after selection, category, fund, bank account
        // or allocation changes.
        SaveExpenseCommand?.NotifyCanExecuteChanged();
        DeleteExpenseCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Matches the entry to an option by category ID first, then by trimmed name ignoring case, so
    /// an entry with CategoryName " rent " but no ID selects the Rent option. No match or no
    /// options leaves no option selected.
    /// </summary>
    private void SyncSelectedCategoryOption()
    {
        if (SelectedExpense == null || CategoryOptions == null || CategoryOptions.Count == 0)
        {
            SelectedCategoryOption = null;
            return;
        }

        ExpenseCategoryOption? match = null;

        // 1) Try by ID
        if (!string.IsNullOrWhiteSpace(SelectedExpense.BudgetCategoryId))
        {
            match = CategoryOptions.FirstOrDefault(o =>
                o.BudgetCategoryId == SelectedExpense.BudgetCategoryId);
        }

        // 2) If no ID match, try by name
        if (match == null)
        {
            var name = (SelectedExpense.CategoryName ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(name))
            {
                match = CategoryOptions.FirstOrDefault(o =>
                    string.Equals(o.RawCategory.Trim(), name, StringComparison.OrdinalIgnoreCase));
            }
        }

        SelectedCategoryOption = match;
    }

    /// <summary>
    /// Resets the entry form for a new expense.
    /// </summary>
    [RelayCommand]
    private void ClearForNew()
    {
        // Assigning a new entity runs OnSelectedExpenseChanged, which re-syncs the pickers and
        // clears the extra allocations for an entry with no transaction ID. ApplyDefaultFund must
        // run last because the fund sync for an entry without FundId sets the fund to null.
        SelectedExpense = new BudgetExpenseEntity
        {
            DateOccurred = DateTime.Today,
            // Always have an OrganizationId to start, otherwise the OrganizationID can end up being blank
            OrganizationId = _currentOrgId ?? "1",
            BankAccountId = SelectedBankAccount?.BankAccountId
        };
        SelectedBudgetCategory = null;
        SelectedVendor = null;
        AdditionalAllocations.Clear(); NotifyAllocationTotals();

        ApplyDefaultFund();
        RaiseCommandStates();
    }


    /// <summary>
    /// Transitioned clear for the button on mobile (Clear button also collapses view)
    /// </summary>
    [RelayCommand]
    private void ClearEntry()
    {
        // Same reset as ClearForNew, plus collapsing the form.
        ClearForNew();
        IsExpanded = false;
        ButtonImage = "chevron_up.png";
    }

    /// <summary>
    /// Applies the organization's saved default fund to a new entry when it still exists
    /// in the current fund collection. A missing default deliberately leaves selection empty.
    /// </summary>
    internal void ApplyDefaultFund(string? defaultFundId = null)
    {
        // A non-null argument replaces the stored default, even an empty string, which then
        // selects no fund; null keeps the stored value.
        if (defaultFundId != null) _defaultFundId = defaultFundId;
        SelectedFund = string.IsNullOrWhiteSpace(_defaultFundId) ? null : Funds.FirstOrDefault(fund => fund.FundId == _defaultFundId);
    }

    /// <summary>
    /// Load all expenses from the database
    /// </summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        // If the recovery list was loaded for another organization or member it is reset before
        // anything else. The order after it matters: access, then reference data (needed by the
        // category name sync and the form reset), then expenses, names, vendors, the form reset
        // and the display rows. Exceptions are not caught here and reach the calling command.
        if (_approvalRecoveryOrganization != _currentOrgId || _approvalRecoveryMember != _authService?.GetCurrentMemberId()) ResetApprovalRecovery();
        IsBusy = true;
        BusyText = "Loading Expenses...";
        try
        {
            await Access.RefreshAsync(_currentOrgId);
            await RefreshBudgetCategoriesAsync();

            // Expenses is cleared and refilled in place, so bindings to the collection instance
            // stay valid.
            Expenses.Clear();

            var expenses = await _expensesService.LoadExpensesAsync(_currentOrgId);
            foreach (var e in expenses)
            {
                Expenses.Add(e);
            }
            // Aligns each loaded row's category name with the current category list.
            await SyncExpenseCategoryNamesAsync(persist: false);

            Vendors = _accountingControls == null || string.IsNullOrWhiteSpace(_currentOrgId) ? new() :
                new ObservableCollection<ExpenseVendorEntity>(await _accountingControls.LoadVendorsAsync(_currentOrgId));

            ClearForNew();
            // Display rows are rebuilt from all expenses here; the search query is applied again
            // only when ApplyFilter runs from the query or details-mode change handlers.
            FilteredExpenses = new ObservableCollection<BudgetExpenseEntity>(RowsForDisplay(Expenses));
            // Every load resets sorting to date, newest first.
            _currentSortColumn = nameof(BudgetExpenseEntity.DateOccurred);
            _currentSortAscending = false; // newest first
            ApplySort();

            // Only on the first load, phones start with the form collapsed.
            if (!_hasInitialized)
            {
                if (DeviceInfo.Idiom == DeviceIdiom.Phone)
                {
                    IsExpanded = false;
                    ButtonImage = IsExpanded ? "chevron_down.png" : "chevron_up.png";
                }
                _hasInitialized = true;
            }
        }
        finally
        {
            // This finally clears IsBusy even when LoadAsync runs inside another command that set
            // it.
            IsBusy = false;
            BusyText = "Processing...";
        }
    }

    // Toggles the visibility of the ViewModel properties
    [RelayCommand]
    public void ToggleVisibility()
    {
        // Flips the form and keeps ButtonImage in step.
        IsExpanded = !IsExpanded;
        ButtonImage = IsExpanded ? "chevron_down.png" : "chevron_up.png";
    }

    /// <summary>
    /// Expands or collapses the evidence and approval details.
    /// </summary>
    [RelayCommand]
    private void ToggleEvidenceAndApproval() =>
        IsEvidenceAndApprovalExpanded = !IsEvidenceAndApprovalExpanded;

    /// <summary>
    /// Overwrites each row's CategoryName with the current name of its category ID, using ordinal
    /// comparison; rows without an ID or with an unknown ID keep their name. ToDictionary throws if
    /// two categories share an ID.
    /// </summary>
    private async Task SyncExpenseCategoryNamesAsync(bool persist)
    {
        if (BudgetCategories.Count == 0 || Expenses.Count == 0) return;

        var categoryNames = BudgetCategories.ToDictionary(
            category => category.BudgetCategoryId,
            category => category.Name ?? string.Empty);
        foreach (var record in Expenses)
        {
            if (!string.IsNullOrWhiteSpace(record.BudgetCategoryId) &&
                categoryNames.TryGetValue(record.BudgetCategoryId, out var correctName) &&
                !string.Equals(record.CategoryName, correctName, StringComparison.Ordinal))
                record.CategoryName = correctName;
        }

    }

    /// <summary>
    /// Validates the form, then writes bank account, fund and organization into SelectedExpense
    /// before building the transaction.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveExpenseAsync()
    {
        if (!Access.RequireEdit(OperationStatus, "save expense changes")) return;
        if (SelectedExpense == null) return;
        // Checks run in order category, amount, bank account; only the category failure sets
        // CategoryError.
        if (SelectedBudgetCategory == null || string.IsNullOrWhiteSpace(SelectedExpense.BudgetCategoryId))
        {
            CategoryError = "Select an expense category.";
            OperationStatus.ShowWarning("Correct the highlighted expense field before saving.");
            return;
        }
        if (SelectedExpense.Amount <= 0)
        {
            OperationStatus.ShowWarning("Enter an expense amount greater than zero."); return;
        }
        if (SelectedBankAccount == null) { OperationStatus.ShowWarning("Select the bank account used for this expense."); return; }

        CategoryError = string.Empty;
        SelectedExpense.BankAccountId = SelectedBankAccount?.BankAccountId;
        SelectedExpense.FundId = SelectedFund?.FundId;
        if (!string.IsNullOrWhiteSpace(_currentOrgId)) SelectedExpense.OrganizationId = _currentOrgId;

        IsBusy = true;
        BusyText = string.IsNullOrWhiteSpace(SelectedExpense.BudgetExpenseId)
            ? "Adding Expense..."
            : "Updating Expense...";
        OperationStatus.Begin(BusyText);

        try
        {
            using var mutation = Access.BeginMutation();
            // The entry itself is the first allocation; extra rows follow in display order. Rows
            // already saved carry their BudgetExpenseId, rows added with AddAllocation pass null.
            var allocations = new List<ExpenseAllocationDraft>
            {
                new(SelectedExpense.BudgetExpenseId, SelectedExpense.BudgetCategoryId, SelectedFund?.FundId,
                    SelectedExpense.Amount, SelectedExpense.IsDesignated, SelectedExpense.Memo)
            };
            allocations.AddRange(AdditionalAllocations.Select(item => new ExpenseAllocationDraft(
                item.BudgetExpenseId, item.SelectedCategory!.BudgetCategoryId, item.SelectedFund?.FundId,
                item.Amount, item.IsDesignated, item.AllocationMemo)));
            var paidFrom = SelectedBankAccount!;
            // The vendor ID is sent only if the picked vendor's name still equals the typed vendor
            // ignoring case; editing the text after picking sends a free-text vendor without an
            // ID.
            await _expensesService.SaveTransactionAsync(new ExpenseTransactionDraft(
                SelectedExpense.ExpenseTransactionId, SelectedExpense.OrganizationId!, paidFrom.BankAccountId,
                SelectedExpense.DateOccurred, SelectedExpense.Vendor, SelectedExpense.Description, SelectedExpense.Memo,
                SelectedExpense.Cleared, allocations, SelectedExpense.ReceiptUri, SelectedExpense.ReceiptDescription,
                SelectedVendor != null && string.Equals(SelectedVendor.Name, SelectedExpense.Vendor, StringComparison.OrdinalIgnoreCase)
                    ? SelectedVendor.ExpenseVendorId : null));

            // LoadAsync resets the form through ClearForNew. Example: a primary row plus two extra
            // allocations reports Payment saved with 3 allocations.
            await LoadAsync();
            OperationStatus.Complete($"Payment saved with {allocations.Count} allocation{(allocations.Count == 1 ? string.Empty : "s")}. Synchronization is queued.");
        }
        catch (Exception ex)
        {
            _organizationLoads.ReportFailure(ex, OperationStatus, "saving an expense", "The expense was not saved. Review the entry and try again.");
        }
        finally
        {
            IsBusy = false;
            BusyText = "Processing...";
        }
    }

    /// <summary>
    /// Saves the picked vendor, or a new one named after the typed vendor text, then reloads the
    /// vendor list and reselects the entry with the saved object's ExpenseVendorId.
    /// </summary>
    [RelayCommand] private async Task SaveVendorAsync()
    {
        if (_accountingControls == null || string.IsNullOrWhiteSpace(_currentOrgId) || !Access.RequireEdit(OperationStatus, "save a vendor")) return;
        try
        {
            var vendor = SelectedVendor ?? new ExpenseVendorEntity { OrganizationId = _currentOrgId!, Name = SelectedExpense.Vendor ?? string.Empty };
            using var mutation = Access.BeginMutation();
            await _accountingControls.SaveVendorAsync(vendor);
            var vendors = await _accountingControls.LoadVendorsAsync(_currentOrgId!);
            Vendors = new ObservableCollection<ExpenseVendorEntity>(vendors);
            SelectedVendor = Vendors.FirstOrDefault(item => item.ExpenseVendorId == vendor.ExpenseVendorId);
            OperationStatus.Complete("Vendor saved. Synchronization is queued.");
        }
        catch (Exception ex)
        {
            _organizationLoads.ReportFailure(ex, OperationStatus, "saving a vendor", "The vendor could not be saved.");
        }
    }
    /// <summary>
    /// Each approval command passes an operation taking organization, payment transaction ID,
    /// member and optional reason; the submit and approve lambdas ignore the reason.
    /// </summary>
    [RelayCommand] private Task SubmitForApprovalAsync() => RunApprovalOperationAsync("submit a payment for approval",
        "The complete payment was submitted for independent approval.",
        (org, payment, actor, _) => _accountingControls!.SubmitExpenseAsync(org, payment, actor));
    [RelayCommand] private Task ApproveExpenseAsync() => RunApprovalOperationAsync("approve a payment",
        "The complete payment was independently approved.",
        (org, payment, actor, _) => _accountingControls!.DecideExpenseAsync(org, payment, true, null, actor));
    /// <summary>
    /// Only rejection prompts for a reason, which is passed to DecideExpenseAsync with approval set
    /// to false.
    /// </summary>
    [RelayCommand] private Task RejectExpenseAsync() => RunApprovalOperationAsync("reject a payment",
        "The complete payment was rejected; the explanation is retained in its financial history.",
        (org, payment, actor, reason) => _accountingControls!.DecideExpenseAsync(org, payment, false, reason, actor), promptForReason: true);
    [RelayCommand] private Task SaveReceiptEvidenceAsync()
    {
        // Receipt values are captured when the command starts, so the saved evidence is what was
        // on the form then, not after any later edits.
        var receipt = SelectedExpense?.ReceiptUri;
        var description = SelectedExpense?.ReceiptDescription;
        return RunApprovalOperationAsync("save payment evidence",
            "Payment evidence was confirmed. Changed evidence invalidates earlier approval; resubmit the payment if needed.",
            (org, payment, _, _) => _accountingControls!.UpdateExpenseEvidenceAsync(org, payment, receipt, description));
    }

    /// <summary>
    /// Shared runner for approval and evidence changes on the selected payment's transaction. The
    /// organization, selection, payment ID and member are captured first; ContextStillCurrent and
    /// SelectionStillCurrent compare against them after awaits. Nothing is changed locally before
    /// the server call, and confirmed separates a failed operation from a failed refresh
    /// afterwards.
    /// </summary>
    private async Task RunApprovalOperationAsync(string action, string success,
        Func<string, string, string, string?, Task> operation, bool promptForReason = false)
    {
        if (IsBusy || IsApprovalRecoveryBusy || _accountingControls == null || string.IsNullOrWhiteSpace(_currentOrgId)
            || string.IsNullOrWhiteSpace(SelectedExpense?.ExpenseTransactionId)
            || !Access.RequireEdit(OperationStatus, action)) return;
        var org = _currentOrgId!;
        var selected = SelectedExpense;
        var payment = selected.ExpenseTransactionId!;
        var actor = _authService?.GetCurrentMemberId();
        if (string.IsNullOrWhiteSpace(actor))
        { OperationStatus.ShowWarning("Sign in before changing payment evidence or approval."); return; }
        var confirmed = false;
        IsBusy = true; BusyText = "Confirming complete payment...";
        OperationStatus.Begin("Confirming the complete payment online. No approval changes are saved optimistically.");

        try
        {
            string? reason = null;
            if (promptForReason)
            {
                // Without a current page no prompt can appear and the reason stays null; blank or
                // cancelled input ends the rejection with no change.
                reason = AppPage.Current == null
                    ? null
                    : await AppPage.Current.DisplayPromptAsync(
                        "Reject payment", "Reason (required, maximum 1,000 characters)",
                        "Reject", "Cancel");
                if (string.IsNullOrWhiteSpace(reason))
                {
                    if (SelectionStillCurrent())
                        OperationStatus.Complete("Rejection cancelled. No payment records changed.");
                    return;
                }
            }

            // Checked again after the prompt: a different selection means the request is not sent.
            if (!SelectionStillCurrent())
            {
                if (ContextStillCurrent())
                    OperationStatus.ShowWarning("The payment selection changed. No approval request was submitted; review the selected payment.");
                return;
            }
            // The mutation scope covers both the server operation and the reload.
            using (Access.BeginMutation())
            {
                await operation(org, payment, actor, reason);
                confirmed = true;
                // After a confirmed change with a changed selection the page is not reloaded, only
                // warned.
                if (!SelectionStillCurrent())
                {
                    if (ContextStillCurrent())
                        OperationStatus.ShowWarning("The change was confirmed for the original payment. The selection changed; refresh before continuing.");
                    return;
                }
                await LoadAsync();
                // The success message needs organization and member unchanged but not edit access.
                if (org == _currentOrgId && actor == _authService?.GetCurrentMemberId())
                    OperationStatus.Complete(success);
            }
        }
        catch (FinancialPostingPendingException ex)
        {
            // A pending posting means the request is saved for later confirmation; the warning
            // points to the recovery list instead of a resubmit.
            if (ContextStillCurrent())
                OperationStatus.ShowWarning(ex.Message + " Select Review saved operations on this page (or Sync now) to confirm the original request; do not submit a replacement.");
        }
        catch (Exception ex)
        {
            if (!ContextStillCurrent()) return;
            if (confirmed)
                OperationStatus.ShowWarning("The payment change was confirmed, but this page could not refresh. Reload the page; do not submit the change again.");
            else if (ex is InvalidOperationException)
                OperationStatus.ShowWarning(ex.Message);
            else _organizationLoads.ReportFailure(ex, OperationStatus, action, "The payment change was not confirmed. Review its saved posting status before retrying.");
        }
        finally
        {
            // Only the organization that started the operation releases IsBusy, so a load for a
            // newly selected organization keeps its busy state.
            if (org == _currentOrgId) { IsBusy = false; BusyText = "Processing..."; }
        }

        // Local functions read the captured values, so they compare the state at command start
        // with the state now.
        bool ContextStillCurrent() => org == _currentOrgId && actor == _authService?.GetCurrentMemberId() && Access.CanEdit;
        // ReferenceEquals treats a swap to another row object as a changed selection, even when it
        // represents the same payment.
        bool SelectionStillCurrent() => ContextStillCurrent() && ReferenceEquals(selected, SelectedExpense);
    }

    /// <summary>
    /// Only absolute https receipt links are opened; anything else, including a blank value, is
    /// ignored.
    /// </summary>
    [RelayCommand] private async Task OpenReceiptAsync()
    {
        if (Uri.TryCreate(SelectedExpense?.ReceiptUri, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
            await Launcher.Default.OpenAsync(uri);
    }
    /// <summary>
    /// New rows inherit the current fund and designated flag and get Owner, through which their
    /// amount and category edits update totals and Save.
    /// </summary>
    [RelayCommand] private void AddAllocation()
    {
        AdditionalAllocations.Add(new ExpenseAllocationRow { Owner = this, SelectedFund = SelectedFund, IsDesignated = SelectedExpense?.IsDesignated ?? false });
        NotifyAllocationTotals(); RaiseCommandStates();
    }
    /// <summary>
    /// A null argument is ignored; removal updates the total and Save availability.
    /// </summary>
    [RelayCommand] private void RemoveAllocation(ExpenseAllocationRow? allocation)
    {
        if (allocation == null) return;
        AdditionalAllocations.Remove(allocation); NotifyAllocationTotals(); RaiseCommandStates();
    }
    /// <summary>
    /// Rebuilds the extra rows for the selected entry from Expenses: every other row with the same
    /// transaction ID. The flag stops re-entry while rebuilding. Category or fund IDs not found in
    /// the current lists become null, and a missing category keeps Save disabled until one is
    /// chosen.
    /// </summary>
    private void LoadAdditionalAllocations(BudgetExpenseEntity selected)
    {
        if (_loadingAllocations) return;
        _loadingAllocations = true;
        try
        {
            AdditionalAllocations.Clear();
            // Entries without a transaction ID end with no extra rows; the finally still announces
            // the totals.
            if (selected == null || string.IsNullOrWhiteSpace(selected.ExpenseTransactionId)) return;
            foreach (var item in Expenses.Where(item => item.ExpenseTransactionId == selected.ExpenseTransactionId
                && item.BudgetExpenseId != selected.BudgetExpenseId))
                AdditionalAllocations.Add(new ExpenseAllocationRow { Owner = this, BudgetExpenseId = item.BudgetExpenseId,
                    SelectedCategory = BudgetCategories.FirstOrDefault(category => category.BudgetCategoryId == item.BudgetCategoryId),
                    SelectedFund = Funds.FirstOrDefault(fund => fund.FundId == item.FundId), Amount = item.Amount,
                    IsDesignated = item.IsDesignated, AllocationMemo = item.Memo ?? string.Empty });
        }
        finally { _loadingAllocations = false; NotifyAllocationTotals(); }
    }
    /// <summary>
    /// Announces both computed allocation properties; called after adding, removing, reloading or
    /// re-pricing extra rows.
    /// </summary>
    internal void NotifyAllocationTotals() { OnPropertyChanged(nameof(TransactionTotal)); OnPropertyChanged(nameof(HasAdditionalAllocations)); }

    public sealed partial class ExpenseAllocationRow : ObservableObject
    {
        /// <summary>
        /// Back reference set on creation; a row with no owner updates none of its owner's totals
        /// or commands.
        /// </summary>
        public ExpensesViewModel? Owner { get; init; }
        public string? BudgetExpenseId { get; init; }
        [ObservableProperty] private BudgetCategoryEntity? selectedCategory;
        [ObservableProperty] private FundEntity? selectedFund;
        [ObservableProperty] private decimal amount;
        [ObservableProperty] private bool isDesignated;
        [ObservableProperty] private string allocationMemo = string.Empty;
        /// <summary>
        /// A category change can toggle CanSave, which requires a category on every extra row.
        /// </summary>
        partial void OnSelectedCategoryChanged(BudgetCategoryEntity? value) => Owner?.RaiseCommandStates();
        /// <summary>
        /// Amount changes update TransactionTotal and CanSave, which requires each extra amount
        /// above zero.
        /// </summary>
        partial void OnAmountChanged(decimal value) { Owner?.NotifyAllocationTotals(); Owner?.RaiseCommandStates(); }
    }

    /// <summary>
    /// Asks for confirmation only when a dialog service was injected; otherwise deletes straight
    /// away. After the dialog the selection, organization and edit access must be unchanged, or
    /// nothing is deleted.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDelete))]
    private async Task DeleteExpenseAsync()
    {
        if (!Access.RequireEdit(OperationStatus, "delete an expense")) return;
        var expense = SelectedExpense;
        if (expense == null || string.IsNullOrWhiteSpace(expense.BudgetExpenseId)) return;
        var organizationId = _currentOrgId;
        IsBusy = true; BusyText = "Deleting Expense...";
        try
        {
            if (_confirmationDialogs != null && !await _confirmationDialogs.ConfirmAsync(
                    "Delete complete payment?", "Delete this complete payment and all of its allocations? Original records are retained for financial history.",
                    "Delete payment", "Cancel"))
                return;
            if (expense != SelectedExpense || organizationId != _currentOrgId || !Access.CanEdit)
            {
                OperationStatus.ShowWarning("The selection or access changed. No payment was deleted; review the selected payment again.");
                return;
            }

            using var mutation = Access.BeginMutation();
            // The selected row's BudgetExpenseId is passed; for a collapsed summary the selection
            // was already redirected to the transaction's first real row.
            await _expensesService.DeleteAsync(expense.BudgetExpenseId);
            await LoadAsync();
            OperationStatus.Complete("The complete payment was deleted on this device. Original records remain retained; synchronization is queued.");
        }
        catch (Exception ex)
        {
            _organizationLoads.ReportFailure(ex, OperationStatus, "deleting a complete payment", "The payment was not deleted. Review its clearing, approval or reconciliation status before retrying.");
        }
        finally
        {
            IsBusy = false;
            BusyText = "Processing...";
        }
    }

    /// <summary>
    /// Flips the cleared state of the given row, which must be saved and belong to the current
    /// organization. confirmed marks the server change, so a later reload failure is reported as
    /// such; reload and messages are skipped once the organization changes.
    /// </summary>
    [RelayCommand]
    public async Task ToggleExpenseClearedAsync(BudgetExpenseEntity expense)
    {
        if (IsBusy || !Access.RequireEdit(OperationStatus, "change a payment's cleared status")) return;
        if (expense == null || string.IsNullOrWhiteSpace(expense.BudgetExpenseId)) return;
        var organizationId = _currentOrgId;
        if (string.IsNullOrWhiteSpace(organizationId) || expense.OrganizationId != organizationId) return;
        var cleared = !expense.Cleared;
        IsBusy = true; BusyText = "Confirming complete payment clearing...";
        var confirmed = false;
        try
        {
            using var mutation = Access.BeginMutation();
            await _expensesService.SetClearedAsync(expense.BudgetExpenseId, cleared);
            confirmed = true;
            if (_currentOrgId != organizationId) return;
            await LoadAsync();
            OperationStatus.Complete(cleared
                ? "The complete payment is confirmed cleared by the server. All fund allocations were updated together."
                : "The complete payment is confirmed uncleared by the server.");
        }
        catch (FinancialPostingPendingException ex)
        {
            // A pending posting reports only the service's message.
            if (_currentOrgId == organizationId)
                OperationStatus.ShowWarning(ex.Message);
        }
        catch (Exception ex)
        {
            if (_currentOrgId == organizationId) _organizationLoads.ReportFailure(ex, OperationStatus,
                    "updating the complete payment's cleared status",
                    confirmed
                        ? "Payment clearing is confirmed, but the expense list could not refresh. Reload or synchronize to see its saved status; do not repeat the operation."
                        : "The cleared status was not confirmed. Synchronize and review pending financial postings before retrying.");
        }
        finally
        {
            // Unlike the approval commands, this finally clears IsBusy whatever organization is
            // current.
            IsBusy = false;
            BusyText = "Processing...";
        }
    }

    /// <summary>
    /// Sorts the current display rows by the chosen column; unknown names fall back to
    /// BudgetExpenseId. Keys are boxed, so comparisons use the default comparer for the boxed
    /// values, with null keys first when ascending.
    /// </summary>
    private void ApplySort()
    {
        if (string.IsNullOrWhiteSpace(_currentSortColumn)) return;

        Func<BudgetExpenseEntity, object?> keySelector = _currentSortColumn switch
        {
            nameof(BudgetExpenseEntity.CategoryName) => i => i.CategoryName,
            nameof(BudgetExpenseEntity.FundName) => i => i.FundName,
            nameof(BudgetExpenseEntity.Vendor) => i => i.Vendor,
            nameof(BudgetExpenseEntity.Description) => i => i.Description,
            nameof(BudgetExpenseEntity.Memo) => i => i.Memo,
            nameof(BudgetExpenseEntity.Amount) => i => i.Amount,
            nameof(BudgetExpenseEntity.DateOccurred) => i => i.DateOccurred,
            nameof(BudgetExpenseEntity.Cleared) => i => i.Cleared,
            nameof(BudgetExpenseEntity.BankAccountName) => i => i.BankAccountName,
            _ => i => i.BudgetExpenseId // fallback
        };

        var sorted = _currentSortAscending
            ? FilteredExpenses.OrderBy(keySelector).ToList()
            : FilteredExpenses.OrderByDescending(keySelector).ToList();

        FilteredExpenses = new ObservableCollection<BudgetExpenseEntity>(sorted);
    }

    /// <summary>
    /// Selecting the current column again flips direction; a new column starts ascending. Example:
    /// Amount, Amount, Vendor gives amount ascending, amount descending, vendor ascending.
    /// </summary>
    [RelayCommand]
    public void Sort(string column)
    {
        if (string.IsNullOrWhiteSpace(column))
            return;

        if (_currentSortColumn == column)
        {
            _currentSortAscending = !_currentSortAscending;
        }
        else
        {
            _currentSortColumn = column;
            _currentSortAscending = true;
        }

        ApplySort();
    }

    /// <summary>
    /// Clears recovery state at once so no row of the old organization stays actionable, then hands
    /// the load to the task runner, whose delegate sets the new organization, resets recovery again
    /// and reloads.
    /// </summary>
    public void Receive(SelectedOrganizationChangedMessage message)
    {
        ResetApprovalRecovery();
        _organizationLoads.Run(message.OrganizationId, async (organizationId, _) =>
        {
            _currentOrgId = organizationId;
            ResetApprovalRecovery(); await LoadAsync();
        }, OperationStatus, "loading expenses after an organization change", "Expenses could not be loaded for the selected organization.");
    }

    partial void OnSelectedBankAccountChanged(BankAccountEntity? value)
    {
        // Keeps the entry's BankAccountId in step with the picker.
        if (SelectedExpense != null) SelectedExpense.BankAccountId = value?.BankAccountId;
        RaiseCommandStates();
    }
    /// <summary>
    /// Selecting a collapsed summary re-selects the transaction's first real row by ordinal
    /// BudgetExpenseId, the row the summary was built from; that nested assignment runs this
    /// handler for the real row, so the return skips the rest for the clone. If no real row exists,
    /// the summary itself stays selected.
    /// </summary>
    partial void OnSelectedExpenseChanged(BudgetExpenseEntity value)
    {
        // The persistent summary is collection-owned; its clone only supports edit UI.
        if (value?.IsTransactionSummary == true)
        {
            var actual = Expenses.Where(item => item.ExpenseTransactionId == value.ExpenseTransactionId)
                .OrderBy(item => item.BudgetExpenseId, StringComparer.Ordinal).FirstOrDefault();
            if (actual != null) { SelectedExpense = actual; return; }
        }

        // A null selection clears the pickers and refreshes Save and Delete.
        if (value == null)
        {
            SelectedBudgetCategory = null; SelectedCategoryOption = null;
            SelectedFund = null; RaiseCommandStates(); return;
        }

        // Recover the selected category against the canonical category collection.
        if (!string.IsNullOrWhiteSpace(value.BankAccountId))
            SelectedBankAccount = BankAccounts.FirstOrDefault(account => account.BankAccountId == value.BankAccountId) ?? SelectedBankAccount;
        // An unknown bank account ID keeps the current account; the category is matched by ID
        // only.
        if (BudgetCategories.Count == 0)
        {
            SelectedBudgetCategory = null;
        }
        else
        {
            var match = BudgetCategories.FirstOrDefault(c => c.BudgetCategoryId == value.BudgetCategoryId);
            SelectedBudgetCategory = match;
        }
        // Option and fund follow the category and the entry's FundId.
        SyncSelectedCategoryOption();
        SyncSelectedFund();
        // Vendor is matched by ID when the entry has one, otherwise by name ignoring case.
        SelectedVendor = string.IsNullOrWhiteSpace(value.ExpenseVendorId)
            ? Vendors.FirstOrDefault(item => string.Equals(item.Name, value.Vendor, StringComparison.OrdinalIgnoreCase))
            : Vendors.FirstOrDefault(item => item.ExpenseVendorId == value.ExpenseVendorId);
        LoadAdditionalAllocations(value);
        RaiseCommandStates();
        // Selecting any entry expands the form.
        if (!IsExpanded)
        {
            IsExpanded = true;
            ButtonImage = IsExpanded ? "chevron_down.png" : "chevron_up.png";
        }
    }
    /// <summary>
    /// Writes the picked category into the entry, or clears ID and name, then re-syncs the option.
    /// </summary>
    partial void OnSelectedBudgetCategoryChanged(BudgetCategoryEntity? value)
    {
        if (SelectedExpense == null) return;

        if (value == null)
        {
            SelectedExpense.BudgetCategoryId = null;
            SelectedExpense.CategoryName = string.Empty;
        }
        else
        {
            SelectedExpense.BudgetCategoryId = value.BudgetCategoryId;
            SelectedExpense.CategoryName = value.Name;
        }

        SyncSelectedCategoryOption(); // <- keep combo “current” in sync
        RaiseCommandStates();
    }


    partial void OnSelectedVendorChanged(ExpenseVendorEntity? value)
    {
        // A null vendor leaves the entry's typed vendor and ID as they are.
        if (SelectedExpense == null || value == null) return;
        SelectedExpense.ExpenseVendorId = value.ExpenseVendorId;
        SelectedExpense.Vendor = value.Name;
    }

    /// <summary>
    /// Writes fund ID and name into the entry; null clears both.
    /// </summary>
    partial void OnSelectedFundChanged(FundEntity? value)
    {
        if (SelectedExpense == null) return;

        SelectedExpense.FundId = value?.FundId;
        SelectedExpense.FundName = value?.Name ?? string.Empty;
        RaiseCommandStates();
    }

    /// <summary>
    /// Finds the entry's fund by FundId; blank or unknown IDs give no fund.
    /// </summary>
    private void SyncSelectedFund()
    {
        SelectedFund = SelectedExpense == null || string.IsNullOrWhiteSpace(SelectedExpense.FundId)
            ? null
            : Funds.FirstOrDefault(fund => fund.FundId == SelectedExpense.FundId);
    }

    partial void OnSearchQueryChanged(string value)
    {
        // Each query change reruns the full filter, collapse and sort.
        ApplyFilter();
    }

    partial void OnShowAllocationDetailsChanged(bool value)
    {
        ApplyFilter();
    }

    partial void OnIsEvidenceAndApprovalExpandedChanged(bool value) =>
        OnPropertyChanged(nameof(EvidenceAndApprovalToggleText));

    // Backing fields
    private readonly IExpenseApplicationService _expensesService;
    /// <summary>
    /// Optional services; each feature that needs one checks for null first or falls back.
    /// </summary>
    private readonly FinancialAccountingControlService? _accountingControls;
    private readonly AuthService? _authService;
    private readonly LatestOrganizationTaskRunner _organizationLoads;
    private readonly IConfirmationDialogService? _confirmationDialogs;
    private readonly IFinancialPostingService? _financialPosting;
    /// <summary>
    /// Set by the constructor and by organization change messages; read by loads, saves and scope
    /// checks.
    /// </summary>
    private string? _currentOrgId;
    /// <summary>
    /// Limits the phone collapse to the first load.
    /// </summary>
    private bool _hasInitialized;
    /// <summary>
    /// Default fund from reference data, applied to new entries.
    /// </summary>
    private string? _defaultFundId;
    /// <summary>
    /// Re-entry guard for LoadAdditionalAllocations.
    /// </summary>
    private bool _loadingAllocations;
    /// <summary>
    /// No column until the first load sets date, newest first.
    /// </summary>
    private string? _currentSortColumn;
    private bool _currentSortAscending = true;
    /// <summary>
    /// Form starts expanded with the matching chevron_down image.
    /// </summary>
    private bool _isExpanded = true;
    private string _buttonImage = "chevron_down.png";
    private ObservableCollection<ExpenseCategoryOption> _categoryOptions = new();

    // Local bits
    private ExpenseCategoryOption? _selectedCategoryOption;

    /// <summary>
    /// Picker entry for a budget category; SyncSelectedCategoryOption matches on BudgetCategoryId
    /// first and RawCategory second.
    /// </summary>
    public class ExpenseCategoryOption
    {
        public string Display { get; set; } = string.Empty;  // Display name
        public string RawCategory { get; set; } = string.Empty;    // name used for search
        /// <summary>
        /// When blank, selecting the option leaves the entry's category unchanged.
        /// </summary>
        public string? BudgetCategoryId { get; set; }
    }
}
