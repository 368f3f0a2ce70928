/*
 * Part of an admin data-explorer view model. It builds the list of browsable tables from the
 * Entity Framework model, and it recreates the local database after a confirmed, re-authenticated
 * backup. It also purges local caches, creates organizations, writes the schema as a Mermaid ER
 * diagram, and holds the state of a read-only financial evidence review. LoadTablesAsync fills
 * Tables, _typeByName and the editable and read-only name sets, and the reset and organization
 * flows call it again afterwards. Most steps report through StatusMessage or SettingsStatus
 * instead of throwing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CharitySync.Services;
using Microsoft.Maui.Controls;
using CharitySync.Data;
using Microsoft.Maui.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using System.Collections.Generic;
using System.Linq;
using CharitySync.Data.Entities;

namespace CharitySync.ViewModels;

public partial class AdminDataExplorerViewModel : ObservableObject
{
    /// <summary>
    /// Rebuilds the table list from the model of a freshly opened session. Only tables with a
    /// primary key and no view mapping end up in Tables and _typeByName.
    /// </summary>
    private async Task LoadTablesAsync()
    {
        // When licensed administration is unavailable, every list and the selection are cleared so
        // no stale table stays usable, and the method returns before any database session is
        // opened.
        if (LicensedDataAdministrationUnavailable)
        {
            Tables.Clear();
            Items.Clear();
            SelectedItem = null;
            _typeByName.Clear();
            _editableEntityNames.Clear();
            _readOnlyEntityNames.Clear();
            StatusMessage = LicensedDataAdministrationMessage;
            UpdateActionFlags();
            return;
        }

        string? currentOrgId = null;
        try
        {
            // If detection throws, currentOrgId stays null and access is still refreshed. The
            // warning can be overwritten by the "Loaded" message at the end.
            currentOrgId = (AppPage.Current as AppShell)?.SelectedOrganization?.OrganizationId;
        }
        catch (Exception ex)
        {
            StatusMessage = "The selected organization could not be detected. " + DiagnosticPrivacy.Sanitize(ex.Message);
        }

        await Access.RefreshAsync(currentOrgId);
        this.Tables.Clear();
        _typeByName.Clear();
        _editableEntityNames.Clear();
        _readOnlyEntityNames.Clear();
        await using var db = await _sessions.OpenAsync();
        // Keeps only non-owned entity types whose CLR namespace contains the entities namespace
        // text, in order of CLR type name.
        var entityTypes = db.Model.GetEntityTypes()
            .Where(et => !et.IsOwned() && et.ClrType?.Namespace?.Contains("CharitySync.Data.Entities") == true)
            .OrderBy(et => et.ClrType.Name)
            .ToList();
        foreach (var et in entityTypes)
        {
            // These four types are skipped entirely: they are neither listed nor recorded as
            // read-only.
            if (et.ClrType == typeof(SyncServerBaselineEntity))
                continue;
            if (et.ClrType == typeof(OrganizationLicenseCommandEntity))
                continue;
            if (et.ClrType == typeof(CommerceSetupCommandEntity))
                continue;
            if (et.ClrType == typeof(PeopleIntakeCommandEntity))
                continue;
            bool hasPrimaryKey = et.FindPrimaryKey() is not null;
            bool hasView = et.GetViewName() is not null;
            // Keyless or view-mapped types are recorded as read-only by CLR name and get no table
            // entry. They never appear in Tables.
            if (!hasPrimaryKey || hasView)
            {
                _readOnlyEntityNames.Add(et.ClrType.Name);
                continue;
            }

            // Falls back to the CLR name when no table name is mapped. If two types share a table
            // name, the later one replaces the earlier mapping.
            string tableName = et.GetTableName() ?? et.ClrType.Name;
            _typeByName[tableName] = et.ClrType;
            // The protected check uses the CLR name, but the name recorded in either set is the
            // table name.
            if (ProtectedIdentityEntities.Contains(et.ClrType.Name))
                _readOnlyEntityNames.Add(tableName);
            else
                _editableEntityNames.Add(tableName);
        }

        // Tables is filled in sorted order from the dictionary keys, so each table name appears
        // once.
        foreach (var tableName in _typeByName.Keys.OrderBy(n => n))
            this.Tables.Add(tableName);

        StatusMessage = $"Loaded {this.Tables.Count} Tables.";
        UpdateActionFlags();
    }

    private async Task ResetDatabaseAsync()
    {
        if (!Access.RequireEdit(OperationStatus, "reset the local database")) return;

        // A null result means the dialog was cancelled. Otherwise the entered password is used for
        // re-authentication below.
        var confirmation = await _adminConfirmation.RequestAsync(
            "Delete local database",
            "This permanently deletes the active local database and recreates an empty schema. Firebase will not be changed.",
            "DELETE LOCAL DATABASE",
            "Confirm destructive action");
        if (confirmation is null)
        {
            StatusMessage = "Database reset cancelled.";
            return;
        }
        if (!await _authService.ReauthenticateCurrentUserAsync(confirmation.Password))
        {
            StatusMessage = "Database reset cancelled: re-authentication failed.";
            return;
        }

        StatusMessage = "Creating and verifying a pre-reset backup...";
        try
        {
            // The backup is taken before anything is deleted. If it throws, the catch reports the
            // failure and the database is left as it was.
            var backupPath = await _databaseBackup.CreateAsync();
            StatusMessage = "Backup verified. Resetting database...";
            // The session is disposed before LoadTablesAsync opens its own. Deleting and then
            // migrating leaves an empty schema built from the migrations.
            await using (var db = await _sessions.OpenAsync())
            {
                await db.Database.EnsureDeletedAsync();
                await db.Database.MigrateAsync();
            }
            // LoadTablesAsync sets its own status, which the final message then replaces.
            await LoadTablesAsync();
            Items.Clear();
            SelectedItem = null;
            StatusMessage = "Database recreated empty. Verified backup: " + backupPath + ". Firebase was not changed.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Reset failed: " + GetRootErrorMessage(ex);
        }
    }

    private async Task RunLocalCleanupAsync()
    {
        if (!Access.RequireEdit(OperationStatus, "clean up local data")) return;

        if (_cleanupService is null)
        {
            StatusMessage = "Cleanup service unavailable.";
            return;
        }

        try
        {
            StatusMessage = "Cleaning local data...";
            // CancellationToken.None means the purge cannot be cancelled from here.
            await _cleanupService.PurgeRevokedOrganizationCachesForCurrentUserAsync(CancellationToken.None);
            StatusMessage = "Local cleanup complete.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Cleanup failed: " + GetRootErrorMessage(ex);
        }
    }

    private async Task AddOrganizationAsync()
    {
        if (!Access.RequireEdit(OperationStatus, "create an organization")) return;
        // The mutation scope is disposed when the method exits, including on every early return
        // below.
        using var mutation = Access.BeginMutation();

        // A null name is treated as empty. The optional city, state and description fields are
        // trimmed the same way.
        var name = (NewOrgName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            SettingsStatus = "Name is required.";
            return;
        }

        var registrarId = _authService.GetCurrentMemberId();
        if (string.IsNullOrWhiteSpace(registrarId))
        {
            SettingsStatus = "Your signed-in administrator session is unavailable. Sign in again and retry.";
            return;
        }

        try
        {
            var id = await _context.AddOrganizationAsync(
                name,
                (NewOrgCity ?? string.Empty).Trim(),
                (NewOrgState ?? string.Empty).Trim(),
                (NewOrgDescription ?? string.Empty).Trim(),
                registrarId);

            // A blank id is treated as failure, and the form fields are kept so the user can
            // retry.
            if (!string.IsNullOrWhiteSpace(id))
            {
                SettingsStatus = $"Added organization #{id}.";
                NewOrgName = string.Empty;
                NewOrgDescription = string.Empty;
                NewOrgCity = string.Empty;
                NewOrgState = string.Empty;
                // Tables are reloaded before Organizations is selected, so the name is present in
                // the rebuilt list.
                await LoadTablesAsync();
                SelectedTable = "Organizations";
                // The shell's organization list is refreshed with the new id only when the current
                // shell is an AppShell.
                if (Microsoft.Maui.Controls.Shell.Current is AppShell appShell)
                {
                    await appShell.RefreshOrganizationsAsync(id);
                }
            }
            else
            {
                SettingsStatus = "The organization could not be added.";
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            // Authorization failures show their own message unprefixed. Other errors get the
            // "creation failed" prefix.
            SettingsStatus = ex.Message;
        }
        catch (Exception ex)
        {
            SettingsStatus = "Organization creation failed: " + GetRootErrorMessage(ex);
        }
    }

    /// <summary>
    /// Restores the previously selected table when it survives the reload. If nothing was selected,
    /// it picks the first table. Otherwise it reloads the current table directly.
    /// </summary>
    private async Task ReloadAllAsync()
    {
        var prevTable = SelectedTable;
        await LoadTablesAsync();
        if (!string.IsNullOrWhiteSpace(prevTable) && Tables.Contains(prevTable))
        {
            SelectedTable = prevTable;
        }
        else if (string.IsNullOrWhiteSpace(SelectedTable) && Tables.Count > 0)
        {
            SelectedTable = Tables.First();
        }
        else
        {
            // Called without await, so ReloadAllAsync can finish before the table's items are
            // loaded.
            LoadTableAsync();
        }
    }

    public Task ForceReloadAsync() => ReloadAllAsync();

    /// <summary>
    /// Writes every keyed, non-view entity type as Mermaid erDiagram text. Unlike LoadTablesAsync,
    /// no namespace filter or excluded types apply here.
    /// </summary>
    public async Task ExportDiagramAsync()
    {
        StatusMessage = "Exporting schema diagram...";
        await using var db = await _sessions.OpenAsync();

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("erDiagram");

        var entityTypes = db.Model.GetEntityTypes()
                            .Where(et => !et.IsOwned() && et.FindPrimaryKey() is not null && et.GetViewName() is null)
                            .OrderBy(et => et.GetTableName())
                            .ToList();

        //Entity Blocks
        foreach (var et in entityTypes)
        {
            string tableName = et.GetTableName() ?? et.ClrType.Name;
            sb.AppendLine($" {tableName} {{");

            // The primary-key properties are collected once per type so each column can be marked
            // PK.
            var primaryKeys = et.FindPrimaryKey()?.Properties?.ToHashSet() ?? new HashSet<IProperty>();

            //Columns
            foreach (var prop in et.GetProperties().OrderBy(p => p.GetColumnName() ?? p.Name))
            {
                string typeName = GetFriendlyTypeName(prop.ClrType);
                string propName = prop.GetColumnName() ?? prop.Name;
                var keys = new List<string>();
                if (primaryKeys.Contains(prop)) keys.Add("PK");
                // A column is marked FK if it belongs to any foreign key. For example, a key
                // column that is also a foreign key line ends in "PK, FK".
                if (prop.GetContainingForeignKeys().Any()) keys.Add("FK");

                string keySuffix = keys.Count > 0 ? " " + string.Join(", ", keys) : string.Empty;
                sb.AppendLine($" {typeName} {propName}{keySuffix}");
            }
            sb.AppendLine(" }");
        }

        //Relationships
        foreach (var et in entityTypes)
        {
            string sourceTable = et.GetTableName() ?? et.ClrType.Name;
            foreach (var fk in et.GetForeignKeys())
            {
                if (fk.PrincipalEntityType == null) continue; //Skip broken FKs
                string targetTable = fk.PrincipalEntityType.GetTableName() ?? fk.PrincipalEntityType.ClrType.Name;
                string fkNames = string.Join(", ", fk.Properties.Select(p => p.GetColumnName() ?? p.Name));

                // Each foreign key becomes a many-to-one line from dependent to principal,
                // labelled with its column names. For example: Donations }o--|| Organizations :
                // "OrganizationId".
                sb.AppendLine($" {sourceTable} }}o--|| {targetTable} : \"{fkNames}\"");
            }
        }

        // Each export replaces the same file in app data. Only the write is guarded, so errors
        // from opening the session or reading the model propagate to the caller.
        string filePath = Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "schema_er.mmd");
        try
        {
            File.WriteAllText(filePath, sb.ToString());
            StatusMessage = $"Diagram exported: {filePath}";
        }
        catch (Exception ex)
        {
            StatusMessage = "Export failed: " + GetRootErrorMessage(ex);
        }
    }

    /// <summary>
    /// Changing the review notifies the three computed properties that read it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFinancialEvidenceReview))]
    [NotifyPropertyChangedFor(nameof(CanRecordFinancialEvidenceReview))]
    [NotifyPropertyChangedFor(nameof(SelectedFinancialEvidenceJson))]
    private FinancialRecoveryEvidenceReview? _financialEvidenceReview;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedFinancialEvidenceJson))]
    private FinancialRecoveryEvidenceEntry? _selectedFinancialEvidenceEntry;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRecordFinancialEvidenceReview))]
    private string _financialEvidenceSourceReferences = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRecordFinancialEvidenceReview))]
    private string _financialEvidenceReviewReason = string.Empty;

    public bool HasFinancialEvidenceReview => FinancialEvidenceReview is not null;
    public bool CanReviewFinancialEvidence => CanReviewFinancialGroup;
    /// <summary>
    /// Recording needs an idle financial group, edit access, a selection that still matches the
    /// review, and both text fields filled. References are limited to 2000 characters and the
    /// reason to 1000.
    /// </summary>
    public bool CanRecordFinancialEvidenceReview =>
        !IsFinancialGroupBusy &&
        Access.CanEdit &&
        HasCurrentFinancialEvidenceSelection &&
        !string.IsNullOrWhiteSpace(FinancialEvidenceSourceReferences) &&
        FinancialEvidenceSourceReferences.Length <= 2000 &&
        !string.IsNullOrWhiteSpace(FinancialEvidenceReviewReason) &&
        FinancialEvidenceReviewReason.Length <= 1000;
    /// <summary>
    /// The review counts only while the member remembered for it is still the signed-in member, and
    /// its conflict matches the reviewed conflict id. Exactly one conflict must be selected, with
    /// the same conflict and organization as the review.
    /// </summary>
    private bool HasCurrentFinancialEvidenceSelection =>
        FinancialEvidenceReview is { } review &&
        review.MemberId == _financialEvidenceReviewMember &&
        _financialEvidenceReviewMember == _authService?.GetCurrentMemberId() &&
        review.ConflictId == _reviewedFinancialConflictId &&
        Conflicts.Count(item => item.IsSelected) == 1 &&
        Conflicts.Any(item => item.IsSelected &&
            item.ConflictId == review.ConflictId &&
            item.OrganizationId == review.OrganizationId);
    /// <summary>
    /// Returns empty unless the selected entry belongs to the current review. JSON of up to 32768
    /// characters is returned whole. Longer JSON is cut so that the text plus the suffix is exactly
    /// 32768 characters, or one fewer when the cut would split a surrogate pair.
    /// </summary>
    public string SelectedFinancialEvidenceJson
    {
        get
        {
            if (SelectedFinancialEvidenceEntry is not { } entry ||
                FinancialEvidenceReview?.Entries.Contains(entry) != true)
            {
                return string.Empty;
            }
            if (entry.EvidenceJson.Length <= 32 * 1024) return entry.EvidenceJson;

            const string suffix = "\n\n[Display-only preview truncated. The review packet and any recorded audit retain the complete exact evidence.]";
            var length = 32 * 1024 - suffix.Length;
            if (char.IsHighSurrogate(entry.EvidenceJson[length - 1])) length--;
            return entry.EvidenceJson[..length] + suffix;
        }
    }

    /// <summary>
    /// Clears the review, its inputs and the remembered member. _reviewedFinancialConflictId is
    /// left as is, but the member check alone already makes the selection not current.
    /// </summary>
    private void ResetFinancialEvidenceReview()
    {
        FinancialEvidenceReview = null;
        SelectedFinancialEvidenceEntry = null;
        FinancialEvidenceSourceReferences = string.Empty;
        FinancialEvidenceReviewReason = string.Empty;
        _financialEvidenceReviewMember = null;
    }

    [RelayCommand]
    private async Task ReviewFinancialEvidenceAsync()
    {
        if (IsFinancialGroupBusy ||
            !Access.RequireEdit(OperationStatus, "review historical financial evidence")) return;

        // The command needs exactly one selected conflict, from a receipt or payment table.
        var selected = Conflicts.Where(item => item.IsSelected).ToArray();
        if (selected.Length != 1 || !ReceiptAndPaymentConflictTables.Contains(selected[0].TableName))
        {
            StatusMessage = "Select exactly one receipt or payment conflict for an administrator evidence review.";
            return;
        }
        if (_financialGroupConflicts is null)
        {
            StatusMessage = "Financial evidence review is unavailable in this installation. Keep the original evidence and update the app.";
            return;
        }
        var memberId = _authService?.GetCurrentMemberId();
        if (string.IsNullOrWhiteSpace(memberId))
        {
            StatusMessage = "Sign in as an authorized application administrator before reviewing financial evidence.";
            return;
        }

        ClearFinancialGroupReview();
        // The generation is captured after clearing, so a later clear or restart makes this run's
        // result stale.
        var generation = _financialGroupReviewGeneration;
        var conflict = selected[0];
        // When no organization is scoped, any conflict with a non-blank organization is accepted.
        var scopedOrganizationId = (AppPage.Current as AppShell)
            ?.SelectedOrganization?.OrganizationId;
        IsFinancialGroupBusy = true;
        StatusMessage = "Preparing a bounded evidence review. No transaction, retry or reconciliation will be performed...";
        try
        {
            if (string.IsNullOrWhiteSpace(conflict.OrganizationId) ||
                (scopedOrganizationId is not null &&
                 conflict.OrganizationId != scopedOrganizationId))
            {
                // Thrown inside the try so it goes through the catch, which clears any review and
                // reports the message.
                throw new InvalidOperationException("Select the organization that owns this receipt or payment before reviewing its evidence.");
            }

            var review = await _financialGroupConflicts.ReviewEvidenceAsync(conflict.ConflictId);
            // If the organization, member, generation or conflict changed during the await, the
            // result is dropped without a message. The finally block still clears the busy flag.
            if (!HistoricalRecoveryScopeCurrent(scopedOrganizationId, memberId, generation, conflict.ConflictId))
            {
                return;
            }
            // The returned review must echo the requested organization, member and conflict and
            // carry a fingerprint before it is shown.
            if (review.OrganizationId != conflict.OrganizationId ||
                review.MemberId != memberId ||
                review.ConflictId != conflict.ConflictId ||
                string.IsNullOrWhiteSpace(review.ReviewFingerprint))
            {
                throw new InvalidOperationException("The evidence review belongs to a different organization, member or conflict. Nothing was changed.");
            }
            // These remembered values are what HasCurrentFinancialEvidenceSelection compares
            // against later.
            _reviewedFinancialConflictId = conflict.ConflictId;
            _financialEvidenceReviewMember = memberId;
            FinancialEvidenceReview = review;
            StatusMessage = "Select an evidence entry to inspect its retained JSON. Record source references and a review note only after comparison; this does not resolve the conflict or confirm an uncertain operation.";
        }
        catch (Exception ex)
        {
            // Failures from a stale run are ignored, so they cannot clear or overwrite a newer
            // review.
            if (!HistoricalRecoveryScopeCurrent(scopedOrganizationId, memberId, generation, conflict.ConflictId)) return;
            ClearFinancialGroupReview();
            StatusMessage = "Financial evidence review could not complete: " + GetRootErrorMessage(ex) + " Original requests and drafts remain retained.";
        }
        finally { IsFinancialGroupBusy = false; }
    }
}
