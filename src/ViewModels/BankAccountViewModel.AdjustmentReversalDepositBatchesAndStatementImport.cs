/*
 * Handles the bank-account screen's financial commands: reversing a posted adjustment, creating,
 * updating, reversing, correcting and exporting deposit batches, importing a bank statement file,
 * applying its matches, and adding accounts. The posting commands capture the organization, member
 * and selection before any prompt or file picker, re-check that state after the await, and then
 * post through RunFinancialPostingAsync with one delegate that calls the service and another that
 * builds the success message. Statement import leaves the parsed document, its scope and its file
 * name in fields. ApplyStatementMatchesAsync later posts that document, and ResetStatementImport
 * clears those fields. Deposit candidate checkboxes feed a running count and total, guarded by a
 * re-entrancy flag.
 */
using CharitySync.Messages;
using CharitySync.Services;
using CharitySync.Views;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.ObjectModel;
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace CharitySync.ViewModels;

public partial class BankAccountViewModel : IRecipient<SelectedOrganizationChangedMessage>
{
    /// <summary>
    /// Does nothing when any busy or posting flag is set, a reversal prompt is already open, the
    /// screen has unsaved changes, edit access is refused, no organization is loaded, or the
    /// selected adjustment is missing or has CanReverse false.
    /// </summary>
    [RelayCommand]
    public async Task ReverseFinancialAdjustmentAsync()
    {
        if (IsBusy || IsPostingFinancial || IsReadingStatement || _isConfirmingAdjustment || HasUnsavedChanges
            || !Access.RequireEdit(OperationStatus, "reverse a financial adjustment")
            || string.IsNullOrWhiteSpace(_currentOrgId)
            || SelectedFinancialAdjustment is not { CanReverse: true })
            return;

        // The prompt waits for the user, so the organization, member, account, workspace, selected
        // adjustment and adjustment draft are captured first, letting the code after the prompt
        // detect any switch made while it was open.
        var organizationId = _currentOrgId;
        var memberId = _authService?.GetCurrentMemberId();
        var selected = SelectedFinancialAdjustment;
        var accountId = SelectedAccount?.BankAccountId;
        var workspace = ActiveWorkspace;
        var adjustmentDraft = CaptureFinancialAdjustmentDraft(organizationId, memberId);
        var page = AppPage.Current;
        if (page is null)
            return;
        string? reason;
        // The flag blocks a second reversal prompt while this one is open, and the finally block
        // clears it even when the prompt throws.
        _isConfirmingAdjustment = true;
        try
        {
            reason = await page.DisplayPromptAsync("Reverse posted adjustment",
                "Enter the reason. CharitySync will create a linked reversal dated today and preserve the original record. Future-dated corrections cannot be reversed before their effective date.",
                "Reverse", "Cancel", "Required reason", maxLength: 1000, initialValue: "");
        }
        finally
        {
            _isConfirmingAdjustment = false;
        }
        // Cancels on a blank reason or on any change to the captured context. The selected
        // adjustment is compared by reference, so a reloaded row with equal values still counts as
        // changed. Reversibility, the busy flags and edit access are checked again because they
        // could also have changed during the prompt.
        if (string.IsNullOrWhiteSpace(reason)
            || organizationId != _currentOrgId
            || memberId != _authService?.GetCurrentMemberId()
            || accountId != SelectedAccount?.BankAccountId
            || workspace != ActiveWorkspace
            || !ReferenceEquals(selected, SelectedFinancialAdjustment)
            || adjustmentDraft != CaptureFinancialAdjustmentDraft(organizationId, memberId)
            || !selected.CanReverse
            || IsBusy || IsPostingFinancial || IsReadingStatement || HasUnsavedChanges
            || !Access.RequireEdit(OperationStatus, "reverse a financial adjustment"))
            return;

        // The reversal is dated today and sends the trimmed reason; the null-forgiving use is
        // sound because a blank reason returned above. The third delegate repeats the context
        // comparison so RunFinancialPostingAsync can test it after the post.
        await RunFinancialPostingAsync(organizationId, () => _financialAdjustments.ReverseAsync(
                organizationId, selected.FinancialAdjustmentId, DateTime.Today, reason!.Trim(), memberId),
            () => "A linked reversal is confirmed by the server. The original adjustment remains unchanged in history.",
            () => organizationId == _currentOrgId && memberId == _authService?.GetCurrentMemberId()
                && accountId == SelectedAccount?.BankAccountId && workspace == ActiveWorkspace && !HasUnsavedChanges
                && adjustmentDraft == CaptureFinancialAdjustmentDraft(organizationId, memberId));
    }

