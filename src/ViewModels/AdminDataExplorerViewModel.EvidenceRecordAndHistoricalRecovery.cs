using System.Buffers;
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Repositories;
using CharitySync.Services;
using CharitySync.Views;
using CharitySync.Views.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
#if WINDOWS
using MauiApplication = Microsoft.Maui.Controls.Application;
#endif

namespace CharitySync.ViewModels;
public partial class AdminDataExplorerViewModel : ObservableObject
{
    [RelayCommand]
    private async Task RecordFinancialEvidenceReviewAsync()
    {
        if (IsFinancialGroupBusy || !Access.RequireEdit(OperationStatus, "record an administrator evidence review")) return;
        var review = FinancialEvidenceReview;
        if (review is null || _financialGroupConflicts is null || !HasCurrentFinancialEvidenceSelection)
        {
            StatusMessage = "Review the selected receipt or payment's evidence before recording a review note.";
            return;
        }
        var sourceReferences = FinancialEvidenceSourceReferences.Trim();
        var reason = FinancialEvidenceReviewReason.Trim();
        if (sourceReferences.Length < 1 || sourceReferences.Length > 2000 ||
            FinancialEvidenceSourceReferences.Length > 2000 ||
            reason.Length < 1 || reason.Length > 1000 || FinancialEvidenceReviewReason.Length > 1000)
        {
            StatusMessage = "Enter source references of at most 2,000 characters and a review reason of at most 1,000 characters.";
            return;
        }
        var conflictId = review.ConflictId;
        var reviewGeneration = _financialGroupReviewGeneration;
        var organizationId = (AppPage.Current as AppShell)?.SelectedOrganization?.OrganizationId;
        var memberId = _financialEvidenceReviewMember;
        if (!HistoricalRecoveryScopeCurrent(organizationId, memberId, reviewGeneration, conflictId) ||
            organizationId is not null && organizationId != review.OrganizationId)
        {
            ClearFinancialGroupReview();
            StatusMessage = "The signed-in member, organization or selection changed. Review the evidence again.";
            return;
        }
        IsFinancialGroupBusy = true;
        try
        {
            if (!await _confirmationDialogs.ConfirmAsync("Record evidence review only?",
                    "Save a non-restorable review audit on this device only. Source references are reviewer-supplied notes, not verified originals or proof of acceptance. No transaction, retry, settlement or bank reconciliation will occur. Requests, drafts, queues and conflicts remain unchanged and unresolved." +
                    $"\n\nSource references: {sourceReferences}\n\nReview reason: {reason}",
                    "Record review note", "Keep unchanged"))
                return;
            if (!ReferenceEquals(review, FinancialEvidenceReview) || sourceReferences != FinancialEvidenceSourceReferences.Trim() ||
                reason != FinancialEvidenceReviewReason.Trim() ||
                !HistoricalRecoveryScopeCurrent(organizationId, memberId, reviewGeneration, conflictId) ||
                !HasCurrentFinancialEvidenceSelection)
                return;
            using (Access.BeginMutation())
            {
                await _financialGroupConflicts.RecordEvidenceReviewAsync(review, sourceReferences, reason);
                if (!HistoricalRecoveryScopeCurrent(organizationId, memberId, reviewGeneration, conflictId))
                    return;
                ClearFinancialGroupReview();
                StatusMessage = "The administrator evidence review note was recorded on this device. Source references are not verified originals. Requests, drafts, queues and conflicts remain unchanged and unresolved; no financial operation or bank reconciliation was performed.";
            }
        }
        catch (Exception ex)
        {
            if (!HistoricalRecoveryScopeCurrent(organizationId, memberId, reviewGeneration, conflictId))
                return;
            ClearFinancialGroupReview();
            StatusMessage = $"The evidence review note could not be recorded: {GetRootErrorMessage(ex)} Original evidence remains retained; review again before recording.";
        }
        finally { IsFinancialGroupBusy = false; }
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasHistoricalFinancialRecoveryReview)), NotifyPropertyChangedFor(nameof(CanRestoreHistoricalFinancialRecords))]
    private FinancialHistoricalRecoveryReview? historicalFinancialRecoveryReview;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanRestoreHistoricalFinancialRecords))]
    private string historicalFinancialRecoveryReason = string.Empty;

    public void InvalidateFinancialRecoveryReviews()
        => ClearFinancialGroupReview();

    public bool HasHistoricalFinancialRecoveryReview => HistoricalFinancialRecoveryReview is not null;

    public bool CanReviewHistoricalFinancialRecovery => CanReviewFinancialGroup;

    /// <summary>Enabled only after a restorable review, with edit access, the reviewed
    /// conflict still selected and an audit reason.</summary>
    public bool CanRestoreHistoricalFinancialRecords =>
        (HistoricalFinancialRecoveryReview?.CanRestore ?? false) && !IsFinancialGroupBusy && Access.CanEdit &&
        HasCurrentHistoricalRecoverySelection && !string.IsNullOrWhiteSpace(HistoricalFinancialRecoveryReason) &&
        HistoricalFinancialRecoveryReason.Length <= 1000;

    private bool HasCurrentHistoricalRecoverySelection =>
        HistoricalFinancialRecoveryReview is not null &&
        Conflicts.Count(item => item.IsSelected) == 1 &&
        Conflicts.Any(item => item.IsSelected && item.ConflictId == _reviewedFinancialConflictId);

    private void ResetHistoricalFinancialRecovery()
    {
        HistoricalFinancialRecoveryReview = null;
        HistoricalFinancialRecoveryReason = string.Empty;
        _historicalRecoveryMember = null;
    }

    private bool HistoricalRecoveryScopeCurrent(string? organizationId, string? memberId, int generation, string? conflictId)
        => generation == _financialGroupReviewGeneration && Access.CanEdit &&
           memberId == _authService?.GetCurrentMemberId() &&
           organizationId == (AppPage.Current as AppShell)?.SelectedOrganization?.OrganizationId &&
           Conflicts.Count(item => item.IsSelected) == 1 &&
           Conflicts.Any(item => item.IsSelected && item.ConflictId == conflictId);

    /// <summary>Reviews the selected conflict's missing records; nothing is written during review.</summary>
    [RelayCommand]
    private async Task ReviewHistoricalFinancialRecoveryAsync()
    {
        if (IsFinancialGroupBusy || !Access.RequireEdit(OperationStatus, "review missing historical financial records")) return;
        var selected = Conflicts.Where(item => item.IsSelected).ToArray();
        if (selected.Length != 1 || !ReceiptAndPaymentConflictTables.Contains(selected[0].TableName))
        {
            StatusMessage = "Select exactly one receipt or payment conflict to review its missing historical records.";
            return;
        }
        if (_financialGroupConflicts is null)
        {
            StatusMessage = "Guided historical recovery is unavailable in this installation. Keep the saved originals and update the app.";
            return;
        }
        ClearFinancialGroupReview();
        var generation = _financialGroupReviewGeneration;
        var conflict = selected[0];
        var organizationId = (AppPage.Current as AppShell)?.SelectedOrganization?.OrganizationId;
        var memberId = _authService?.GetCurrentMemberId();
        IsFinancialGroupBusy = true;
        StatusMessage = "Checking the current complete server transaction. No records or requests will be changed during review...";
        try
        {
            if (organizationId is not null && conflict.OrganizationId != organizationId)
                throw new InvalidOperationException("Select the organization that owns this receipt or payment before reviewing it.");
            var review = await _financialGroupConflicts.ReviewHistoricalRecoveryAsync(conflict.ConflictId);
            if (!HistoricalRecoveryScopeCurrent(organizationId, memberId, generation, conflict.ConflictId))
                return;
            if (review.OrganizationId != conflict.OrganizationId)
                throw new InvalidOperationException("The historical recovery review belongs to a different organization. Nothing was changed.");
            _reviewedFinancialConflictId = conflict.ConflictId;
            _historicalRecoveryMember = memberId;
            HistoricalFinancialRecoveryReview = review;
            StatusMessage = review.CanRestore
                ? "Missing current server records are listed below. Review them and enter an audit reason before restoring. Existing drafts and unresolved work will remain unchanged; unknown original baselines remain unknown."
                : "This review needs manual evidence before restoration. Follow the guidance below; nothing was created, deleted, retried or marked resolved.";
        }
        catch (Exception ex)
        {
            if (HistoricalRecoveryScopeCurrent(organizationId, memberId, generation, conflict.ConflictId))
            {
                ClearFinancialGroupReview();
                StatusMessage = $"Historical recovery review could not complete: {GetRootErrorMessage(ex)} All original records and requests remain retained.";
            }
        }
        finally { IsFinancialGroupBusy = false; }
    }

    /// <summary>Restores the reviewed missing records on this device after confirmation;
    /// no financial request is sent.</summary>
    [RelayCommand]
    private async Task RestoreHistoricalFinancialRecordsAsync()
    {
        if (IsFinancialGroupBusy || !Access.RequireEdit(OperationStatus, "restore reviewed missing server records")) return;
        var review = HistoricalFinancialRecoveryReview;
        if (review is null || _financialGroupConflicts is null || !HasCurrentHistoricalRecoverySelection)
        {
            StatusMessage = "Review the selected receipt or payment's historical records before restoring anything.";
            return;
        }
        if (!review.CanRestore)
        {
            StatusMessage = "This historical record needs manual evidence. No restoration is available; follow the review guidance.";
            return;
        }
        var reason = HistoricalFinancialRecoveryReason.Trim();
        if (reason.Length is < 1 or > 1000)
        {
            StatusMessage = "Enter an audit reason of at most 1,000 characters after reviewing the missing records.";
            return;
        }
        var conflictId = _reviewedFinancialConflictId;
        var reviewGeneration = _financialGroupReviewGeneration;
        var organizationId = (AppPage.Current as AppShell)?.SelectedOrganization?.OrganizationId;
        var memberId = _historicalRecoveryMember;
        if (!HistoricalRecoveryScopeCurrent(organizationId, memberId, reviewGeneration, conflictId) ||
            organizationId is not null && review.OrganizationId != organizationId)
        {
            ClearFinancialGroupReview();
            StatusMessage = "The signed-in member, organization or selection changed. Review the historical records again.";
            return;
        }

        IsFinancialGroupBusy = true;
        var restored = false;
        try
        {
            if (!await _confirmationDialogs.ConfirmAsync("Restore missing server records?",
                    $"Restore {review.MissingRecords.Count} authenticated current server record(s) into this device only. Existing drafts, tombstones, queued requests and conflicts will not be replaced or resolved. Unknown original baselines remain unknown. No financial transaction will be sent, and this does not verify the bank balance.\n\n{review.Guidance}\n\nAudit reason: {reason}",
                    "Restore missing server records", "Keep unchanged"))
                return;
            if (!ReferenceEquals(review, HistoricalFinancialRecoveryReview) || reason != HistoricalFinancialRecoveryReason.Trim() ||
                !HistoricalRecoveryScopeCurrent(organizationId, memberId, reviewGeneration, conflictId))
                return;
            using (Access.BeginMutation())
            {
                await _financialGroupConflicts.RestoreHistoricalRecordsAsync(review, reason);
                restored = true;
                if (!HistoricalRecoveryScopeCurrent(organizationId, memberId, reviewGeneration, conflictId))
                    return;
                // Reload the complete queue so the converged conflict disappears.
                var refreshed = await _syncConflicts.GetUnresolvedAsync();
                if (!HistoricalRecoveryScopeCurrent(organizationId, memberId, reviewGeneration, conflictId))
                    return;
                ClearFinancialGroupReview();
                ReplaceConflicts(refreshed);
                StatusMessage = "Missing authenticated current server records were restored on this device. Existing drafts, queued requests and conflicts were retained; unknown original baselines remain unknown. Review the whole transaction again to decide its next step; bank reconciliation is unchanged.";
            }
        }
        catch (Exception ex)
        {
            if (!HistoricalRecoveryScopeCurrent(organizationId, memberId, reviewGeneration, conflictId))
                return;
            ClearFinancialGroupReview();
            StatusMessage = restored
                ? "The missing records were restored, but the review list could not refresh. Reload the list and review the whole transaction; no financial operation should be repeated."
                : $"Historical restoration was not completed: {GetRootErrorMessage(ex)} All originals and requests remain retained. Review again before retrying.";
        }
        finally { IsFinancialGroupBusy = false; }
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsHistoricalSourceRepairWorkspaceVisible))]
    private bool isHistoricalReferenceRestoreOpen;

    [ObservableProperty]
    private bool showHistoricalReferenceJsonHelp;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSubmitHistoricalReferenceRestore)),
     NotifyPropertyChangedFor(nameof(HistoricalReferenceInputStatus))]
    private string historicalReferenceProposalJson = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSubmitHistoricalReferenceRestore)),
     NotifyPropertyChangedFor(nameof(HistoricalReferenceInputStatus))]
    private string historicalReferenceSourceReferences = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSubmitHistoricalReferenceRestore)),
     NotifyPropertyChangedFor(nameof(HistoricalReferenceInputStatus))]
    private string historicalReferenceRestoreReason = string.Empty;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasHistoricalReferenceReview)),
     NotifyPropertyChangedFor(nameof(CanSubmitHistoricalReferenceRestore)),
     NotifyPropertyChangedFor(nameof(CanConfirmHistoricalReferenceRestore)),
     NotifyPropertyChangedFor(nameof(HistoricalReferenceInputStatus))]
    private FinancialHistoricalReferenceReview? historicalReferenceReview;

    [ObservableProperty,
     NotifyPropertyChangedFor(nameof(SelectedHistoricalReferenceCurrentJson)),
     NotifyPropertyChangedFor(nameof(SelectedHistoricalReferenceProposedJson))]
    private FinancialHistoricalReferenceRecord? selectedHistoricalReferenceRecord;

    public bool IsHistoricalSourceRepairWorkspaceVisible =>
        IsHistoricalSourceRepairOpen && !IsHistoricalReferenceRestoreOpen && !IsProtectedHistoricalRepairOpen;

    public bool CanOpenHistoricalReferenceRestore => CanReviewFinancialGroup;
    public bool HasHistoricalReferenceReview => HistoricalReferenceReview is not null;
}
