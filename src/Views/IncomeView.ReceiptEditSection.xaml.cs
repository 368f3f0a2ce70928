/*
 * Builds the income page's receipt editing panel in code, as a tree of labels, pickers, an entry
 * and stack layouts. Every text, item list, selection, visibility and enabled state is bound by
 * property path to the page's binding context, and most paths are taken from IncomeViewModel
 * members. Status messages sit above a fund-mode checkbox and the edit fields. The view model's
 * flags decide which of the single-fund and multi-fund groups appear. No event handlers are
 * attached, so all input flows back through the picker, checkbox and entry bindings.
 */
using CharitySync.Data.Entities;
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class IncomeView : ContentPage
{
    /// <summary>
    /// Each call returns a new, unattached tree, and its bindings resolve only once it inherits a
    /// binding context from wherever the caller places it.
    /// </summary>
    private View BuildReceiptEditSection()
    {
        var receiptIssueLabel = new Label();
        receiptIssueLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(IncomeViewModel.HasReceiptEditIssue));
        receiptIssueLabel.SetBinding(Label.TextProperty, nameof(IncomeViewModel.ReceiptEditIssue));

        var missingReferenceDataLabel = new Label();
        // The path reaches through SelectedIncome, so this label follows whichever income is
        // selected and re-evaluates when SelectedIncome itself changes.
        missingReferenceDataLabel.SetBinding(VisualElement.IsVisibleProperty,
            $"{nameof(IncomeViewModel.SelectedIncome)}.{nameof(IncomeModelViewEntity.ShouldShowMissingReferenceDataRepair)}");
        missingReferenceDataLabel.SetBinding(Label.TextProperty,
            $"{nameof(IncomeViewModel.SelectedIncome)}.{nameof(IncomeModelViewEntity.MissingReferenceDataMessage)}");

        var readOnlyLabel = new Label();
        // These paths are literal strings rather than nameof expressions, so renaming the Access
        // members will not be caught at compile time.
        readOnlyLabel.SetBinding(VisualElement.IsVisibleProperty, "Access.IsReadOnly");
        readOnlyLabel.SetBinding(Label.TextProperty, "Access.ReadOnlyMessage");

        var multiFundCheckBox = new CheckBox { AutomationId = "MultiFundCheckBox" };
        multiFundCheckBox.SetBinding(CheckBox.IsCheckedProperty, nameof(IncomeViewModel.IsMultiFundMode));
        // The checkbox's own flag is combined with its container's CanEditReceipt binding below,
        // because a disabled parent also disables its children in MAUI. Both must be true for the
        // mode to be changeable.
        multiFundCheckBox.SetBinding(VisualElement.IsEnabledProperty, nameof(IncomeViewModel.CanChangeFundMode));

        var fundModeLayout = new HorizontalStackLayout { Children = { multiFundCheckBox } };
        fundModeLayout.SetBinding(VisualElement.IsEnabledProperty, nameof(IncomeViewModel.CanEditReceipt));

        var donorTypeLabel = new Label();
        donorTypeLabel.SetBinding(Label.TextProperty, nameof(IncomeViewModel.DonorTypeLabel));

        // ItemDisplayBinding reads Name from each item in DonorTypeChoices, so the items are
        // expected to carry that property.
        var donorTypePicker = new Picker { AutomationId = "DonorTypePicker", ItemDisplayBinding = new Binding(nameof(DonorTypeEntity.Name)) };
        donorTypePicker.SetBinding(Picker.ItemsSourceProperty, nameof(IncomeViewModel.DonorTypeChoices));
        donorTypePicker.SetBinding(Picker.SelectedItemProperty, nameof(IncomeViewModel.SelectedDonorTypeChoice));

        var donorTypeErrorLabel = new Label();
        donorTypeErrorLabel.SetBinding(Label.TextProperty, nameof(IncomeViewModel.DonorTypeError));

        var donorPicker = new Picker { AutomationId = "DonorPicker", ItemDisplayBinding = new Binding(nameof(MemberEntity.FullName)) };
        donorPicker.SetBinding(Picker.ItemsSourceProperty, nameof(IncomeViewModel.Donors));
        donorPicker.SetBinding(Picker.SelectedItemProperty, nameof(IncomeViewModel.SelectedDonor));
        // Only the picker is hidden by ShowDonorPicker. The donor error label below stays visible
        // and shows whatever DonorError holds.
        donorPicker.SetBinding(VisualElement.IsVisibleProperty, nameof(IncomeViewModel.ShowDonorPicker));

        var donorErrorLabel = new Label();
        donorErrorLabel.SetBinding(Label.TextProperty, nameof(IncomeViewModel.DonorError));

        var incomeTypePicker = new Picker { AutomationId = "IncomeTypePicker", ItemDisplayBinding = new Binding(nameof(IncomeTypeEntity.Name)) };
        incomeTypePicker.SetBinding(Picker.ItemsSourceProperty, nameof(IncomeViewModel.IncomeTypes));
        incomeTypePicker.SetBinding(Picker.SelectedItemProperty, nameof(IncomeViewModel.SelectedIncomeType));

        var sourceIncomeTypeLabel = new Label();
        sourceIncomeTypeLabel.SetBinding(Label.TextProperty, nameof(IncomeViewModel.SourceIncomeTypeCaption));
        sourceIncomeTypeLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(IncomeViewModel.HasSourceIncomeType));

        var sourceIncomeTypeLayout = new HorizontalStackLayout { Children = { sourceIncomeTypeLabel } };
        // The container and its label are bound to the same flag, so either binding alone would
        // hide the caption.
        sourceIncomeTypeLayout.SetBinding(VisualElement.IsVisibleProperty, nameof(IncomeViewModel.HasSourceIncomeType));

        var incomeTypeErrorLabel = new Label();
        incomeTypeErrorLabel.SetBinding(Label.TextProperty, nameof(IncomeViewModel.IncomeTypeError));

        var incomeTypeLayout = new VerticalStackLayout
        {
            Children = { incomeTypePicker, sourceIncomeTypeLayout, incomeTypeErrorLabel }
        };
        // The income type group and the fund group both use ShowSingleFundFields, so they appear
        // and disappear together.
        incomeTypeLayout.SetBinding(VisualElement.IsVisibleProperty, nameof(IncomeViewModel.ShowSingleFundFields));

        var fundPicker = new Picker { AutomationId = "FundPicker", ItemDisplayBinding = new Binding(nameof(FundEntity.Name)) };
        fundPicker.SetBinding(Picker.ItemsSourceProperty, nameof(IncomeViewModel.Funds));
        fundPicker.SetBinding(Picker.SelectedItemProperty, nameof(IncomeViewModel.SelectedFund));
        fundPicker.SetBinding(VisualElement.IsVisibleProperty, nameof(IncomeViewModel.ShowFundPicker));

        var newFundEntry = new Entry { AutomationId = "NewFundEntry" };
        newFundEntry.SetBinding(Entry.TextProperty, nameof(IncomeViewModel.NewFundName));
        // The fund picker and the new-fund entry have separate flags, so the view model decides
        // whether one, both or neither is visible.
        newFundEntry.SetBinding(VisualElement.IsVisibleProperty, nameof(IncomeViewModel.IsNewFundMode));

        var fundErrorLabel = new Label();
        fundErrorLabel.SetBinding(Label.TextProperty, nameof(IncomeViewModel.FundError));

        var fundLayout = new VerticalStackLayout
        {
            Children = { fundPicker, newFundEntry, fundErrorLabel }
        };
        fundLayout.SetBinding(VisualElement.IsVisibleProperty, nameof(IncomeViewModel.ShowSingleFundFields));

        var splitTransactionLayout = new VerticalStackLayout();
        // This area shows only when IsEditingSplitTransaction is true and, through its parent,
        // IsMultiFundMode is also true.
        splitTransactionLayout.SetBinding(VisualElement.IsVisibleProperty, nameof(IncomeViewModel.IsEditingSplitTransaction));

        var multiFundLayout = new VerticalStackLayout { Children = { splitTransactionLayout } };
        multiFundLayout.SetBinding(VisualElement.IsVisibleProperty, nameof(IncomeViewModel.IsMultiFundMode));

        var editLayout = new VerticalStackLayout
        {
            Children =
            {
                donorTypeLabel,
                donorTypePicker,
                donorTypeErrorLabel,
                donorPicker,
                donorErrorLabel,
                incomeTypeLayout,
                fundLayout,
                multiFundLayout
            }
        };
        // Disabling this layout disables every donor, income type and fund control at once. The
        // fund-mode checkbox sits outside it and has its own CanEditReceipt binding.
        editLayout.SetBinding(VisualElement.IsEnabledProperty, nameof(IncomeViewModel.CanEditReceipt));

        // The children stack top to bottom, so the issue, missing-data and read-only messages
        // appear above the controls they explain.
        return new VerticalStackLayout
        {
            Children =
            {
                receiptIssueLabel,
                missingReferenceDataLabel,
                readOnlyLabel,
                fundModeLayout,
                editLayout
            }
        };
    }
}