    /// <summary>
    /// Returns at once while the flag is set, and the flag is held while SelectAllDepositCandidates
    /// is written, so a path that reaches this method during that write does not recurse. Example:
    /// three candidates with two selected at 50 and 25 give a count of 2, a total of 75 and
    /// select-all false; selecting all three makes it true. An empty list always gives select-all
    /// false because of the Count &gt; 0 test.
    /// </summary>
    private void RecalculateSelectedDepositTotal()
    {
        if (_updatingDepositCandidateSelection) return;
        SelectedDepositCount = DepositCandidates.Count(candidate => candidate.IsSelected);
        HasSelectedDepositCandidates = SelectedDepositCount > 0;
        SelectedDepositTotal = DepositCandidates.Where(candidate => candidate.IsSelected).Sum(candidate => candidate.Amount);
        RefreshDraftDirtyState();
        _updatingDepositCandidateSelection = true;
        SelectAllDepositCandidates = DepositCandidates.Count > 0 && SelectedDepositCount == DepositCandidates.Count;
        _updatingDepositCandidateSelection = false;
    }

    /// <summary>
    /// Posts the checked candidates as one deposit. The account comes from the selected account and
    /// falls back to the selected statement's account. The message delegate reads result with a
    /// null-forgiving operator, so it relies on the post delegate having assigned it.
    /// </summary>
    [RelayCommand]
    public async Task CreateDepositBatchAsync()
    {
        if (IsPostingFinancial || !Access.RequireEdit(OperationStatus, "create a deposit") || string.IsNullOrWhiteSpace(_currentOrgId)) return;
        var organizationId = _currentOrgId!;
        var accountId = SelectedAccount?.BankAccountId ?? SelectedStatement?.Account?.BankAccountId;
        if (string.IsNullOrWhiteSpace(accountId)) { OperationStatus.ShowWarning("Select a bank account before creating a deposit."); return; }
        // Only checked candidates contribute income ids; an empty selection stops with a warning
        // before any server call.
        var ids = DepositCandidates.Where(candidate => candidate.IsSelected).Select(candidate => candidate.IncomeId).ToArray();
        if (ids.Length == 0) { OperationStatus.ShowWarning("Select at least one receipt."); return; }
        var date = DepositBatchDate;
        var reference = DepositBatchReference;
        var actor = _authService?.GetCurrentMemberId();
        DepositBatchResult? result = null;
        await RunFinancialPostingAsync(organizationId, async () => result = await _reconciliation.CreateDepositBatchAsync(organizationId, accountId, date, reference, ids, actor),
            () => $"Deposit confirmed by the server for {result!.TotalAmount:C}. Every receipt allocation was included; depositing is not proof that the bank has cleared it.");
    }

    /// <summary>
    /// Sends the selected batch's current DepositDate and Reference, as edited on the row, without
    /// a confirmation prompt; the values are read before the await.
    /// </summary>
    [RelayCommand]
    public async Task UpdateDepositBatchAsync()
    {
        if (IsPostingFinancial || !Access.RequireEdit(OperationStatus, "update a deposit") || string.IsNullOrWhiteSpace(_currentOrgId) || SelectedDepositBatch is null) return;
        var organizationId = _currentOrgId!;
        var batch = SelectedDepositBatch;
        var date = batch.DepositDate;
        var reference = batch.Reference;
        await RunFinancialPostingAsync(organizationId, () => _reconciliation.UpdateDepositBatchAsync(organizationId, batch.DepositBatchId, date, reference),
            () => "Deposit date and reference confirmed by the server. The complete deposit was updated together.");
    }

