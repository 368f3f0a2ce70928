/*
 * Manages bank statement drafts, accounting period close and reopen, general ledger export,
 * organization switching, bank account saving, and reading and finalizing statement
 * reconciliations. Most commands that wait on a dialog or the server first copy the organization
 * id, member id, period dates or selected statement, then compare those copies with the live
 * values after each await and stop without acting if any changed. Workspace refreshes are held
 * back by the _suppressWorkspaceRefresh flag, and a stale statement read is detected with the
 * _statementInspectionVersion counter. Server-side financial changes go through
 * RunFinancialPostingAsync, scoped to the captured organization.
 */
using System.Threading;
using CharitySync.Data.Entities;
using CharitySync.Messages;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.ViewModels;

public partial class BankAccountViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    /// <summary>
    /// Flips the lock only when RequireEdit grants edit access; otherwise the lock state is left as
    /// it was.
    /// </summary>
    [RelayCommand]
    public void ToggleLock()
    {
        if (Access.RequireEdit(OperationStatus, "edit bank accounts"))
            AccountsLocked = !AccountsLocked;
    }

    [RelayCommand]
    public void AddStatement()
    {
        // A second draft is refused while the current one has unsaved edits, so only one unsaved
        // statement exists at a time.
        if (HasUnsavedStatementChanges)
        {
            OperationStatus.ShowWarning("Save or cancel the current statement edits before adding another statement.");
            return;
        }
        if (!Access.RequireEdit(OperationStatus, "add a bank statement"))
            return;
        if (SelectedAccount == null)
        {
            // With no account selected, the first account is used; with no accounts at all, the
            // selection stays null.
            if (Accounts?.Count > 0) SelectedAccount = Accounts[0];
        }

        // Finds the newest statement for the selected account by CycleDate, so the new draft
        // continues from where that one ended.
        var latest = Statements
            .Where(item => item.Account?.BankAccountId == SelectedAccount?.BankAccountId)
            .OrderByDescending(item => item.CycleDate)
            .FirstOrDefault();

        // With no earlier statement, the draft starts on the first day of the previous month.
        // Otherwise it starts the day after the latest cycle date, so a cycle ending on the 31st
        // gives a start on the 1st of the next month.
        var start = latest is null
            ? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1)
            : latest.CycleDate.Date.AddDays(1);

        // The cycle ends on the last day of the start's month: the first of that month, plus one
        // month, minus one day. A start on the 10th of a 30-day month gives an end on the 30th.
        // The opening balance carries over the previous statement's total, or 0 when there is
        // none.
        var statement = new BankStatementCycle
        {
            Account = SelectedAccount!,
            StatementStartDate = start,
            CycleDate = new DateTime(start.Year, start.Month, 1).AddMonths(1).AddDays(-1),
            OpeningBalance = latest?.StatementTotal ?? 0
        };

        // Subscribing here lets later field edits on the draft set HasUnsavedStatementChanges and
        // resync the form.
        statement.PropertyChanged += Cycle_PropertyChanged;
        Statements.Insert(0, statement);
        // While the flag is raised, persisted-field notifications in Cycle_PropertyChanged don't
        // set the unsaved flag. The year filter is reset to "All years" so the new draft appears
        // in the rebuilt visible list.
        _suppressWorkspaceRefresh = true;
        SelectedStatementYear = "All years";
        RefreshStatementYearFilters();
        RefreshVisibleStatements();
        _suppressWorkspaceRefresh = false;
        // The draft is selected first, then editing and unsaved are set, so it counts as unsaved
        // even before any field is typed.
        SelectedStatement = statement;
        IsStatementEditing = true;
        HasUnsavedStatementChanges = true;
    }

    // ── Right-click delete ────────────────────────────────────────────────────

    [RelayCommand]
    public Task DeleteStatementAsync()
    {
        // Does nothing while a financial posting runs, without edit access, or with no selection.
        if (IsPostingFinancial
            || !Access.RequireEdit(OperationStatus, "remove a statement draft")
            || SelectedStatement is null)
            return Task.CompletedTask;

        // A persisted statement is atomically deleted only after its complete
        // delete request reaches the server. Local UI state never implies
        // removal from the server.
        if (HasPersistedSelectedStatement)
            return DeleteSelectedStatementAtomicallyAsync();

        // Unsaved statement — remove from in-memory collection only.
        var item = SelectedStatement;
        // Unsubscribing before removal stops the discarded draft from raising further
        // unsaved-change notifications.
        item.PropertyChanged -= Cycle_PropertyChanged;
        Statements.Remove(item);
        VisibleStatements.Remove(item);
        // Selection falls to the first remaining visible statement, or null when the list is
        // empty.
        SelectedStatement = VisibleStatements.FirstOrDefault();
        // A draft that already carries a cycle id may match a request still pending on the server,
        // so the user is warned instead of the request being treated as gone.
        if (!string.IsNullOrWhiteSpace(item.BankStatementCycleId))
            OperationStatus.ShowWarning("The screen draft was removed. Any original request awaiting server confirmation remains saved; review pending postings before creating a replacement.");

        return Task.CompletedTask;
    }

    /// <summary>
    /// Reacts to changes on any subscribed cycle. Any of six persisted fields changing marks
    /// unsaved statement edits unless suppressed. Further handling applies only to the selected
    /// statement: it refreshes form guards, discards the previous balance check, follows account
    /// changes, and resyncs the form fields.
    /// </summary>
    private void Cycle_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not BankStatementCycle cycle) return;

        var persistedFieldChanged = e.PropertyName is nameof(BankStatementCycle.Account)
            or nameof(BankStatementCycle.StatementStartDate)
            or nameof(BankStatementCycle.CycleDate)
            or nameof(BankStatementCycle.OpeningBalance)
            or nameof(BankStatementCycle.StatementTotal)
            or nameof(BankStatementCycle.InterestEarned);
        if (!_suppressWorkspaceRefresh && persistedFieldChanged)
            HasUnsavedStatementChanges = true;

        // Edits to statements other than the selected one only set the unsaved flag; they don't
        // touch the form.
        if (!ReferenceEquals(cycle, SelectedStatement)) return;

        // Reconciled state changes which fields are editable and whether finalizing is allowed, so
        // only those two guards are re-raised.
        if (e.PropertyName == nameof(BankStatementCycle.IsReconciled))
        {
            // Notify the form guards only; this changes a form
            // guard, not persisted input.
            OnPropertyChanged(nameof(CanEditStatementFields));
            OnPropertyChanged(nameof(CanFinalizeStatement));
        }

        // A changed persisted field makes any earlier balance check for this statement out of
        // date.
        if (persistedFieldChanged)
            ResetStatementInspection();

        if (e.PropertyName == nameof(BankStatementCycle.Account) && cycle.Account is not null)
        {
            // Changing the account on the form refreshes the visible
            // account's saved records without modifying local inputs.
            if (cycle.Account.BankAccountId != SelectedAccount?.BankAccountId)
            {
                // The flag is raised only for the account assignment; the visible list and a
                // workspace refresh are then triggered explicitly, once.
                _suppressWorkspaceRefresh = true;
                SelectedAccount = cycle.Account;
                _suppressWorkspaceRefresh = false;
                RefreshVisibleStatements();
                QueueWorkspaceRefresh();
            }
        }

        // Resync runs last, after any account switch, so form values reflect the statement's final
        // state.
        if (persistedFieldChanged)
            SyncFromSelectedStatement();
    }

    /// <summary>
    /// Lets a list row set the current statement directly.
    /// </summary>
    [RelayCommand]
    public void SelectStatement(BankStatementCycle cycle) => SelectedStatement = cycle;

    [RelayCommand]
    public async Task CloseAccountingPeriodAsync()
    {
        // Needs accounting controls, a current organization and edit access. Drafts, busy work,
        // postings and statement reads block closing.
        if (_accountingControls is null
            || string.IsNullOrWhiteSpace(_currentOrgId)
            || !Access.RequireEdit(OperationStatus, "close an accounting period"))
            return;
        if (HasUnsavedChanges || IsBusy || IsPostingFinancial || IsReadingStatement)
        {
            OperationStatus.ShowWarning("Save or clear drafts and wait for financial operations before closing books.");
            return;
        }

        // These values are captured before the prompts and compared again afterwards, so a change
        // made while a dialog is open cancels the close.
        var organizationId = _currentOrgId;
        var memberId = _authService?.GetCurrentMemberId();
        var periodStart = AccountingPeriodStart.Date;
        var periodEnd = AccountingPeriodEnd.Date;
        var page = AppPage.Current;
        var reason = page is null ? null : await page.DisplayPromptAsync(
            "Close accounting period",
            "Explain why the organization's books are ready to close. Statements for every active bank account in the range must already be reconciled.",
            "Close period", "Cancel");
        // A cancelled or blank reason ends the command; the close needs a reason.
        if (string.IsNullOrWhiteSpace(reason))
            return;

        if (page is null || !await page.DisplayAlertAsync(
            "Confirm period close",
            $"Lock the organization's financial activity for ALL accounts from {periodStart:d} through {periodEnd:d}?",
            "Close", "Cancel"))
            return;
        // Returns silently if the organization, member, period or busy state changed during either
        // dialog.
        if (organizationId != _currentOrgId || memberId != _authService?.GetCurrentMemberId()
            || periodStart != AccountingPeriodStart.Date || periodEnd != AccountingPeriodEnd.Date
            || HasUnsavedChanges || IsBusy || IsReadingStatement)
            return;

        // After the server closes the period, HasCurrentLedgerExport is cleared, so a ledger
        // exported earlier is not shown as current.
        await RunFinancialPostingAsync(organizationId, async () =>
        {
            await _accountingControls.ClosePeriodAsync(organizationId, periodStart, periodEnd, reason, memberId);
            HasCurrentLedgerExport = false;
        }, () => "Accounting period closed by the server for all accounts. The verified balanced ledger fingerprint and audit history are saved.");
    }

    [RelayCommand]
    public async Task ReopenAccountingPeriodAsync()
    {
        // Reopening targets the selected period close record, so a selection is required along
        // with edit access.
        if (_accountingControls is null
            || string.IsNullOrWhiteSpace(_currentOrgId)
            || SelectedPeriodClose is null
            || !Access.RequireEdit(OperationStatus, "reopen an accounting period"))
            return;
        if (HasUnsavedChanges || IsBusy || IsPostingFinancial || IsReadingStatement)
        {
            OperationStatus.ShowWarning("Save or clear drafts and wait for financial operations before reopening books.");
            return;
        }

        var organizationId = _currentOrgId;
        var memberId = _authService?.GetCurrentMemberId();
        var closeId = SelectedPeriodClose.FinancialPeriodCloseId;
        // With an auth service present, the user needs at least Edit on OrganizationAccessView for
        // this organization.
        var authorized = _authService is null ||
            await _authService.GetViewAccessLevelForCurrentUserAsync("OrganizationAccessView", organizationId)
                >= ViewAccessLevel.Edit;
        if (!authorized)
        {
            OperationStatus.ShowWarning("An organization administrator must reopen accounting periods with an audit reason.");
            return;
        }
        var page = AppPage.Current;
        var reason = page is null ? null : await page.DisplayPromptAsync(
            "Reopen accounting period",
            "Enter the correction reason. Later closed periods must be reopened first.",
            "Reopen", "Cancel");
        if (string.IsNullOrWhiteSpace(reason))
            return;
        // Also confirms that the same close record is still selected after the prompt.
        if (organizationId != _currentOrgId || memberId != _authService?.GetCurrentMemberId()
            || closeId != SelectedPeriodClose?.FinancialPeriodCloseId
            || HasUnsavedChanges || IsBusy || IsReadingStatement)
            return;

        await RunFinancialPostingAsync(organizationId, async () =>
        {
            // The reopen also clears the current-export flag, as closing does.
            await _accountingControls.ReopenPeriodAsync(organizationId, closeId, reason, memberId);
            HasCurrentLedgerExport = false;
        }, () => "Accounting period reopened by the server with an audit reason. Original close evidence is retained. Bank statements stay reconciled until separately reopened.");
    }

    [RelayCommand]
    public Task ExportGeneralLedgerPdfAsync() => ExportGeneralLedgerAsync(pdf: true);

    [RelayCommand]
    public Task ExportGeneralLedgerExcelAsync() => ExportGeneralLedgerAsync(pdf: false);

    /// <summary>
    /// Builds the ledger snapshot for the current organization and period, turns it into a
    /// single-section report, writes PDF or Excel, then opens the file.
    /// </summary>
    private async Task ExportGeneralLedgerAsync(bool pdf)
    {
        if (_accountingControls is null || string.IsNullOrWhiteSpace(_currentOrgId)) return;
        try
        {
            var organizationId = _currentOrgId;
            var periodStart = AccountingPeriodStart.Date;
            var periodEnd = AccountingPeriodEnd.Date;
            var snapshot = await _accountingControls.BuildGeneralLedgerAsync(organizationId, periodStart, periodEnd);
            // Each row has eight cells in the same order as the columns below. A final totals row
            // puts "Totals" under Description and the snapshot's debit and credit totals under
            // their columns.
            var rows = snapshot.Lines.Select(line => (IReadOnlyList<object?>)new object?[]
            {
                line.Date, line.SourceType, line.SourceId, line.Description,
                line.Account, line.Fund, line.Debit, line.Credit
            })
                .Append((IReadOnlyList<object?>)new object?[]
                {
                    null, null, null, "Totals", null, null, snapshot.DebitTotal, snapshot.CreditTotal
                })
                .ToList();
            // The subtitle carries the snapshot's SHA-256 value, so a printed ledger can be
            // matched to the fingerprint the server reports.
            var document = new FinancialReportExportDocument(
                "CharitySync General Ledger",
                $"All organization accounts | {periodStart:d} through {periodEnd:d} | SHA-256 {snapshot.Sha256}",
                new[]
                {
                    new FinancialReportExportSection("General ledger", new[]
                    {
                        new FinancialReportExportColumn("Date", FinancialReportCellFormat.Date),
                        new FinancialReportExportColumn("Source", WidthWeight: 1),
                        new FinancialReportExportColumn("Source ID", WidthWeight: 1),
                        new FinancialReportExportColumn("Description", WidthWeight: 2),
                        new FinancialReportExportColumn("Account", WidthWeight: 1.5),
                        new FinancialReportExportColumn("Fund", WidthWeight: 1),
                        new FinancialReportExportColumn("Debit", FinancialReportCellFormat.Currency, 1),
                        new FinancialReportExportColumn("Credit", FinancialReportCellFormat.Currency, 1)
                    }, rows)
                });
            // The file name holds the period start and end as yyyyMMdd.
            var fileName = $"general-ledger-{periodStart:yyyyMMdd}-{periodEnd:yyyyMMdd}";
            var path = pdf
                ? await _financialReportExports.ExportPdfAsync(document, fileName)
                : await _financialReportExports.ExportExcelAsync(document, fileName);
            // If the organization or period changed during export, the file remains written but is
            // neither marked current nor opened.
            if (organizationId != _currentOrgId || periodStart != AccountingPeriodStart.Date
                || periodEnd != AccountingPeriodEnd.Date)
                return;
            HasCurrentLedgerExport = true;
            OperationStatus.Complete($"General ledger {(pdf ? "PDF" : "Excel file")} created.");
            await Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(
                new Microsoft.Maui.ApplicationModel.OpenFileRequest("Open general ledger", new Microsoft.Maui.Storage.ReadOnlyFile(path)));
        }
        catch (Exception ex)
        {
            // Any failure, including in the snapshot, the export or the launch, is reported
            // through the shared failure handler.
            _organizationLoads.ReportFailure(ex, OperationStatus, "exporting the general ledger",
                "The general ledger could not be exported.");
        }
    }

    /// <summary>
    /// Organization changes run through _organizationLoads with the message's id. The user must
    /// agree to discard unsaved work first, or the switch is abandoned.
    /// </summary>
    public void Receive(SelectedOrganizationChangedMessage message)
    {
        _organizationLoads.Run(message.OrganizationId, async (organizationId, _) =>
        {
            if (!await ConfirmDiscardUnsavedChangesAsync("switch organizations"))
                return;
            // _allowUnsavedReload is raised only for this reload and cleared in finally even if
            // LoadAsync throws. The inspection is reset before the org id changes, so an in-flight
            // read for the old organization is discarded.
            _allowUnsavedReload = true;
            try
            {
                ResetStatementInspection();
                _currentOrgId = organizationId;
                await LoadAsync();
            }
            finally { _allowUnsavedReload = false; }
        }, OperationStatus, "loading account information after an organization change",
            "Account information could not be loaded for the selected organization.");
    }

    [RelayCommand]
    public async Task SaveAccountsAsync()
    {
        if (!Access.RequireEdit(OperationStatus, "save bank account changes"))
            return;

        // The mutation scope is held until the method returns, including on early returns and
        // exceptions.
        using var mutation = Access.BeginMutation();
        StatusMessage = string.Empty;

        try
        {
            // Validate duplicate account names in memory before hitting the DB.
            var duplicate = Accounts
                .Where(a => !string.IsNullOrWhiteSpace(a.AccountName))
                .GroupBy(a => a.AccountName.Trim().ToLowerInvariant())
                .FirstOrDefault(g => g.Count() > 1);

            if (duplicate is not null)
            {
                StatusMessage = $"Duplicate account name detected: '{duplicate.Key}'. " +
                                "Each account name must be unique per organization.";
                return;
            }

            await using var db = await _sessions.OpenAsync(CancellationToken.None);

            foreach (var account in Accounts)
            {
                // Rows without both a bank name and an account name are skipped, not saved.
                if (string.IsNullOrWhiteSpace(account.BankName) ||
                    string.IsNullOrWhiteSpace(account.AccountName))
                    continue;

                var orgId = _currentOrgId ?? "1";

                // Rows with an id match on that id; rows without one match on the exact bank name
                // and account name within the organization.
                var existing = !string.IsNullOrWhiteSpace(account.BankAccountId)
                    ? await db.BankAccounts.FirstOrDefaultAsync(x =>
                        x.OrganizationId == orgId &&
                        x.BankAccountId == account.BankAccountId)
                    : await db.BankAccounts.FirstOrDefaultAsync(x =>
                        x.OrganizationId == orgId &&
                        x.BankName == account.BankName &&
                        x.AccountName == account.AccountName);

                if (existing is not null)
                {
                    existing.BankName = account.BankName;
                    existing.AccountName = account.AccountName;
                    existing.AccountType = account.AccountType;
                    existing.IsPrimary = account.IsPrimary;
                    // The stored id is written back to the row, so a row matched by name keeps the
                    // database id from then on.
                    account.BankAccountId = existing.BankAccountId;
                    db.BankAccounts.Update(existing);
                }
                else
                {
                    var entity = new BankAccountEntity
                    {
                        OrganizationId = orgId,
                        BankName = account.BankName,
                        AccountType = account.AccountType,
                        AccountName = account.AccountName,
                        IsPrimary = account.IsPrimary
                    };
                    db.BankAccounts.Add(entity);
                    // The row takes whatever id the new entity holds after Add.
                    account.BankAccountId = entity.BankAccountId;
                }
            }

            // Enforce single primary per org
            var org = _currentOrgId ?? "1";
            // Extra primaries are demoted in the same SaveChangesAsync as the account edits. With
            // three primaries, the first by bank name and then account name keeps the flag and the
            // other two are cleared.
            var primaries = await db.BankAccounts
                .Where(x => x.OrganizationId == org && x.IsPrimary)
                .OrderBy(x => x.BankName)
                .ThenBy(x => x.AccountName)
                .ToListAsync();
            if (primaries.Count > 1)
            {
                // The deterministic primary is the first by bank and account name. Any
                // other legacy primary is demoted only after this save
                // transaction has completely succeeded; a failed save does not
                // itself change business data.
                foreach (var extraPrimary in primaries.Skip(1))
                {
                    extraPrimary.IsPrimary = false;
                    db.BankAccounts.Update(extraPrimary);
                }
            }

            // The count of written rows picks the message; zero rows gives "No changes." The list
            // is locked again after a successful save.
            var count = await db.SaveChangesAsync();
            HasUnsavedAccountChanges = false;
            AccountsLocked = true;
            StatusMessage = count > 0 ? "Accounts saved." : "No changes.";
        }
        catch (DbUpdateException ex)
        {
            // The unique-index name, or "UNIQUE" in the inner message, is reported as a duplicate
            // account name. Other update errors show the exception message.
            if (ex.InnerException?.Message?.Contains("UX_BankAccounts_Org_AccountName", StringComparison.OrdinalIgnoreCase) == true ||
                ex.InnerException?.Message?.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase) == true)
                StatusMessage = "Save failed: duplicate account name for this organization.";
            else
                StatusMessage = $"Save failed: {ex.Message}";
        }
        catch (Exception ex)
        {
            _organizationLoads.ReportFailure(ex, OperationStatus, "saving bank accounts",
                "Bank accounts could not be saved.");
        }
    }

    [RelayCommand]
    public Task SaveStatementsAsync() => SaveSelectedStatementAtomicallyAsync();

    /// <summary>
    /// Availability comes from CanReadSelectedStatement; both read commands differ only in whether
    /// the record review panel is shown.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanReadSelectedStatement))]
    public Task CheckStatementBalanceAsync()
        => ReadSelectedStatementAsync(showRecords: false);

    [RelayCommand(CanExecute = nameof(CanReadSelectedStatement))]
    public Task ReviewStatementRecordsAsync()
        => ReadSelectedStatementAsync(showRecords: true);

    [RelayCommand]
    public void HideStatementRecords()
    {
        // Hides the panel only; the loaded review and balances stay in place.
        IsStatementReviewVisible = false;
    }

    private async Task ReadSelectedStatementAsync(
        bool showRecords,
        bool duringWorkspaceLoad = false)
    {
        var selected = SelectedStatement;
        var organizationId = _currentOrgId;
        // Only a saved statement with a cycle id can be read, within a current organization.
        if (selected is null || string.IsNullOrWhiteSpace(selected.BankStatementCycleId)
            || string.IsNullOrWhiteSpace(organizationId))
        {
            StatusMessage = "Save and select a statement before reconciling it.";
            return;
        }
        // Overlapping reads are refused. A busy workspace blocks reads except those started by the
        // workspace load itself.
        if (IsReadingStatement || (IsBusy && !duringWorkspaceLoad)) return;
        // The version is read before the await. If it moved by the time the review returns, the
        // result is dropped.
        var version = Volatile.Read(ref _statementInspectionVersion);
        IsReadingStatement = true;
        try
        {
            var review = await _reconciliation
                .LoadStatementReviewAsync(organizationId, selected.BankStatementCycleId);
            // Results are also dropped if the organization or the selected statement changed while
            // loading.
            if (version != Volatile.Read(ref _statementInspectionVersion)
                || organizationId != _currentOrgId || !ReferenceEquals(selected, SelectedStatement))
                return;
            var preview = review.Preview;
            OpeningBalance = preview.OpeningBalance;
            BookBalance = preview.BookEndingBalance;
            StatementEndingBalance = preview.StatementEndingBalance;
            ReconciledDifference = preview.Difference;
            CurrentStatementReview = review;
            // The reconciled flag comes from the server review, which re-raises the form guards
            // through Cycle_PropertyChanged.
            selected.IsReconciled = review.IsReconciled;
            RefreshStatementRecordViews();
            RefreshStatementAttention();
            // This only turns the panel on; a balance check leaves an already open panel visible.
            IsStatementReviewVisible = showRecords || IsStatementReviewVisible;
            BalanceCheckSummary =
                $"{review.BankAccountName} | {review.StartDate:d}–{review.EndDate:d} | " +
                $"{preview.IncomeCount} cleared receipt(s), {preview.ExpenseCount} cleared payment(s), " +
                $"{preview.AdjustmentCount} cleared adjustment(s). Difference: {preview.Difference:C}. " +
                $"Checked {DateTimeOffset.Now:t}; saved records only.";
            // Loads started by the workspace update the summary without replacing the status
            // message.
            if (!duringWorkspaceLoad)
                StatusMessage = $"Statement refreshed at {DateTimeOffset.Now:t}. Difference: {preview.Difference:C}. No records were changed.";
        }
        catch (Exception ex)
        {
            // Errors are reported only while the read is still current for the same organization.
            if (version == Volatile.Read(ref _statementInspectionVersion)
                && organizationId == _currentOrgId)
                _organizationLoads.ReportFailure(ex, OperationStatus, "reviewing the selected statement", "The statement records could not be loaded.");
        }
        finally { IsReadingStatement = false; }
    }

    // ── Statement reconciliation ──────────────────────────────────────────────

    [RelayCommand]
    public async Task FinalizeReconciliationAsync()
    {
        // Requires edit access, a finalizable selected statement and a current organization.
        if (!Access.RequireEdit(OperationStatus, "finalize reconciliation")
            || !CanFinalizeStatement || SelectedStatement is null || string.IsNullOrWhiteSpace(_currentOrgId))
            return;

        var selected = SelectedStatement;
        var organizationId = _currentOrgId;
        var memberId = _authService?.GetCurrentMemberId();
        var page = AppPage.Current;
        if (page is null || !await page.DisplayAlertAsync(
            "Finalize this statement",
            $"Reconcile {selected.Account?.DisplayName}: {selected.StatementStartDate:d} through {selected.CycleDate:d}? All included records will be confirmed together. " +
            "This does not close the organization's books.",
            "Finalize statement", "Cancel"))
            return;
        // After the dialog, the same member, organization and selected statement must still be in
        // place, and finalizing must still be allowed.
        if (organizationId != _currentOrgId || memberId != _authService?.GetCurrentMemberId()
            || !ReferenceEquals(selected, SelectedStatement) || !CanFinalizeStatement)
            return;

        // Finalization posts by the statement's cycle id within the captured organization, through
        // the shared posting runner.
        await RunFinancialPostingAsync(organizationId, () =>
            StatementPosting.FinalizeStatementAsync(organizationId, selected.BankStatementCycleId),
            () => "Statement finalization is confirmed by the server. Its complete reconciled records and balance check have been refreshed.");
    }
}
