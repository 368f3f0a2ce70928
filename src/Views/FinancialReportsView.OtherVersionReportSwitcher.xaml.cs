/*
 * Sets up the report switcher on the financial reports page. An index from 0 to 3 picks the active
 * report, and that choice sets which toggles and category containers are fully visible and take
 * input, along with the title text, the search placeholder and whether the switcher is shown. The
 * constructor picks the first index from the DataStore budget view mode, and OnReportModeChanged
 * lets the mode switcher pick another later. SetActiveReport also moves page content between
 * BudgetPage, BalancePage, SupplementalPage and the category borders as focus shifts between
 * income and spending. It ends by refreshing the view model through OnPeriodViewChanged and
 * GenerateFinancialReports.
 */
using CharitySync.Controls;
using CharitySync.Data;
using CharitySync.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.Graphics;

namespace CharitySync.Views;

public partial class FinancialReportsView : ContentPage
{
    public FinancialReportsView()
    {
        InitializeComponent();
        // This must come after InitializeComponent, because SetActiveReport touches named XAML
        // elements that do not exist until then.
        UpdateReportSwitcher();
    }

    private void UpdateReportSwitcher()
    {
        bool isOp = DataStore.CurrentBudgetViewMode == BudgetViewMode.OperationalBudget;
        // Operational mode opens on Expense (2), and any other mode opens on Income (0).
        SetActiveReport(isOp ? 2 : 0);
    }