    /// <summary>
    /// Reversed batches are ignored. The user supplies a reason in one prompt and confirms in a
    /// second one. After that, the organization, the batch instance and Access.CanEdit are checked
    /// again, because the selection or permission may have changed while the dialogs were open.
    /// </summary>
    [RelayCommand]
    public async Task ReverseDepositBatchAsync()
    {
        if (IsPostingFinancial || !Access.RequireEdit(OperationStatus, "reverse a deposit") || string.IsNullOrWhiteSpace(_currentOrgId) || SelectedDepositBatch is null || SelectedDepositBatch.IsReversed) return;
        var organizationId = _currentOrgId!;
        var batch = SelectedDepositBatch;
        var actor = _authService?.GetCurrentMemberId();
        // Without a current page no prompt can be shown, so the command stops.
        var page = AppPage.Current;
        if (page is null)
            return;
        var reason = await page.DisplayPromptAsync("Reverse deposit",
            "Enter the reason. The original batch and slip remain in history; the complete receipts become undeposited.", "Continue", "Cancel", "Reason for reversal");
        if (string.IsNullOrWhiteSpace(reason))
            return;
        if (!await page.DisplayAlertAsync("Confirm deposit reversal",
                $"Reverse the {batch.DepositDate:d} deposit for {batch.TotalAmount:C}?", "Reverse", "Cancel")
            || _currentOrgId != organizationId || !ReferenceEquals(batch, SelectedDepositBatch) || !Access.CanEdit)
            return;
        // The reason is passed as typed; the batch id and actor were captured before the prompts.
        await RunFinancialPostingAsync(organizationId, () => _reconciliation.ReverseDepositBatchAsync(organizationId, batch.DepositBatchId, reason, actor),
            () => "Deposit reversal confirmed by the server. Its original slip is retained and its receipts are undeposited and uncleared.");
    }

    /// <summary>
    /// Follows the same prompts and re-checks as a plain reversal, but calls
    /// ReverseForCorrectionAsync, which returns a draft for a replacement deposit. Creating that
    /// replacement is left to CreateDepositBatchAsync once the user has reviewed the prefilled
    /// values.
    /// </summary>
    [RelayCommand]
    public async Task CorrectDepositBatchAsync()
    {
        if (IsPostingFinancial || !Access.RequireEdit(OperationStatus, "correct a deposit") || string.IsNullOrWhiteSpace(_currentOrgId) || SelectedDepositBatch is null || SelectedDepositBatch.IsReversed) return;
        var organizationId = _currentOrgId!;
        var batch = SelectedDepositBatch;
        var actor = _authService?.GetCurrentMemberId();
        var page = AppPage.Current;
        if (page is null)
            return;
        var reason = await page.DisplayPromptAsync("Correct deposit", "Enter why the deposit needs correction. Its reversal must first be confirmed by the server; the replacement deposit is a separate reviewed step.", "Continue", "Cancel", "Correction reason");
        if (string.IsNullOrWhiteSpace(reason))
            return;
        if (!await page.DisplayAlertAsync("Confirm correction",
                $"Reverse {batch.TotalAmount:C} and prepare the same receipts for a replacement deposit?", "Reverse and prepare", "Cancel")
            || _currentOrgId != organizationId || !ReferenceEquals(batch, SelectedDepositBatch) || !Access.CanEdit)
            return;
        DepositCorrectionDraft? draft = null;
        // When RunFinancialPostingAsync reports false, the form is left untouched.
        if (!await RunFinancialPostingAsync(organizationId,
                async () => draft = await _reconciliation.ReverseForCorrectionAsync(organizationId, batch.DepositBatchId, reason, actor),
                () => "Original deposit reversal confirmed and preserved. Review the replacement draft and choose Create deposit."))
            return;
        // A switch of organization during the post, or a null draft, leaves the form as it is
        // rather than filling it with another organization's receipts.
        if (_currentOrgId != organizationId || draft is null)
            return;
        DepositBatchDate = draft.DepositDate;
        DepositBatchReference = draft.Reference;
        // An ordinal set gives exact, case-sensitive id matching. Every candidate is set
        // explicitly, so receipts outside the draft are unchecked and the selection equals the
        // draft's receipts where they are still listed.
        var ids = draft.IncomeIds.ToHashSet(StringComparer.Ordinal);
        foreach (var candidate in DepositCandidates)
            candidate.IsSelected = ids.Contains(candidate.IncomeId);
    }

