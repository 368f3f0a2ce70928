/*
 * Builds the financial reports page body in code as one vertical stack of labels, pickers, date
 * pickers, buttons, a switch and three lists. Each control binds by property path to whatever
 * binding context it inherits, so nothing here reads or computes figures itself. The two
 * row-template factories supply the item layouts for the fund-total and check-register lists,
 * using typed lambda bindings against their row types. All currency totals use the "C" format of
 * the current culture, while register amounts use plain "N2" numbers.
 */
namespace CharitySync.Views;
using CharitySync.ViewModels;

public partial class FinancialReportsView : ContentPage
{
    /// <summary>
    /// The children are created first and added in one block at the end, so the order of the
    /// Children list, not the order of creation, decides what appears on screen.
    /// </summary>
    private View CreateReportSections()
    {
        var uncodedCountLabel = new Label();
        // The count uses a bare {0}, so it shows as an unformatted number, unlike the currency
        // totals below.
        uncodedCountLabel.SetBinding(Label.TextProperty, new Binding("UncodedExpenseYtdCount", stringFormat: "Uncoded expenses this year: {0}"));

        var uncodedAmountLabel = new Label();
        uncodedAmountLabel.SetBinding(Label.TextProperty, new Binding("UncodedExpenseYtdAmount", stringFormat: "Uncoded expense amount this year: {0:C}"));

        // A new template instance is passed to each list, and its factory runs once per realized
        // row.
        var expenseSummaryList = new CollectionView { ItemTemplate = CreateExpenseSummaryRowTemplate() };
        expenseSummaryList.SetBinding(ItemsView.ItemsSourceProperty, "ExpenseSummary");

        var totalRevenueLabel = new Label();
        totalRevenueLabel.SetBinding(Label.TextProperty, new Binding("TotalRevenuePeriod", stringFormat: "Revenue for the period: {0:C}"));

        var totalExpensesLabel = new Label();
        totalExpensesLabel.SetBinding(Label.TextProperty, new Binding("TotalExpensesPeriod", stringFormat: "Expenses for the period: {0:C}"));

        var netIncomeLabel = new Label();
        netIncomeLabel.SetBinding(Label.TextProperty, new Binding("NetIncomePeriod", stringFormat: "Net income for the period: {0:C}"));

        var fundTotalsList = new CollectionView { ItemTemplate = CreateFundTotalRowTemplate() };
        fundTotalsList.SetBinding(ItemsView.ItemsSourceProperty, "FundTotals");

        var plannedBudgetLabel = new Label();
        // The nested path re-resolves when SummaryRow is replaced or when its YtdPlannedBudget
        // changes, as long as both raise change notifications.
        plannedBudgetLabel.SetBinding(Label.TextProperty, new Binding("SummaryRow.YtdPlannedBudget", stringFormat: "Planned budget to date: {0:C}"));

        var totalExpensesYtdLabel = new Label();
        totalExpensesYtdLabel.SetBinding(Label.TextProperty, new Binding("TotalExpensesYtd", stringFormat: "Expenses this year: {0:C}"));

        var treasurerTitleLabel = new Label();
        treasurerTitleLabel.SetBinding(Label.TextProperty, "TreasurerReportTitle");

        var treasurerPeriodEndLabel = new Label();
        treasurerPeriodEndLabel.SetBinding(Label.TextProperty, "TreasurerPeriodEndDisplay");

        // ItemDisplayBinding only chooses the text shown ("Name"). SelectedTreasurerMonth still
        // receives the whole option object, not the name string.
        var treasurerMonthPicker = new Picker { Title = "Treasurer month", ItemDisplayBinding = new Binding("Name") };
        treasurerMonthPicker.SetBinding(Picker.ItemsSourceProperty, "TreasurerMonthOptions");
        treasurerMonthPicker.SetBinding(Picker.SelectedItemProperty, "SelectedTreasurerMonth");

        // Without an ItemDisplayBinding, each year option is shown through its ToString result.
        var yearPicker = new Picker { Title = "Year" };
        yearPicker.SetBinding(Picker.ItemsSourceProperty, "YearOptions");
        yearPicker.SetBinding(Picker.SelectedItemProperty, "SelectedYear");

        // The two buttons only forward to bound commands, so any enabled state comes from those
        // commands' CanExecute.
        var expandSectionsButton = new Button { Text = "Expand sections" };
        expandSectionsButton.SetBinding(Button.CommandProperty, "ExpandTreasurerSectionsCommand");

        var collapseSectionsButton = new Button { Text = "Collapse sections" };
        collapseSectionsButton.SetBinding(Button.CommandProperty, "CollapseTreasurerSectionsCommand");

        var splitExportSwitch = new Switch();
        // The toggle is two-way by default, so flipping it writes SplitTreasurerExportSections
        // back. The layout description below is a separate bound string.
        splitExportSwitch.SetBinding(Switch.IsToggledProperty, "SplitTreasurerExportSections");

        var exportLayoutLabel = new Label();
        exportLayoutLabel.SetBinding(Label.TextProperty, "TreasurerExportLayoutDescription");

        var treasurerDataNoteLabel = new Label();
        treasurerDataNoteLabel.SetBinding(Label.TextProperty, "TreasurerDataNote");

        // The AutomationIds give UI tests a way to tell these pickers apart from the register
        // pickers further down, which bind the same two properties.
        var treasurerStartDatePicker = new DatePicker { AutomationId = "TreasurerStartDatePicker" };
        treasurerStartDatePicker.SetBinding(DatePicker.DateProperty, "StartDate");

        var treasurerEndDatePicker = new DatePicker { AutomationId = "TreasurerEndDatePicker" };
        treasurerEndDatePicker.SetBinding(DatePicker.DateProperty, "EndDate");

        // Accounts are shown by AccountName, and the selected account object is written back to
        // SelectedBankAccount.
        var bankAccountPicker = new Picker { Title = "Bank account", ItemDisplayBinding = new Binding("AccountName") };
        bankAccountPicker.SetBinding(Picker.ItemsSourceProperty, "BankAccounts");
        bankAccountPicker.SetBinding(Picker.SelectedItemProperty, "SelectedBankAccount");

        var checkRegisterList = new CollectionView { ItemTemplate = CreateCheckRegisterRowTemplate() };
        checkRegisterList.SetBinding(ItemsView.ItemsSourceProperty, "CheckRegisterRows");

        var depositsLabel = new Label();
        depositsLabel.SetBinding(Label.TextProperty, new Binding("CheckRegisterPeriodDeposits", stringFormat: "Deposits: {0:C}"));

        var withdrawalsLabel = new Label();
        withdrawalsLabel.SetBinding(Label.TextProperty, new Binding("CheckRegisterPeriodWithdrawals", stringFormat: "Withdrawals: {0:C}"));

        var endingBalanceLabel = new Label();
        endingBalanceLabel.SetBinding(Label.TextProperty, new Binding("CheckRegisterEndingBalance", stringFormat: "Ending balance: {0:C}"));

        // These pickers also bind StartDate and EndDate, so changing a date in either pair moves
        // the other pair to the same value.
        var registerStartDatePicker = new DatePicker { AutomationId = "RegisterStartDatePicker" };
        registerStartDatePicker.SetBinding(DatePicker.DateProperty, "StartDate");

        var registerEndDatePicker = new DatePicker { AutomationId = "RegisterEndDatePicker" };
        registerEndDatePicker.SetBinding(DatePicker.DateProperty, "EndDate");

        // The caption label placed just before splitExportSwitch is the switch's only visible
        // text, so the two should stay adjacent if the order changes.
        return new VerticalStackLayout
        {
            Children =
            {
                uncodedCountLabel,
                uncodedAmountLabel,
                expenseSummaryList,
                totalRevenueLabel,
                totalExpensesLabel,
                netIncomeLabel,
                fundTotalsList,
                plannedBudgetLabel,
                totalExpensesYtdLabel,
                treasurerTitleLabel,
                treasurerPeriodEndLabel,
                treasurerMonthPicker,
                yearPicker,
                expandSectionsButton,
                collapseSectionsButton,
                new Label { Text = "Split the export into sections" },
                splitExportSwitch,
                exportLayoutLabel,
                treasurerDataNoteLabel,
                treasurerStartDatePicker,
                treasurerEndDatePicker,
                bankAccountPicker,
                checkRegisterList,
                depositsLabel,
                withdrawalsLabel,
                endingBalanceLabel,
                registerStartDatePicker,
                registerEndDatePicker
            }
        };
    }

