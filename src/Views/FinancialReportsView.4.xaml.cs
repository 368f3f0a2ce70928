namespace CharitySync.Views;
using CharitySync.ViewModels;

public partial class FinancialReportsView : ContentPage
{
    /// <summary>
    /// Every binding below is a string path resolved against the page's BindingContext when it is
    /// applied. A misspelled name shows nothing and raises no error, so names must match the view
    /// model's properties exactly.
    /// </summary>
    private View CreateReportSections()
    {
        var uncodedCountLabel = new Label();
        uncodedCountLabel.SetBinding(Label.TextProperty, "UncodedExpenseYtdCount");

        var uncodedAmountLabel = new Label();
        uncodedAmountLabel.SetBinding(Label.TextProperty, "UncodedExpenseYtdAmount");

        var expenseSummaryList = new CollectionView { ItemTemplate = CreateExpenseSummaryRowTemplate() };
        expenseSummaryList.SetBinding(ItemsView.ItemsSourceProperty, "ExpenseSummary");

        var totalRevenueLabel = new Label();
        totalRevenueLabel.SetBinding(Label.TextProperty, "TotalRevenuePeriod");

        var totalExpensesLabel = new Label();
        totalExpensesLabel.SetBinding(Label.TextProperty, "TotalExpensesPeriod");

        var netIncomeLabel = new Label();
        netIncomeLabel.SetBinding(Label.TextProperty, "NetIncomePeriod");

        var fundTotalsList = new CollectionView();
        fundTotalsList.SetBinding(ItemsView.ItemsSourceProperty, "FundTotals");

        var plannedBudgetLabel = new Label();
        // This is a nested path. While SummaryRow is null the label stays empty. The label
        // refreshes when SummaryRow is replaced, or when YtdPlannedBudget changes on an object
        // that raises property-change notifications.
        plannedBudgetLabel.SetBinding(Label.TextProperty, "SummaryRow.YtdPlannedBudget");

        var totalExpensesYtdLabel = new Label();
        totalExpensesYtdLabel.SetBinding(Label.TextProperty, "TotalExpensesYtd");

        var treasurerTitleLabel = new Label();
        treasurerTitleLabel.SetBinding(Label.TextProperty, "TreasurerReportTitle");

        var treasurerPeriodEndLabel = new Label();
        treasurerPeriodEndLabel.SetBinding(Label.TextProperty, "TreasurerPeriodEndDisplay");

        // Each item is shown by its Name property. SelectedItem is two-way by default, so picking
        // a month writes back to SelectedTreasurerMonth.
        var treasurerMonthPicker = new Picker { ItemDisplayBinding = new Binding("Name") };
        treasurerMonthPicker.SetBinding(Picker.ItemsSourceProperty, "TreasurerMonthOptions");
        treasurerMonthPicker.SetBinding(Picker.SelectedItemProperty, "SelectedTreasurerMonth");

        // There is no ItemDisplayBinding, so each year option is shown through its ToString().
        var yearPicker = new Picker();
        yearPicker.SetBinding(Picker.ItemsSourceProperty, "YearOptions");
        yearPicker.SetBinding(Picker.SelectedItemProperty, "SelectedYear");

        var expandSectionsButton = new Button();
        expandSectionsButton.SetBinding(Button.CommandProperty, "ExpandTreasurerSectionsCommand");

        var collapseSectionsButton = new Button();
        collapseSectionsButton.SetBinding(Button.CommandProperty, "CollapseTreasurerSectionsCommand");

        // IsToggled binds two-way by default, so flipping the switch sets
        // SplitTreasurerExportSections directly.
        var splitExportSwitch = new Switch();
        splitExportSwitch.SetBinding(Switch.IsToggledProperty, "SplitTreasurerExportSections");

        var exportLayoutLabel = new Label();
        exportLayoutLabel.SetBinding(Label.TextProperty, "TreasurerExportLayoutDescription");

        var treasurerDataNoteLabel = new Label();
        treasurerDataNoteLabel.SetBinding(Label.TextProperty, "TreasurerDataNote");

        var treasurerSectionsList = new CollectionView();
        treasurerSectionsList.SetBinding(ItemsView.ItemsSourceProperty, "TreasurerSections");

        // These pickers and the register pickers further down both bind to StartDate and EndDate.
        // The treasurer range and the check-register range are therefore one shared period, and
        // editing either pair moves the other.
        var treasurerStartDatePicker = new DatePicker();
        treasurerStartDatePicker.SetBinding(DatePicker.DateProperty, "StartDate");

        var treasurerEndDatePicker = new DatePicker();
        treasurerEndDatePicker.SetBinding(DatePicker.DateProperty, "EndDate");

        // The same two-way selection applies here. Changing the account writes
        // SelectedBankAccount, and any register refresh is up to the view model.
        var bankAccountPicker = new Picker { ItemDisplayBinding = new Binding("AccountName") };
        bankAccountPicker.SetBinding(Picker.ItemsSourceProperty, "BankAccounts");
        bankAccountPicker.SetBinding(Picker.SelectedItemProperty, "SelectedBankAccount");

        var checkRegisterList = new CollectionView();
        checkRegisterList.SetBinding(ItemsView.ItemsSourceProperty, "CheckRegisterRows");

        var depositsLabel = new Label();
        depositsLabel.SetBinding(Label.TextProperty, "CheckRegisterPeriodDeposits");

        var withdrawalsLabel = new Label();
        withdrawalsLabel.SetBinding(Label.TextProperty, "CheckRegisterPeriodWithdrawals");

        var endingBalanceLabel = new Label();
        endingBalanceLabel.SetBinding(Label.TextProperty, "CheckRegisterEndingBalance");

        var registerStartDatePicker = new DatePicker();
        registerStartDatePicker.SetBinding(DatePicker.DateProperty, "StartDate");

        var registerEndDatePicker = new DatePicker();
        registerEndDatePicker.SetBinding(DatePicker.DateProperty, "EndDate");

        // Children appear top to bottom in this order, so the list order is the on-screen section
        // order.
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
                splitExportSwitch,
                exportLayoutLabel,
                treasurerDataNoteLabel,
                treasurerSectionsList,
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
}