    /// <summary>
    /// Loads the slip for the selected batch, builds a one-section PDF document and opens it. Any
    /// failure, including loading, export or launch, is routed to ReportFailure with a user
    /// message.
    /// </summary>
    [RelayCommand]
    public async Task ExportDepositSlipAsync()
    {
        if (string.IsNullOrWhiteSpace(_currentOrgId) || SelectedDepositBatch is null) return;
        try
        {
            var slip = await _reconciliation.LoadDepositSlipAsync(_currentOrgId, SelectedDepositBatch.DepositBatchId);
            // A reversed batch's subtitle carries its reversal reason, so a printed slip cannot
            // pass as a live deposit.
            var status = slip.Batch.IsReversed ? $"REVERSED - {slip.Batch.ReversalReason}" : "Posted deposit";
            var export = new FinancialReportExportDocument("CharitySync Deposit Slip",
                $"{slip.BankAccountName} | {slip.Batch.DepositDate:d} | {slip.Batch.Reference} | {status}",
                [new FinancialReportExportSection("Deposit allocations", [
                    new FinancialReportExportColumn("Donation date", FinancialReportCellFormat.Date),
                    new FinancialReportExportColumn("Description", FinancialReportCellFormat.Text, 2),
                    new FinancialReportExportColumn("Amount", FinancialReportCellFormat.Currency)],
                    slip.Lines.Select(line => (IReadOnlyList<object?>)new object?[] { line.DonationDate, line.Description, line.Amount })
                        .Append(new object?[] { null, "Deposit total", slip.Batch.TotalAmount }).ToList())]);
            // The file name combines the deposit date in yyyyMMdd form with the batch id, so two
            // batches on the same day get distinct names.
            var file = await _financialReportExports.ExportPdfAsync(export, $"deposit-{slip.Batch.DepositDate:yyyyMMdd}-{slip.Batch.DepositBatchId}");
            StatusMessage = "Deposit slip created."; await Launcher.Default.OpenAsync(new OpenFileRequest("Open deposit slip", new ReadOnlyFile(file)));
        }
        catch (Exception ex) { _organizationLoads.ReportFailure(ex, OperationStatus, "exporting a deposit slip", "The deposit slip could not be created."); }
    }