    /// <summary>
    /// The lambda bindings target FundTotalRow directly and resolve against each item as its row
    /// context, so no path strings are involved.
    /// </summary>
    private static DataTemplate CreateFundTotalRowTemplate() => new(() =>
    {
        var fund = new Label();
        fund.SetBinding(Label.TextProperty, static (FundTotalRow row) => row.Fund);
        var total = new Label();
        // "C" adds the culture's currency symbol and decimals. For example, a total of 1234.5
        // shows as "$1,234.50" under an en-US culture.
        total.SetBinding(Label.TextProperty, static (FundTotalRow row) => row.Total, stringFormat: "{0:C}");
        return new HorizontalStackLayout { Spacing = 8, Children = { fund, total } };
    });

    /// <summary>A register row: date, description, deposit, withdrawal and the running balance.</summary>
    private static DataTemplate CreateCheckRegisterRowTemplate() => new(() =>
    {
        var date = new Label();
        // The fixed yyyy-MM-dd pattern gives a zero-padded date that does not depend on the
        // culture.
        date.SetBinding(Label.TextProperty, static (FinancialReportsViewModel.CheckRegisterRow row) => row.Date, stringFormat: "{0:yyyy-MM-dd}");
        var description = new Label();
        description.SetBinding(Label.TextProperty, static (FinancialReportsViewModel.CheckRegisterRow row) => row.Description);
        var deposit = new Label();
        // N2 gives two decimals with group separators but no currency symbol. For example, a
        // deposit of 1234.5 reads "Deposit 1,234.50" under an en-US culture.
        deposit.SetBinding(Label.TextProperty, static (FinancialReportsViewModel.CheckRegisterRow row) => row.Deposit, stringFormat: "Deposit {0:N2}");
        var withdrawal = new Label();
        withdrawal.SetBinding(Label.TextProperty, static (FinancialReportsViewModel.CheckRegisterRow row) => row.Withdrawal, stringFormat: "Withdrawal {0:N2}");
        var balance = new Label();
        balance.SetBinding(Label.TextProperty, static (FinancialReportsViewModel.CheckRegisterRow row) => row.RunningBalance, stringFormat: "Balance {0:N2}");
        // All five fields sit in one horizontal row with 8 units between them and no fixed column
        // widths, so the columns line up only as far as the text widths allow.
        return new HorizontalStackLayout { Spacing = 8, Children = { date, description, deposit, withdrawal, balance } };
    });
}
