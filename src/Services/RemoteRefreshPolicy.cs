/*
 * Decides how a screen reacts to tables that changed remotely: whether the change concerns it,
 * whether to defer the refresh, and which selected record to keep. Evaluate maps the view model's
 * type, or failing that the page type, to table-name prefixes and matches them against the changed
 * names without regard to case. On a match it checks for an edit in progress, first any focused
 * input on the page, then rules for each view model. It then fills the decision with a deferral
 * message and the key of the selected record.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace CharitySync.Services;

/// <summary>
/// The defaults describe an ignored change: no reason, no key, and the Ignore behavior.
/// </summary>
public sealed record RemoteRefreshDecision(
    bool IsRelevant,
    bool ShouldDefer,
    string? Reason = null,
    string? SelectedRecordKey = null,
    RemoteRefreshBehavior Behavior = RemoteRefreshBehavior.Ignore);

public sealed class RemoteRefreshPolicy : IRemoteRefreshPolicy
{
    public RemoteRefreshDecision Evaluate(
        Page? page,
        object? bindingContext,
        IReadOnlySet<string> changedTables)
    {
        // An empty set, a screen with no patterns, or no matching table each give IsRelevant false
        // and Behavior Ignore.
        if (changedTables.Count == 0)
            return new RemoteRefreshDecision(false, false);
        string[] patterns = GetRelevantTablePatterns(page, bindingContext);
        if (patterns.Length == 0
            || !changedTables.Any(table => patterns.Any(
                pattern => TableMatches(table, pattern))))
        {
            return new RemoteRefreshDecision(false, false);
        }
        // A deferred decision still carries the selected key, so the caller can keep the current
        // record and draft until the edit ends.
        bool defer = HasActiveEdit(page, bindingContext);
        return new RemoteRefreshDecision(
            true,
            defer,
            defer
                ? "Cloud changes are ready. Finish or cancel the current edit to display them."
                : null,
            GetSelectedRecordKey(bindingContext),
            defer
                ? RemoteRefreshBehavior.PreserveSelectedRecordAndDraft
                : RemoteRefreshBehavior.RefreshImmediately);
    }

    /// <summary>
    /// View model types are tested in order, and the page check runs only when the view model
    /// matched none of them. Patterns are prefixes: BudgetCategor matches BudgetCategory and
    /// BudgetCategories, and Fund matches Funds.
    /// </summary>
    private static string[] GetRelevantTablePatterns(Page? page, object? vm) => vm switch
    {
        ViewModels.BudgetViewModel =>
            ["Budget", "Funds", "Frequency"],
        ViewModels.IncomeViewModel =>
            ["Income", "IncomeType", "Funds", "Members", "Donor", "PaymentMethod",
             "BankAccount", "FinancialAdjustment"],
        ViewModels.ExpensesViewModel =>
            ["BudgetExpense", "ExpenseTransaction", "ExpenseVendor", "FinancialAdjustment",
             "FinancialPeriodClose", "BudgetCategor", "BankAccount", "Funds"],
        ViewModels.MessagingViewModel =>
            ["Groups", "GroupPhone", "GroupToMember", "Members", "PhoneNumbers",
             "EmailAddresses"],
        ViewModels.AttendanceViewModel =>
            ["Meetings", "AttendanceRecords", "MeetingHeadcounts", "Groups",
             "GroupToMemberXrefs", "Members"],
        ViewModels.MinutesViewModel =>
            ["Meetings", "MeetingMinutes", "Groups"],
        ViewModels.EventsCalendarViewModel =>
            ["Event"],
        ViewModels.TrainingViewModel =>
            ["Training", "Members"],
        ViewModels.BankAccountViewModel =>
            ["BankAccount", "BankStatement", "BankStatementImportSession", "Income",
             "BudgetExpense", "ExpenseTransaction", "ExpenseVendor", "FinancialAdjustment",
             "FinancialPeriodClose", "DepositBatch", "Fund"],
        ViewModels.FinancialReportsViewModel =>
            ["Income", "Budget", "Funds", "BankAccount", "Members", "Households",
             "FinancialAdjustment"],
        ViewModels.MaintenanceViewModel =>
            ["Maintenance", "Groups", "Members"],
        _ when page is Views.OrganizationAccessView =>
            ["Organizations", "OrganizationMember", "OrganizationRole", "Role",
             "ViewPermissions", "Groups", "Households", "PhoneCarrier", "PhoneType",
             "MembershipDefinition", "Funds", "IncomeType", "PaymentMethod", "DonorType",
             "BudgetCategor", "MaintenanceType", "MaintenanceArea"],
        _ => Array.Empty<string>()
    };

    private static bool HasActiveEdit(Page? page, object? vm)
    {
        // A focused Entry, Editor or other InputView anywhere in the page's visual tree counts as
        // an edit on every screen, including screens whose view model case below gives false.
        if (page?.GetVisualTreeDescendants()
                .OfType<InputView>()
                .Any(input => input.IsFocused) == true)
        {
            return true;
        }
        // Without focus, each view model has its own sign of unsaved work. Financial reports,
        // maintenance and the organization access page have none, so only focus defers them.
        return vm switch
        {
            ViewModels.BudgetViewModel viewModel => viewModel.SelectedItem is not null,
            ViewModels.IncomeViewModel viewModel => HasIncomeDraft(viewModel),
            ViewModels.ExpensesViewModel viewModel => HasExpenseDraft(viewModel),
            ViewModels.MessagingViewModel viewModel =>
                !string.IsNullOrWhiteSpace(viewModel.MessageVal)
                || !string.IsNullOrWhiteSpace(viewModel.EmailSubject),
            ViewModels.AttendanceViewModel viewModel => viewModel.IsMeetingLoaded,
            ViewModels.MinutesViewModel viewModel =>
                viewModel.SelectedMeeting is not null
                && !string.IsNullOrWhiteSpace(viewModel.SelectedRevisionHtml),
            ViewModels.EventsCalendarViewModel viewModel =>
                viewModel.SelectedDefinition is not null,
            ViewModels.TrainingViewModel viewModel =>
                viewModel.SelectedSession is not null,
            ViewModels.BankAccountViewModel viewModel => viewModel.HasSelectedStatement,
            _ => false
        };
    }

    /// <summary>
    /// The bank account key is the account name and the statement's cycle date in round-trip (O)
    /// format, joined by a colon; a null account leaves the name empty.
    /// </summary>
    private static string? GetSelectedRecordKey(object? vm) => vm switch
    {
        ViewModels.BudgetViewModel viewModel => viewModel.SelectedItem?.BudgetItemId,
        ViewModels.IncomeViewModel viewModel => EmptyToNull(viewModel.SelectedIncome?.IncomeId),
        ViewModels.ExpensesViewModel viewModel => HasExpenseDraft(viewModel)
            ? viewModel.SelectedExpense.BudgetExpenseId
            : null,
        ViewModels.MessagingViewModel viewModel => viewModel.SelectedGroup?.GroupId,
        ViewModels.AttendanceViewModel viewModel => viewModel.SelectedMeeting?.MeetingId,
        ViewModels.MinutesViewModel viewModel => viewModel.SelectedMeeting?.MeetingId,
        ViewModels.EventsCalendarViewModel viewModel =>
            viewModel.SelectedDefinition?.EventDefinitionId,
        ViewModels.TrainingViewModel viewModel => viewModel.SelectedSession?.TrainingSessionId,
        ViewModels.BankAccountViewModel viewModel =>
            viewModel.SelectedStatement is null
                ? null
                : $"{viewModel.SelectedStatement.Account?.AccountName}:{viewModel.SelectedStatement.CycleDate:O}",
        _ => null
    };

    private static string? EmptyToNull(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    private static bool HasIncomeDraft(ViewModels.IncomeViewModel value)
    {
        Data.Entities.IncomeModelViewEntity selected = value.SelectedIncome;
        // A saved id, a nonzero amount, a transaction id, notes or a donor name each count, so an
        // existing income and a partly typed new one both defer the refresh.
        return !string.IsNullOrWhiteSpace(selected.IncomeId)
            || selected.Amount != 0
            || !string.IsNullOrWhiteSpace(selected.TransactionId)
            || !string.IsNullOrWhiteSpace(selected.Notes)
            || !string.IsNullOrWhiteSpace(value.SelectedDonor?.FirstName)
            || !string.IsNullOrWhiteSpace(value.SelectedDonor?.LastName);
    }

    private static bool HasExpenseDraft(ViewModels.ExpensesViewModel value)
    {
        Data.Entities.BudgetExpenseEntity selected = value.SelectedExpense;
        // The expense id is not checked, so a selected expense with a zero amount, blank text and
        // no category is not a draft.
        return selected.Amount != 0
            || !string.IsNullOrWhiteSpace(selected.Vendor)
            || !string.IsNullOrWhiteSpace(selected.Description)
            || !string.IsNullOrWhiteSpace(selected.Memo)
            || value.SelectedBudgetCategory is not null;
    }

    /// <summary>
    /// Case is ignored, so a table named funds matches both Funds exactly and Fund as a prefix.
    /// </summary>
    private static bool TableMatches(string table, string pattern) =>
        table.Equals(pattern, StringComparison.OrdinalIgnoreCase)
        || table.StartsWith(pattern, StringComparison.OrdinalIgnoreCase);
}