    /// <summary>
    /// Holds the last index passed to SetActiveReport.
    /// </summary>
    private int _activeSegmentIndex = 0;
    /// <summary>
    /// Each call rebuilds the whole switcher state from the index and the DataStore flags, so the
    /// result does not depend on the previous index apart from where page content currently sits.
    /// </summary>
    private void SetActiveReport(int index)
    {
        // 0 = Income, 1 = Supplemental, 2 = Expense, 3 = Disbursement
        _activeSegmentIndex = index;
        
        bool isOp = DataStore.CurrentBudgetViewMode == BudgetViewMode.OperationalBudget;
        bool isIncome = index == 0 || index == 1;

        // In operational mode a spending index only restyles the toggles and sets the title, and
        // no page content is moved.
        if (isOp && !isIncome)
        {
            IncomeToggle.Opacity = 0.3; 
            IncomeToggle.InputTransparent = true;
            
            ExpenseToggle.Opacity = 1.0;
            ExpenseToggle.InputTransparent = false;

            ReportTitle.Text = index == 2 ? "Operational Expense" : "Operational Disbursement";
        }
        else
        {
            // Content moves to an income page only when BalancePage is empty, so switching between
            // 0 and 1 again does not move it a second time.
            if (isIncome && BalancePage.Content == null)
            {
                if (index == 0) BalancePage.Content = BudgetPage.Content;
                else SupplementalPage.Content = BudgetPage.Content;
                
                // This clears whatever each Border holds, which takes any content placed there by
                // an earlier spending switch back out.
                if (ExpenseCategoryContainer.Parent is Border expBorder) expBorder.Content = null;
                if (DisbursementCategoryContainer.Parent is Border disbBorder) disbBorder.Content = null;
            }
            else if (!isIncome)
            {
                // Content moves into a category border only while BudgetPage is empty, meaning it
                // was already moved to BalancePage or SupplementalPage.
                if (BudgetPage.Content == null)
                {
                    if (BalancePage.Content != null)
                    {
                        if (DataStore.CurrentBudgetViewMode == BudgetViewMode.IntegratedBudget)
                            ((Border)DisbursementCategoryContainer.Parent).Content = BalancePage.Content;
                        else
                            ((Border)ExpenseCategoryContainer.Parent).Content = BalancePage.Content;
                        // Clearing the source leaves the moved content in only its new holder.
                        BalancePage.Content = null;
                    }
                    else if (SupplementalPage.Content != null)
                    {
                        if (DataStore.CurrentBudgetViewMode == BudgetViewMode.IntegratedBudget)
                            ((Border)DisbursementCategoryContainer.Parent).Content = SupplementalPage.Content;
                        else
                            ((Border)ExpenseCategoryContainer.Parent).Content = SupplementalPage.Content;
                        SupplementalPage.Content = null;
                    }
                }
            }

            ExpenseToggle.Opacity = index == 2 ? 1.0 : 0.3;
            ExpenseToggle.InputTransparent = index != 2;

            if (DataStore.CurrentBudgetViewMode == BudgetViewMode.IntegratedBudget)
            {
                DisbursementToggle.Opacity = index == 3 ? 1.0 : 0.3;
                DisbursementToggle.InputTransparent = index != 3;
                // In integrated mode indexes 0, 1 and 2 all show the balance statement title, and
                // only 3 shows "Disbursement".
                ReportTitle.Text = index == 3 ? "Disbursement" : "Operational Balance Statement";
            }
            else 
            {
                DisbursementToggle.Opacity = 0.3;
                DisbursementToggle.InputTransparent = true;
                ReportTitle.Text = "Operational Expense";
            }
        }

        // Each container is at full opacity and takes input only when its own index is active; for
        // example, index 2 leaves only ExpenseCategoryContainer at 1.0.
        BalanceCategoryContainer.Opacity = index == 0 ? 1.0 : 0.3;
        BalanceCategoryContainer.InputTransparent = index != 0;
        IncomeToggle.Opacity = index == 0 ? 1.0 : (index == 1 ? 0.6 : 0.3);
        IncomeToggle.InputTransparent = index != 0 && index != 1;

        FundraisingCategoryContainer.Opacity = index == 1 ? 1.0 : 0.3;
        FundraisingCategoryContainer.InputTransparent = index != 1;

        ExpenseCategoryContainer.Opacity = index == 2 ? 1.0 : 0.3;
        ExpenseCategoryContainer.InputTransparent = index != 2;

        DisbursementCategoryContainer.Opacity = index == 3 ? 1.0 : 0.3;
        DisbursementCategoryContainer.InputTransparent = index != 3;

        // Only enable transparency for "Income" when Expense/Disbursement is active
        if (index >= 2)
        {
            // Income-side indexes 0 and 1 turn transparency off; indexes 2 and up turn it on.
            ReportModeSwitcher.UsesTransparency = true;
        }
        else
        {
            ReportModeSwitcher.UsesTransparency = false;
        }

        // View Mode Specific Controls
        bool isIntegrated = false;
        
        // Search Logic: Only Statutory mode has a search bar beside ALL BUDGET
        string activeSearchScope = index switch {
            0 => "Services",
            1 => "Fundraising",
            2 => "Expenses",
            3 => "Disbursements",
            _ => "Services"
        };

        if (DataStore.IsStatutoryFilingMode)
        {
            SearchControls.IsVisible = true;
            // Index 2 gives "Search Expenses...", and an index outside 0 to 3 falls back to the
            // Services scope.
            SearchControls.Search.SearchbarPlaceholderText = $"Search {activeSearchScope}...";
        }
        else
        {
            SearchControls.IsVisible = false;
        }
        
        WeekToggle.IsVisible = false;
        MonthToggle.IsVisible = false;
        AnnualToggle.IsVisible = false;

        // Apply Visibility
        ModeToggle.IsVisible = true;
        ReportModeSwitcher.IsVisible = true;

        // Operational mode always shows the switcher; other modes show it only for index 2 or 3.
        bool shouldShowSwitcher = isOp || index >= 2;
        ReportModeSwitcher.IsVisible = shouldShowSwitcher;
        
        // Disbursement toggle is only available in Integrated mode
        DisbursementToggle.IsVisible = DataStore.CurrentBudgetViewMode == BudgetViewMode.IntegratedBudget;
        
        // ALL BUDGET Switcher: Opacity adjustment based on View Mode
        if (!isOp && index >= 2) // In Statutory mode viewing Expenses or Disbursements
        {
            // Exactly one of the Expense or Disbursement toggles ends up active and the other is
            // dimmed and blocked.
            bool isDisburse = index == 3;
            DisbursementToggle.Opacity = isDisburse ? 1.0 : 0.3;
            ExpenseToggle.Opacity = !isDisburse ? 1.0 : 0.3;
            DisbursementToggle.InputTransparent = !isDisburse;
            ExpenseToggle.InputTransparent = isDisburse;
        }
        else
        {
            // Income mode: Income focused (High alpha), Expense and Disbursement unfocused (Low alpha)
            IncomeToggle.Opacity = 1.0;
            // In operational mode this branch also runs, so it replaces the Expense toggle state
            // set near the top of the method.
            ExpenseToggle.Opacity = 0.3;
            DisbursementToggle.Opacity = 0.3;
            IncomeToggle.InputTransparent = false;
            ExpenseToggle.InputTransparent = true;
            DisbursementToggle.InputTransparent = true;
        }
        
        // VISIBILITY ENFORCEMENT:
        // Expense and ALL BUDGET switchers are visible in BOTH modes (ExpenseToggle handles Integrated, ReportModeSwitcher handles Statutory)
        IncomeToggle.IsVisible = isIntegrated;
        ExpenseToggle.IsVisible = true;
        
        // Band Visibility Enforcement: Show ONLY when Expense or Disbursement is focused
        bool focusBand = shouldShowSwitcher && (index == 2 || index == 3);

        // Because index 2 or 3 already makes shouldShowSwitcher true, the band is shown exactly
        // for those indexes.
        ModeSwitcherBorder.IsVisible = focusBand;
        if (focusBand)
        {
            Grid.SetColumnSpan(ModeSwitcherBorder, 1); 
        }

        // Using opacity/transparency only to preserve the search bar and control positions
        WeekToggle.Opacity = 0;
        WeekToggle.InputTransparent = true;
        MonthToggle.Opacity = 0;
        MonthToggle.InputTransparent = true;
        AnnualToggle.Opacity = 0;
        AnnualToggle.InputTransparent = true;

        // The period scope is fixed here, so each report switch also triggers a data refresh.
        OnPeriodViewChanged("A");
    }

    private void OnReportToggleChecked(object sender, CheckedChangedEventArgs e)
    {
    }

    // Called when the report mode switcher changes
    public void OnReportModeChanged(int index)
    {
        // The index is not range-checked, so a value outside 0 to 3 dims every container and uses
        // the default search scope.
        SetActiveReport(index);
    }

    private void OnPeriodViewChanged(string scope)
    {
        GenerateFinancialReports(scope);
    }

    private void GenerateFinancialReports(string scope)
    {
        // If InitializeSearchControls returns false the refresh is skipped; otherwise
        // BindingContext must be a FinancialReportsViewModel, or the cast throws.
        if (!InitializeSearchControls()) return;
        
        ((FinancialReportsViewModel)BindingContext).RefreshData();
    }
}