    [RelayCommand]
    public async Task ImportStatementCsvAsync()
    {
        // The picker can legitimately wait for user input. Capture the prepared month while the request is valid,
        // then re-check that exact month after every await before parsing or persisting its file bytes.
        var organizationId = _currentOrgId;
        var account = SelectedAccount;
        var statement = SelectedStatement;
        var review = CurrentStatementReview;
        // Import needs a saved screen, an open (unreconciled) review, and a review that belongs to
        // both the selected account and the selected statement. Anything else shows one combined
        // warning.
        if (IsBusy || IsReadingStatement || IsPostingFinancial || HasUnsavedChanges
            || string.IsNullOrWhiteSpace(organizationId) || account is null || statement is null
            || review is null || review.IsReconciled
            || review.BankAccountId != account.BankAccountId
            || review.BankStatementCycleId != statement.BankStatementCycleId)
        {
            OperationStatus.ShowWarning("Save and select one open bank statement before importing transactions.");
            return;
        }

        try
        {
            // IsReadingStatement is set before the picker opens, so the commands that check it
            // stay blocked while the user is choosing a file; the finally block clears it on every
            // exit.
            IsReadingStatement = true;
            // The Android and Apple type lists include generic text and data types, so a file of
            // any format can be picked there; only the custom mapping step below looks at the
            // extension.
            var file = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "Select bank statement CSV, OFX, or QFX",
                FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.WinUI, new[] { ".csv", ".ofx", ".qfx" } },
                    { DevicePlatform.Android, new[] { "text/csv", "text/comma-separated-values", "application/x-ofx", "application/octet-stream" } },
                    { DevicePlatform.iOS, new[] { "public.comma-separated-values-text", "public.text", "public.data" } },
                    { DevicePlatform.MacCatalyst, new[] { "public.comma-separated-values-text", "public.text", "public.data" } }
                })
            });
            // A null result means the picker was cancelled.
            if (file is null || !SameReview(organizationId, account, statement, review)) return;
            await using var stream = await file.OpenReadAsync();
            using var reader = new StreamReader(stream);
            BankStatementColumnMapping? mapping = null;
            // A custom column mapping applies only to files ending in .csv, compared
            // case-insensitively; OFX and QFX files are analysed with a null mapping.
            if (UseCustomStatementMapping && Path.GetExtension(file.FileName).Equals(".csv", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(StatementDateColumn)
                    || (string.IsNullOrWhiteSpace(StatementAmountColumn)
                        && string.IsNullOrWhiteSpace(StatementCreditColumn)
                        && string.IsNullOrWhiteSpace(StatementDebitColumn)))
                {
                    throw new InvalidOperationException("A custom CSV mapping needs a date column and either an amount column or credit/debit columns.");
                }
                mapping = new BankStatementColumnMapping(StatementDateColumn, StatementDescriptionColumn,
                    StatementAmountColumn, StatementCreditColumn, StatementDebitColumn, StatementBalanceColumn);
                // The mapping is stored in preferences before analysis, so it persists even when
                // the file then fails to parse.
                SaveStatementMapping();
            }
            var source = _statementImport.Analyze(await reader.ReadToEndAsync(), file.FileName, mapping);
            if (!SameReview(organizationId, account, statement, review)) return;

            // When the file reports an account suffix, an account name with a different suffix
            // aborts the import. An account name with no suffix makes the user confirm the
            // pairing, and a missing page or Cancel stops the import. A file without a suffix
            // skips this check.
            var accountSuffix = source.AccountSuffix;
            if (accountSuffix is not null)
            {
                var profileSuffix = BankStatementImportService.FindAccountSuffix(account.AccountName);
                if (profileSuffix is not null && profileSuffix != accountSuffix)
                {
                    throw new InvalidOperationException($"The file is for account ending {accountSuffix}. Select that bank account before importing.");
                }
                if (profileSuffix is null
                    && (AppPage.Current is null || !await AppPage.Current!.DisplayAlertAsync(
                        "Confirm bank account", $"Does the bank account ending {accountSuffix} belong to {account.DisplayName}?",
                        "Use this account", "Cancel")))
                {
                    return;
                }
            }
            if (!SameReview(organizationId, account, statement, review)) return;

            // ForPeriod narrows the rows to the review's start and end dates. The duplicate check
            // tests both the narrowed and the whole-file fingerprints, so it refuses both a repeat
            // of the same period's rows and a repeat of the whole file.
            var document = _statementImport.ForPeriod(source, review.StartDate, review.EndDate);
            if (await _reconciliation.HasImportedStatementAsync(organizationId, review.BankAccountId, document.FileFingerprint)
                || await _reconciliation.HasImportedStatementAsync(organizationId, review.BankAccountId, source.FileFingerprint))
            {
                // The warning is shown only if the same review is still on screen, so it does not
                // land on a statement the user has since moved to.
                if (SameReview(organizationId, account, statement, review))
                    OperationStatus.ShowWarning("These bank records were already applied to this account for the selected statement.");
                return;
            }
            var suggestions = await _reconciliation.SuggestStatementMatchesAsync(
                organizationId, review.BankAccountId, document.Rows);
            if (!SameReview(organizationId, account, statement, review)) return;
            // The collection is replaced rather than appended to, so rows from an earlier import
            // do not linger.
            StatementMatches = new ObservableCollection<StatementMatchRow>(suggestions.Select(suggestion => new StatementMatchRow
            {
                Suggestion = suggestion,
                // A strong suggestion is selected by default; every default can be changed in the table.
                IsSelected = suggestion.HasMatch && suggestion.Confidence != "Review"
            }));
            // These fields are what ApplyStatementMatchesAsync later posts. The scope tuple
            // records the organization, account, cycle and period the document was built for, and
            // ResetStatementImport clears all of them.
            _importedStatementDocument = document;
            _importedStatementScope = (organizationId, review.BankAccountId, review.BankStatementCycleId,
                review.StartDate, review.EndDate);
            _importedStatementFileName = file.FileName;
            ImportedStatementName = file.FileName + $" ({document.ProfileName})";
            RefreshVisibleStatementMatches();
            // Rows dropped by ForPeriod are counted for the message. Example: a file of 40 rows
            // with 32 inside the statement period reports 32 reviewed rows and 8 outside the
            // period.
            var outsideRangeCount = source.Rows.Count - document.Rows.Count;
            StatusMessage = $"Reviewed {document.Rows.Count} bank rows for {review.StartDate:d} through {review.EndDate:d}. " +
                            $"{suggestions.Count(item => item.HasMatch)} suggestions and {suggestions.Count(item => !item.HasMatch)} rows to review." +
                            (outsideRangeCount > 0 ? $" {outsideRangeCount} rows fall outside this statement period." : string.Empty);
        }
        catch (Exception ex) { _organizationLoads.ReportFailure(ex, OperationStatus, "importing a bank statement", "The statement file could not be imported."); }
        finally { IsReadingStatement = false; }
    }

    /// <summary>
    /// True while the organization, account, statement and statement review captured when an
    /// import began are still the ones shown.
    /// </summary>
    private bool SameReview(string organizationId, BankAccount account, BankStatementCycle statement,
        StatementReview review) =>
        organizationId == _currentOrgId && ReferenceEquals(account, SelectedAccount)
        && ReferenceEquals(statement, SelectedStatement) && ReferenceEquals(review, CurrentStatementReview);

    /// <summary>
    /// Empties the match rows and the stored document, scope and file name, then rebuilds the
    /// visible list. It raises CanApplyStatementMatches so bound controls re-read it after the
    /// stored import is gone.
    /// </summary>
    private void ResetStatementImport()
    {
        StatementMatches.Clear();
        _importedStatementDocument = null;
        _importedStatementScope = null;
        _importedStatementFileName = null;
        ImportedStatementName = string.Empty;
        RefreshVisibleStatementMatches();
        OnPropertyChanged(nameof(CanApplyStatementMatches));
    }

    /// <summary>
    /// Null column names are stored as empty strings under fixed keys.
    /// </summary>
    private void SaveStatementMapping()
    {
        Preferences.Default.Set("StatementMapping.Date", StatementDateColumn ?? string.Empty);
        Preferences.Default.Set("StatementMapping.Description", StatementDescriptionColumn ?? string.Empty);
        Preferences.Default.Set("StatementMapping.Amount", StatementAmountColumn ?? string.Empty);
        Preferences.Default.Set("StatementMapping.Credit", StatementCreditColumn ?? string.Empty);
        Preferences.Default.Set("StatementMapping.Debit", StatementDebitColumn ?? string.Empty);
        Preferences.Default.Set("StatementMapping.Balance", StatementBalanceColumn ?? string.Empty);
    }

    /// <summary>
    /// Posts only the checked suggestions from the stored import, together with its source file
    /// name. changed is assigned inside the post delegate and read by the message delegate.
    /// </summary>
    [RelayCommand]
    public async Task ApplyStatementMatchesAsync()
    {
        var organizationId = _currentOrgId;
        var accountId = SelectedAccount?.BankAccountId;
        var statementId = SelectedStatement?.BankStatementCycleId;
        if (IsPostingFinancial || IsBusy || !Access.RequireEdit(OperationStatus, "apply selected statement matches")
            || string.IsNullOrWhiteSpace(organizationId)) return;
        // Needs a selected account and statement and CanApplyStatementMatches true; otherwise it
        // shows one warning.
        if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(statementId) || !CanApplyStatementMatches)
        {
            OperationStatus.ShowWarning("Save and select one statement month before applying matches.");
            return;
        }
        var document = _importedStatementDocument;
        if (document is null)
        {
            OperationStatus.ShowWarning("Import a statement file before applying matches.");
            return;
        }
        var selected = StatementMatches.Where(item => item.IsSelected).Select(item => item.Suggestion).ToArray();
        if (selected.Length == 0)
        {
            OperationStatus.ShowWarning("Select the matched bank rows to apply.");
            return;
        }
        var sourceFileName = _importedStatementFileName;
        var changed = 0;
        await RunFinancialPostingAsync(organizationId, async () => changed = await _reconciliation.ApplyStatementImportAsync(
            organizationId, accountId, document, sourceFileName, selected, _authService?.GetCurrentMemberId(), default, statementId),
            () => $"{changed} bank matches are confirmed for the selected statement. Complete transactions and import evidence were saved together; review the difference before finalizing.");
    }

    private void RefreshVisibleStatementMatches()
    {
        // A new collection is built on each refresh, holding only unmatched rows when
        // ShowUnmatchedStatementRowsOnly is set. The two count properties are raised because they
        // are not tied to this property.
        VisibleStatementMatches = new ObservableCollection<StatementMatchRow>(
            ShowUnmatchedStatementRowsOnly ? StatementMatches.Where(row => !row.HasMatch) : StatementMatches);
        OnPropertyChanged(nameof(SuggestedStatementMatchCount));
        OnPropertyChanged(nameof(UnmatchedStatementRowCount));
    }

    // Direct edits and lazy row hydration must save the exact row; the last visible row is not enough.
    private void MarkDepositBatchChanged(DepositBatchRow row)
    {
        // While _suppressWorkspaceRefresh is set, changes are not recorded as user edits, so the
        // selection and the unsaved flag stay as they are.
        if (_suppressWorkspaceRefresh)
            return;
        SelectedDepositBatch = row;
        HasUnsavedDepositChanges = true;
    }

    [RelayCommand]
    public void Recalculate()
    {
        ComputeBalances();
    }

    [RelayCommand]
    public void AddAccount()
    {
        // Adding an account requires edit access.
        if (!Access.RequireEdit(OperationStatus, "add a bank account"))
            return;

        // The new account starts as a checking account owned by this view model and is subscribed
        // so that later field edits mark the accounts as unsaved.
        var account = new BankAccount
        {
            AccountType = "Checking",
            Owner = this
        };
        account.PropertyChanged += Account_PropertyChanged;
        Accounts.Add(account);
        // Selecting the account, unlocking the account list and switching to the settings
        // workspace open it for editing. The unsaved flag is set because the account exists only
        // locally until it is saved.
        SelectedAccount = account;
        AccountsLocked = false;
        ActiveWorkspace = "Account settings";
        HasUnsavedAccountChanges = true;
    }

    private void Account_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Any property change marks the accounts unsaved unless _suppressWorkspaceRefresh is set.
        if (!_suppressWorkspaceRefresh)
            HasUnsavedAccountChanges = true;
        // A picker reads an account's name only when the account enters the list, so a renamed
        // account is put back in its place for the pickers to show the new name.
        if (e.PropertyName is nameof(BankAccount.AccountName) or nameof(BankAccount.BankName) && sender is BankAccount account && Accounts.IndexOf(account) is var index and >= 0)
            Accounts[index] = account;
    }
}
