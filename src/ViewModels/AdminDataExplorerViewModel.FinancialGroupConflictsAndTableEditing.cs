/*
 * Resolves synchronization conflicts and edits raw tables for the admin data explorer. Receipt and
 * payment conflicts are handled as one group: ReviewFinancialGroupAsync loads a review into
 * FinancialGroupReview, and the accept-server and accept-local commands then act on that same
 * review object, re-checking access, organization and selection after every await. Other conflicts
 * are accepted from Firebase or requeued per selection, and the conflict list is reloaded
 * afterwards. Table editing maps SelectedTable to an entity type, loads rows through
 * DbContext.Set<T>() via reflection, converts typed text into property values, and saves or
 * deletes the selected entity in a fresh session. IsFinancialGroupBusy keeps the financial
 * commands and the per-conflict commands from running while a group operation is in progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace CharitySync.ViewModels;
public partial class AdminDataExplorerViewModel : ObservableObject
{
    /// <summary>
    /// Loads one complete receipt or payment group for comparison without changing records; the
    /// loaded review is what the accept commands later operate on.
    /// </summary>
    [RelayCommand]
    private async Task ReviewFinancialGroupAsync()
    {
        if (!Access.RequireEdit(OperationStatus, "review a complete financial conflict") || IsFinancialGroupBusy) return;
        var selected = Conflicts.Where(item => item.IsSelected).ToArray();
        // Group review needs exactly one selected conflict, and it must come from a receipt or
        // payment table; zero, two or more, or a non-financial row stop here.
        if (selected.Length != 1 || !ReceiptAndPaymentConflictTables.Contains(selected[0].TableName))
        {
            StatusMessage = "Select exactly one receipt or payment conflict to review its complete group.";
            return;
        }
        // The group conflict service is optional, so a null service means this feature is
        // unavailable rather than an error.
        if (_financialGroupConflicts is null)
        {
            StatusMessage = "Whole-receipt and payment review is not available in this installation. Both versions remain preserved.";
            return;
        }

        ClearFinancialGroupReview();
        // The generation captured here is compared after the await; if
        // _financialGroupReviewGeneration has moved on, the loaded result is discarded instead of
        // overwriting a newer state.
        var generation = _financialGroupReviewGeneration;
        var selectedConflictId = selected[0].ConflictId;
        IsFinancialGroupBusy = true;
        StatusMessage = "Loading the complete receipt or payment from Firebase for review...";
        try
        {
            // The shell's selected organization is null when the current page is not an AppShell
            // or no organization is chosen; in that case the organization checks below are
            // skipped.
            var expectedOrganizationId = (AppPage.Current as AppShell)?.SelectedOrganization?.OrganizationId;
            if (expectedOrganizationId is not null &&
                !string.Equals(selected[0].OrganizationId, expectedOrganizationId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Select the organization that owns this receipt or payment before reviewing it.");
            }
            var review = await _financialGroupConflicts.ReviewAsync(selectedConflictId);
            // Everything may have changed during the network call, so the result is used only if
            // the generation, edit access, organization and single selection of the same conflict
            // are all unchanged.
            if (generation != _financialGroupReviewGeneration || !Access.CanEdit ||
                !string.Equals(expectedOrganizationId, (AppPage.Current as AppShell)?.SelectedOrganization?.OrganizationId, StringComparison.Ordinal) ||
                Conflicts.Count(item => item.IsSelected) != 1 ||
                !Conflicts.Any(item => item.IsSelected && item.ConflictId == selectedConflictId))
            {
                StatusMessage = "The selection or access changed. No records were changed; select the conflict and review again.";
                return;
            }
            // The review itself is also checked against the selected organization, so a group
            // returned for a different organization is never shown.
            if (expectedOrganizationId is not null &&
                !string.Equals(review.OrganizationId, expectedOrganizationId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The financial review belongs to a different organization. No records were changed.");
            }
            // Remembered so AcceptLocalFinancialGroupAsync can verify that the selection still
            // matches the conflict that was reviewed.
            _reviewedFinancialConflictId = selectedConflictId;
            FinancialGroupReview = review;
            // A review with a pending local command is shown only for recovering an already-sent
            // request, not for making a fresh choice.
            StatusMessage = review.HasPendingLocalCommand
                ? "Saved whole-transaction request loaded for recovery only. Confirm its original result; this is not a new comparison or replacement choice."
                : "Complete financial group loaded. Compare every allocation below before choosing which version to keep. No records have been changed.";
        }
        catch (Exception ex)
        {
            // Failure leaves no review loaded, so neither accept command can act on a partial
            // result.
            ClearFinancialGroupReview();
            StatusMessage = $"Financial conflict review failed: {GetRootErrorMessage(ex)} Both versions remain preserved.";
        }
        finally
        {
            IsFinancialGroupBusy = false;
        }
    }

    /// <summary>
    /// Replaces the whole local group with the reviewed Firebase version after confirmation, then
    /// reloads the unresolved conflicts.
    /// </summary>
    [RelayCommand]
    private async Task AcceptServerFinancialGroupAsync()
    {
        if (!Access.RequireEdit(OperationStatus, "resolve a complete financial conflict") || IsFinancialGroupBusy || _financialGroupConflicts is null) return;
        var review = FinancialGroupReview;
        // While a saved local request is still unconfirmed, switching to the server version is
        // refused, because that request may already have been applied.
        if (HasPendingFinancialGroupRequest)
        {
            StatusMessage = "Confirm the saved local request before choosing a different version. Keeping both cannot cancel a request already sent.";
            return;
        }
        if (review is null || !CanAcceptServerFinancialGroup)
        {
            StatusMessage = "Review one complete receipt or payment before accepting the Firebase version.";
            return;
        }
        IsFinancialGroupBusy = true;
        try
        {
            var expectedOrganizationId = (AppPage.Current as AppShell)?.SelectedOrganization?.OrganizationId;
            if (expectedOrganizationId is not null &&
                !string.Equals(review.OrganizationId, expectedOrganizationId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The organization changed. Select the receipt or payment in its organization and review again.");
            }
            // The dialog shows the reviewed server total and allocation count, so the user
            // confirms exactly what will be written locally.
            var confirmed = await _confirmationDialogs.ConfirmAsync(
                $"Use Firebase for this whole {review.Kind.ToLowerInvariant()}?",
                $"This replaces all local allocations in the reviewed {review.Kind.ToLowerInvariant()} with the reviewed Firebase version ({review.ServerTotal:C2}, {review.ServerAllocationCount} allocations). The original local versions remain in audit history. It does not overwrite Firebase or combine the two versions. New changes require another review. {review.MembershipGuidance}",
                "Use Firebase for whole group",
                "Keep both");
            if (!confirmed) return;
            // Reference equality proves the review confirmed in the dialog is still the one on
            // screen; a new review or a clear during the dialog makes them differ and nothing is
            // applied.
            if (!ReferenceEquals(review, FinancialGroupReview) || !Access.CanEdit ||
                !string.Equals(expectedOrganizationId, (AppPage.Current as AppShell)?.SelectedOrganization?.OrganizationId, StringComparison.Ordinal))
            {
                StatusMessage = "The selection or access changed. No records were changed; review the group again.";
                return;
            }
            // The review is cleared only after the service call succeeds, and the list is reloaded
            // so resolved conflicts disappear.
            await _financialGroupConflicts.AcceptServerAsync(review);
            ClearFinancialGroupReview();
            var unresolved = await _syncConflicts.GetUnresolvedAsync();
            ReplaceConflicts(unresolved);
            StatusMessage = $"Accepted Firebase for the complete {review.Kind.ToLowerInvariant()}. Original local versions are preserved in audit history; unrelated pending edits were not changed.";
        }
        catch (Exception ex)
        {
            // Any failure drops the review, so a retry needs a fresh review instead of reusing
            // data that may be stale.
            ClearFinancialGroupReview();
            StatusMessage = $"Whole-group conflict resolution failed: {GetRootErrorMessage(ex)} Review again before retrying; no automatic local overwrite was sent.";
        }
        finally { IsFinancialGroupBusy = false; }
    }

    /// <summary>
    /// Sends the complete reviewed local group to Firebase, or retries a saved request, and reports
    /// one of three outcomes depending on how far the operation got.
    /// </summary>
    [RelayCommand]
    private async Task AcceptLocalFinancialGroupAsync()
    {
        if (!Access.RequireEdit(OperationStatus, "replace a complete Firebase financial transaction") || IsFinancialGroupBusy || _financialGroupConflicts is null) return;
        var review = FinancialGroupReview;
        if (review is null || !HasCurrentFinancialGroupSelection)
        {
            StatusMessage = "Review one complete receipt or payment before choosing the local version.";
            return;
        }
        // The review decides whether the local version may be used; when it may not, its own
        // guidance explains why.
        if (!review.CanUseLocal)
        {
            StatusMessage = review.LocalChoiceGuidance;
            return;
        }
        // These flags record progress so the generic catch can tell apart blocked before sending,
        // sent but unconfirmed, and accepted but refresh failed.
        var requestStarted = false;
        var confirmed = false;
        IsFinancialGroupBusy = true;
        try
        {
            // The inner try holds the catches that await, while the outer finally clears the busy
            // flag on every path, including the early returns.
            try
            {
                var expectedOrganizationId = (AppPage.Current as AppShell)?.SelectedOrganization?.OrganizationId;
                if (expectedOrganizationId is not null &&
                    !string.Equals(review.OrganizationId, expectedOrganizationId, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("The organization changed. Select the receipt or payment in its organization and review again.");
                }
                // With a pending request, the same command retries that exact saved request
                // instead of building a new replacement, and the dialog wording changes to match.
                var pending = HasPendingFinancialGroupRequest;
                var confirmation = pending
                    ? "A saved whole-group request still needs confirmation. This retries that exact saved request to recover its result, not any new edits. It may already have been accepted by Firebase. Original local and Firebase versions remain in audit history. Keeping both does not cancel a request already sent."
                    : $"This replaces all Firebase allocations in the reviewed {review.Kind.ToLowerInvariant()} with the complete reviewed local version ({review.LocalTotal:C2}, {review.LocalAllocationCount} allocations). It replaces the whole transaction; it does not merge fields or retry an individual allocation. The server checks every reviewed version and saves the complete group together. Original local and Firebase versions remain in audit history. If the response is interrupted, retry this same reviewed operation to recover its result safely. {review.MembershipGuidance}";
                var proceed = await _confirmationDialogs.ConfirmAsync(
                    pending ? "Confirm the saved local request?" : $"Use local for this whole {review.Kind.ToLowerInvariant()}?",
                    confirmation,
                    pending ? "Confirm saved local request" : "Use local for whole group",
                    "Keep both");
                if (!proceed) return;
                // After the dialog, the check again covers review identity, access, organization,
                // and that exactly one conflict is selected and it is the reviewed one.
                if (!ReferenceEquals(review, FinancialGroupReview) || !Access.CanEdit ||
                    !string.Equals(expectedOrganizationId, (AppPage.Current as AppShell)?.SelectedOrganization?.OrganizationId, StringComparison.Ordinal) ||
                    Conflicts.Count(item => item.IsSelected) != 1 ||
                    !Conflicts.Any(item => item.IsSelected && item.ConflictId == _reviewedFinancialConflictId))
                {
                    StatusMessage = "The selection or access changed. No new request was sent; review the group again.";
                    return;
                }
                // Set just before the call, so any exception from here on is treated as possibly
                // sent rather than as blocked.
                requestStarted = true;
                await _financialGroupConflicts.AcceptLocalAsync(review);
                // Set only once the service returns, so a later failure while reloading the list
                // still reports that acceptance succeeded.
                confirmed = true;
                ClearFinancialGroupReview();
                var unresolved = await _syncConflicts.GetUnresolvedAsync();
                ReplaceConflicts(unresolved);
                StatusMessage = $"Accepted the complete local {review.Kind.ToLowerInvariant()} in Firebase. Original local and Firebase versions are preserved in audit history; unrelated pending edits were not changed.";
            }
            catch (FinancialGroupCommandRejectedException ex)
            {
                // A definite rejection is a final outcome: the review is dropped and the list is
                // reloaded, and the service's message is shown.
                await RefreshConflictsAfterConfirmedFinancialOutcomeAsync(ex.Message);
            }
            catch (FinancialGroupLocalChangesPreservedException ex)
            {
                await RefreshConflictsAfterConfirmedFinancialOutcomeAsync(ex.Message);
            }
            catch (Exception ex)
            {
                // Accepted means the review can go; sent but unconfirmed keeps the review so the
                // same operation can be retried; otherwise nothing was sent.
                if (confirmed)
                {
                    ClearFinancialGroupReview();
                    StatusMessage = $"The complete local {review.Kind.ToLowerInvariant()} was accepted, but refreshing the conflict list failed: {GetRootErrorMessage(ex)} Reload the list to see the current status.";
                }
                else if (requestStarted)
                {
                    // Marks the request as unconfirmed while keeping FinancialGroupReview, so the
                    // next attempt recovers the same request instead of building a new one.
                    IsFinancialGroupRequestUnconfirmed = true;
                    StatusMessage = $"Request not confirmed. Local originals retained; retry this same reviewed operation to recover safely. {GetRootErrorMessage(ex)}";
                }
                else StatusMessage = $"Whole-group local choice blocked: {GetRootErrorMessage(ex)} No new request was sent.";
            }
        }
        finally { IsFinancialGroupBusy = false; }
    }

    /// <summary>
    /// Shared ending for rejected or preserved outcomes: it always clears the review, then tries to
    /// reload conflicts, and shows the outcome text on both success and failure.
    /// </summary>
    private async Task RefreshConflictsAfterConfirmedFinancialOutcomeAsync(string outcome)
    {
        ClearFinancialGroupReview();
        try
        {
            var unresolved = await _syncConflicts.GetUnresolvedAsync();
            ReplaceConflicts(unresolved);
            StatusMessage = $"{outcome} No automatic reupload was sent; review the current records before making another choice.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"{outcome} No automatic reupload was sent. Refreshing the conflict list failed: {GetRootErrorMessage(ex)} Reload it before making another choice.";
        }
    }

    /// <summary>
    /// Accepts the stored Firebase version for every selected non-financial conflict, one at a
    /// time.
    /// </summary>
    [RelayCommand]
    private async Task AcceptServerConflictAsync()
    {
        if (!Access.RequireEdit(OperationStatus, "resolve a synchronization conflict") || IsFinancialGroupBusy) return;
        var selected = Conflicts.Where(item => item.IsSelected).ToArray();
        if (selected.Length == 0)
        {
            StatusMessage = "Select one or more conflicts to accept from Firebase.";
            return;
        }
        // A single financial row in the selection blocks the whole batch, so no allocation is
        // resolved apart from its group.
        if (selected.Any(item => ReceiptAndPaymentConflictTables.Contains(item.TableName)))
        {
            StatusMessage = "Receipt and payment conflicts must be resolved as a complete transaction. Select one and choose Review whole receipt or payment; no individual allocation was changed.";
            return;
        }
        var confirmed = await _confirmationDialogs.ConfirmAsync(
            "Accept Firebase for selected conflicts?",
            $"Review the differences first. This replaces the local version for {selected.Length} selected conflict(s) with the saved Firebase version, not a fresh server download. Original conflicting versions remain in history. Grouped financial records cannot be resolved one allocation at a time.",
            "Accept Firebase",
            "Cancel");
        if (!confirmed) return;
        var resolved = 0;
        foreach (var conflict in selected)
        {
            try
            {
                // A false result means that conflict was no longer available; it is not counted
                // but does not stop the loop.
                if (await _syncConflicts.AcceptServerAsync(conflict.ConflictId)) resolved++;
            }
            catch (InvalidOperationException ex)
            {
                StatusMessage = $"Accepted {resolved} conflict(s). {ex.Message}";
                var unresolved = await _syncConflicts.GetUnresolvedAsync();
                ReplaceConflicts(unresolved);
                return;
            }
        }
        StatusMessage = resolved == selected.Length
            ? $"Accepted Firebase for {resolved} selected conflict(s)."
            : $"Accepted Firebase for {resolved} of {selected.Length} selected conflict(s); the remaining conflicts were no longer available.";
        await LoadConflictsAsync();
    }

    /// <summary>
    /// Requeues the local edits behind the selected conflicts so a later synchronization sends them
    /// again.
    /// </summary>
    [RelayCommand]
    private async Task RetryLocalConflictAsync()
    {
        if (!Access.RequireEdit(OperationStatus, "retry a conflicting local edit") || IsFinancialGroupBusy) return;
        var selected = Conflicts.Where(item => item.IsSelected).ToArray();
        if (selected.Length == 0)
        {
            StatusMessage = "Select one or more conflicts to retry locally.";
            return;
        }
        // This check uses the item's RequiresFinancialReview flag, which is a different test from
        // the table-name check in AcceptServerConflictAsync.
        if (selected.Any(item => item.Item.RequiresFinancialReview))
        {
            StatusMessage = "Financial conflicts cannot use Retry local. Review both versions, refresh, and enter the intended correction through the financial page. Both versions remain preserved.";
            return;
        }
        // A single conflict is retried without a dialog; two or more need confirmation.
        var confirmed = selected.Length == 1;
        if (!confirmed)
        {
            confirmed = await _confirmationDialogs.ConfirmAsync(
                "Retry selected local edits?",
                $"This will requeue {selected.Length} selected conflict(s). A later synchronization will send those edits to Firebase and use the normal Firebase safety budget.",
                "Retry selected",
                "Cancel");
        }
        if (!confirmed) return;
        var requeued = 0;
        // Conflicts that share a base command id are retried once, through the group's first
        // conflict, and the whole group counts as requeued; for example, three selected rows where
        // two share a base id lead to two calls and, if both succeed, requeued = 3.
        foreach (var commandGroup in selected.GroupBy(conflict => BaseCommandId(conflict.CommandId), StringComparer.Ordinal))
        {
            try
            {
                if (await _syncConflicts.RetryLocalAsync(commandGroup.First().ConflictId)) requeued += commandGroup.Count();
            }
            catch (InvalidOperationException ex)
            {
                StatusMessage = $"Requeued {requeued} local edit(s). {ex.Message}";
                var unresolved = await _syncConflicts.GetUnresolvedAsync();
                ReplaceConflicts(unresolved);
                return;
            }
        }
        // Because counts are added per group, requeued equals selected.Length only when every
        // group was requeued.
        StatusMessage = requeued == selected.Length
            ? $"Requeued {requeued} selected local edit(s) against the current Firebase version."
            : $"Requeued {requeued} of {selected.Length} selected local edit(s); the remaining outbox records were no longer available.";
        await LoadConflictsAsync();
    }

    [RelayCommand]
    private async Task PruneResolvedConflictsAsync()
    {
        if (!Access.RequireEdit(OperationStatus, "prune resolved conflicts")) return;
        // Only conflicts already resolved and older than 90 days are passed to the service for
        // removal.
        var removed = await _syncConflicts.PruneResolvedAsync(TimeSpan.FromDays(90));
        StatusMessage = $"Pruned {removed} resolved synchronization conflicts.";
    }

    /// <summary>
    /// Loads the table list only on first use; a non-empty list is left alone.
    /// </summary>
    public async Task InitializeTablesIfNeededAsync()
    {
        if (Tables.Count == 0)
            await LoadTablesAsync();
    }

    /// <summary>
    /// The setters are private, so only this class assigns these commands.
    /// </summary>
    public IAsyncRelayCommand LoadTableCommand { get; private set; }
    public IRelayCommand AddItemCommand { get; private set; }
    public IAsyncRelayCommand SaveItemCommand { get; private set; }
    public IAsyncRelayCommand DeleteItemCommand { get; private set; }
    public IAsyncRelayCommand RefreshCommand { get; private set; }

    public System.Windows.Input.ICommand RefreshTablesCommand { get; private set; }
    public IAsyncRelayCommand ResetDatabaseCommand { get; private set; }
    public IAsyncRelayCommand CleanupLocalDataCommand { get; private set; }
    public IAsyncRelayCommand AddOrganizationCommand { get; private set; }
    public IAsyncRelayCommand ExportDiagramCommand { get; private set; }

    /// <summary>
    /// Recomputes which edit actions are enabled and tells the bound commands to re-query
    /// CanExecute; it must run after the table, selection or access changes.
    /// </summary>
    private void UpdateActionFlags()
    {
        // Editing requires licensed administration, edit access, a selected table, and that table
        // in the editable set.
        var edit = !LicensedDataAdministrationUnavailable && Access.CanEdit && !string.IsNullOrWhiteSpace(SelectedTable)
            && _editableEntityNames.Contains(SelectedTable!);
        CanEditSelected = edit;
        CanSave = edit && SelectedItem?.Instance != null;
        // Delete also requires a primary key value, since an unsaved new item has nothing to
        // remove.
        CanDelete = edit && SelectedItem?.Instance != null && SelectedItem.HasPrimaryKeyValue;
        SaveItemCommand.NotifyCanExecuteChanged();
        DeleteItemCommand.NotifyCanExecuteChanged();
        AddItemCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Reloads every row of the selected table into Items in a new database session.
    /// </summary>
    private async Task LoadTableAsync()
    {
        // Items are cleared first so old rows never remain, even on the early returns below.
        Items.Clear();
        StatusMessage = string.Empty;
        if (LicensedDataAdministrationUnavailable)
        {
            SelectedItem = null;
            StatusMessage = LicensedDataAdministrationMessage;
            return;
        }
        if (string.IsNullOrWhiteSpace(SelectedTable))
            return;

        // SelectedTable is mapped to a CLR entity type; a name not in _typeByName is reported as
        // unknown.
        if (!_typeByName.TryGetValue(SelectedTable!, out var type))
        {
            StatusMessage = "Unknown table.";
            return;
        }

        // Each load opens its own session, which is disposed when the method ends, so the loaded
        // entities are not tracked afterwards.
        await using var db = await _sessions.OpenAsync();
        try
        {
            // The entity type is known only at run time, so the parameterless DbContext.Set<T>()
            // is closed over it by reflection; enumerating the result runs the query.
            if (typeof(DbContext).GetMethod(nameof(DbContext.Set), Type.EmptyTypes)!
                .MakeGenericMethod(type).Invoke(db, null) is System.Collections.IEnumerable queryable)
            {
                foreach (var item in queryable)
                    Items.Add(EntityWrapper.From(item, isPersisted: true));
                StatusMessage = $"{Items.Count} rows loaded.";
            }
            else
            {
                StatusMessage = "Unable to enumerate set.";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error loading: {GetRootErrorMessage(ex)}";
        }

        // The editor rebuild and flag update run even after a load error, so the view matches the
        // now empty or partial Items.
        EditorRebuildRequested?.Invoke(this, EventArgs.Empty);
        UpdateActionFlags();
    }


    /// <summary>
    /// Creates a blank entity of the selected table's type and selects it as a new, not yet
    /// persisted item; nothing is written until save.
    /// </summary>
    private void AddItem()
    {
        if (!Access.RequireEdit(OperationStatus, "add a data record")) return;
        if (!_typeByName.TryGetValue(SelectedTable!, out var type)) return;
        var created = Activator.CreateInstance(type!);
        SelectedItem = EntityWrapper.From(created, isPersisted: false);
        StatusMessage = "New item ready.";
    }

    /// <summary>
    /// Converts editor text into the property's type and writes it onto the selected entity; input
    /// that cannot be converted leaves the entity unchanged.
    /// </summary>
    public void SetPropertyValue(PropertyInfo prop, string rawValue)
    {
        if (SelectedItem?.Instance == null)
            return;
        var entity = SelectedItem.Instance;
        // Synchronization evidence and command records cannot be edited here, whatever the table's
        // editable status.
        if (entity is SyncServerBaselineEntity or SyncOutboxMessageEntity or SyncConflictEntity or OrganizationLicenseCommandEntity or CommerceSetupCommandEntity or PeopleIntakeCommandEntity)
        {
            StatusMessage = "Synchronization evidence is read-only. Use the conflict review workflow; original server records cannot be edited manually.";
            return;
        }

        try
        {
            var declaredType = prop.PropertyType;
            var nullable = Nullable.GetUnderlyingType(declaredType) is not null;
            // Nullable<T> properties are parsed as T, and a blank value maps to null.
            var valueType = Nullable.GetUnderlyingType(declaredType) ?? declaredType;

            object? converted;
            if (nullable && string.IsNullOrWhiteSpace(rawValue))
            {
                converted = null;
            }
            else if (valueType == typeof(string))
            {
                converted = rawValue;
            }
            else if (valueType == typeof(int) && int.TryParse(rawValue, out var i))
            {
                converted = i;
            }
            else if (valueType == typeof(long) && long.TryParse(rawValue, out var l))
            {
                converted = l;
            }
            else if (valueType == typeof(decimal) && decimal.TryParse(rawValue, out var d))
            {
                converted = d;
            }
            else if (valueType == typeof(double) && double.TryParse(rawValue, out var doubleValue))
            {
                converted = doubleValue;
            }
            else if (valueType == typeof(bool) && bool.TryParse(rawValue, out var b))
            {
                converted = b;
            }
            else if (valueType == typeof(DateTime) && DateTime.TryParse(rawValue, out var dt))
            {
                converted = dt;
            }
            else if (valueType.IsEnum)
            {
                // Enums take a numeric value or a case-insensitive member name; any other text is
                // rejected.
                if (int.TryParse(rawValue, out var enumInt))
                    converted = Enum.ToObject(valueType, enumInt);
                else if (Enum.GetNames(valueType).Any(n => string.Equals(n, rawValue, StringComparison.OrdinalIgnoreCase)))
                    converted = Enum.Parse(valueType, rawValue, true);
                else
                    throw new FormatException();
            }
            else if (valueType == typeof(string) || valueType == rawValue.GetType())
            {
                converted = rawValue;
            }
            else
            {
                throw new FormatException();
            }

            // A null value is written only to a nullable property.
            if (converted != null || nullable)
            {
                prop.SetValue(SelectedItem.Instance, converted);
            }
        }
        catch
        {
            StatusMessage = $"Invalid value for {prop.Name}. The record was not changed.";
        }
    }

    /// <summary>
    /// Inserts or updates the selected entity in a fresh session, then reloads the table.
    /// </summary>
    private async Task SaveItemAsync()
    {
        if (!Access.RequireEdit(OperationStatus, "save a data record")) return;
        if (SelectedItem?.Instance == null || !_editableEntityNames.Contains(SelectedTable!))
            return;

        // The mutation scope from Access stays open until the method ends, covering both the save
        // and the reload.
        using var mutation = Access.BeginMutation();
        await using var db = await _sessions.OpenAsync();
        try
        {
            // A missing primary key value marks the item as new, so it is inserted instead of
            // updated.
            var isNew = !SelectedItem.HasPrimaryKeyValue;
            if (isNew)
                db.Add(SelectedItem.Instance);
            else
            {
                // The entity came from an earlier, disposed session, so it is attached and marked
                // Modified, which makes the update write all of its properties.
                db.Attach(SelectedItem.Instance);
                db.Entry(SelectedItem.Instance).State = EntityState.Modified;
            }

            await db.SaveChangesAsync();
            StatusMessage = isNew ? "Insert OK." : "Update OK.";
            // The reload replaces Items with fresh instances, so the previously selected object is
            // no longer in the list.
            await LoadTableAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Save failed: {GetRootErrorMessage(ex)}";
        }
    }

    /// <summary>
    /// Deletes the selected persisted entity, refusing unsaved items and the removal of the last
    /// global administrator role.
    /// </summary>
    private async Task DeleteItemAsync()
    {
        if (!Access.RequireEdit(OperationStatus, "delete a data record")) return;
        if (SelectedItem?.Instance == null || !_editableEntityNames.Contains(SelectedTable!))
            return;
        if (!SelectedItem.HasPrimaryKeyValue)
            return;

        // For a global role assignment, _context is asked first whether removing it would leave no
        // application administrator.
        if (SelectedItem.Instance is RoleToMemberXrefEntity globalAssignment &&
            !await _context.CanRemoveGlobalRoleFromMemberAsync(globalAssignment.RoleId, globalAssignment.MemberId))
        {
            StatusMessage = "Blocked: the final application administrator role cannot be removed.";
            return;
        }

        using var mutation = Access.BeginMutation();
        await using var db = await _sessions.OpenAsync();
        try
        {
            // Attaching the detached instance lets the new session track it before it is marked
            // for deletion.
            db.Attach(SelectedItem.Instance);
            db.Remove(SelectedItem.Instance);
            await db.SaveChangesAsync();
            StatusMessage = "Delete OK.";
            await LoadTableAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Delete failed: {GetRootErrorMessage(ex)}";
        }
    }
}
