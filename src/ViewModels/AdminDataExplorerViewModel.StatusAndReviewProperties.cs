/*
 * Holds the admin data explorer's observable state for reviewing a whole receipt or payment
 * conflict group, plus the status, diagnostics, health and admin user directory fields the view
 * binds to. The generated properties store values, while the computed properties recompute on
 * every read from FinancialGroupReview, the busy and unconfirmed flags, Access.CanEdit and the
 * selection state of Conflicts. A pending saved request switches the summary, button labels and
 * guidance from a local-versus-Firebase comparison to recovery wording.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CharitySync.ViewModels;

public partial class AdminDataExplorerViewModel : ObservableObject
{
    [ObservableProperty]
    public partial string AcceptSelectedConflictText { get; set; }

    [ObservableProperty]
    public partial string RetrySelectedConflictText { get; set; }

    [ObservableProperty]
    public partial FinancialConflictGroupReview? FinancialGroupReview { get; set; }

    [ObservableProperty]
    public partial bool IsFinancialGroupBusy { get; set; }

    [ObservableProperty]
    public partial bool IsFinancialGroupRequestUnconfirmed { get; set; }

    /// <summary>
    /// True when the unconfirmed flag is set or the review reports a pending local command; with no
    /// review and the flag clear it is false.
    /// </summary>
    private bool HasPendingFinancialGroupRequest => IsFinancialGroupRequestUnconfirmed || (FinancialGroupReview?.HasPendingLocalCommand ?? false);
    public bool IsFinancialGroupReviewVisible => FinancialGroupReview is not null;
    public bool CanCloseFinancialGroupReview => !IsFinancialGroupBusy;
    /// <summary>
    /// Needs exactly one selected conflict, and it must come from a receipt or payment table. Two
    /// selected financial conflicts give false because the count check fails.
    /// </summary>
    public bool CanReviewFinancialGroup => _financialGroupConflicts is not null
        && !IsFinancialGroupBusy
        && Access.CanEdit
        && Conflicts.Count(item => item.IsSelected) == 1
        && Conflicts.Any(item => item.IsSelected && ReceiptAndPaymentConflictTables.Contains(item.TableName));

    /// <summary>
    /// Unlike CanReviewFinancialGroup, this ties the selection to the conflict that opened the
    /// review. Selecting a different conflict disables both group actions while the review stays
    /// visible.
    /// </summary>
    private bool HasCurrentFinancialGroupSelection => FinancialGroupReview is not null
        && !IsFinancialGroupBusy
        && Access.CanEdit
        && Conflicts.Count(item => item.IsSelected) == 1
        && Conflicts.Any(item => item.IsSelected && item.ConflictId == _reviewedFinancialConflictId);
    /// <summary>
    /// Choosing Firebase is blocked while a saved request awaits confirmation, so it cannot
    /// override a request that may already have been sent.
    /// </summary>
    public bool CanAcceptServerFinancialGroup => HasCurrentFinancialGroupSelection && !HasPendingFinancialGroupRequest;
    /// <summary>
    /// The null-forgiving access holds because HasCurrentFinancialGroupSelection already requires a
    /// non-null review. A pending request does not block this action; the local choice then retries
    /// the saved request.
    /// </summary>
    public bool CanAcceptLocalFinancialGroup => HasCurrentFinancialGroupSelection && FinancialGroupReview!.CanUseLocal;
    /// <summary>
    /// Totals use C2, which formats with the current culture's currency, so 150 prints with two
    /// decimals and the local currency symbol.
    /// </summary>
    public string FinancialGroupSummaryText => FinancialGroupReview is null
        ? string.Empty
        : HasPendingFinancialGroupRequest
            ? $"{FinancialGroupReview.Kind}: {FinancialGroupReview.GroupId}\nOrganization: {FinancialGroupReview.OrganizationId}\nSaved request recovery only: {FinancialGroupReview.LocalTotal:C2} across {FinancialGroupReview.LocalAllocationCount} previously confirmed allocation(s). This is not a current Firebase balance or a new choice."
            : $"{FinancialGroupReview.Kind}: {FinancialGroupReview.GroupId}\nOrganization: {FinancialGroupReview.OrganizationId}\nLocal: {FinancialGroupReview.LocalTotal:C2} across {FinancialGroupReview.LocalAllocationCount} allocation(s). Firebase: {FinancialGroupReview.ServerTotal:C2} across {FinancialGroupReview.ServerAllocationCount} allocation(s).";
    /// <summary>
    /// Blank guidance or differences are dropped before joining, so there is no empty line, and the
    /// result is empty when both are blank.
    /// </summary>
    public string FinancialGroupDifferencesText => FinancialGroupReview is null
        ? string.Empty
        : string.Join(Environment.NewLine, new[]
        {
            FinancialGroupReview.MembershipGuidance,
            FinancialGroupReview.DifferencesDisplay
        }.Where(text => !string.IsNullOrWhiteSpace(text)));
    public string FinancialGroupBaselineText => FinancialGroupReview?.BaselineSummary ?? string.Empty;
    /// <summary>
    /// Kind is lower-cased inside the label, so a Kind of "Receipt" gives "Use Firebase for whole
    /// receipt".
    /// </summary>
    public string AcceptServerFinancialGroupText => FinancialGroupReview is null
        ? "Use Firebase for whole receipt or payment"
        : "Use Firebase for whole " + FinancialGroupReview.Kind.ToLowerInvariant();
    public string AcceptLocalFinancialGroupText => FinancialGroupReview is null
        ? "Use local for whole receipt or payment"
        : HasPendingFinancialGroupRequest
            ? "Confirm saved local request"
            : "Use local for whole " + FinancialGroupReview.Kind.ToLowerInvariant();
    /// <summary>
    /// While a request is pending, the fixed recovery text replaces the review's own guidance. With
    /// no review and nothing pending, the result is empty.
    /// </summary>
    public string FinancialGroupLocalChoiceGuidance => HasPendingFinancialGroupRequest
        ? "A saved whole-group request needs confirmation. Use local retries that exact saved request, not new edits. Keeping both and closing cannot cancel a request already sent."
        : FinancialGroupReview?.LocalChoiceGuidance ?? string.Empty;

    [ObservableProperty]
    public partial string StatusMessage { get; set; }

    [ObservableProperty]
    public partial string DiagnosticsSummary { get; set; }

    [ObservableProperty]
    public partial string DiagnosticsLogPath { get; set; }

    [ObservableProperty]
    public partial string DiagnosticsStatus { get; set; }

    [ObservableProperty]
    public partial string HealthOverallText { get; set; }

    [ObservableProperty]
    public partial string HealthCapturedText { get; set; }

    [ObservableProperty]
    public partial string HealthAttentionText { get; set; }

    [ObservableProperty]
    public partial string HealthCriticalText { get; set; }

    [ObservableProperty]
    public partial string HealthStatus { get; set; }

    [ObservableProperty]
    public partial string IncidentReference { get; set; }

    [ObservableProperty]
    public partial ObservableCollection<AdminUserDirectoryItem> AdminUsers { get; set; }

    [ObservableProperty]
    public partial string AdminUserDirectoryStatus { get; set; }

    [ObservableProperty]
    public partial string AdminUserCountText { get; set; }

    [ObservableProperty]
    public partial string AdminUserApprovedText { get; set; }

    [ObservableProperty]
    public partial string AdminUserPendingText { get; set; }

    [ObservableProperty]
    public partial string AdminUserAttentionText { get; set; }

    [ObservableProperty]
    public partial string AdminUserAdminText { get; set; }

    [ObservableProperty]
    public partial string AdminAccountActionStatus { get; set; }

    public bool CanManageSelectedAdminUser => Access.CanEdit && SelectedAdminUser is not null;
    /// <summary>
    /// Repair also requires the selected user to have an email, on top of edit access and a
    /// selection.
    /// </summary>
    public bool CanRepairSelectedAdminUser => CanManageSelectedAdminUser && SelectedAdminUser!.HasEmail;
    /// <summary>
    /// A null selection compares unequal to true, so the label defaults to the grant wording.
    /// </summary>
    public string ApplicationAdminActionText => SelectedAdminUser?.IsApplicationAdmin == true ? "Remove Application Administrator" : "Grant Application Administrator";
}
