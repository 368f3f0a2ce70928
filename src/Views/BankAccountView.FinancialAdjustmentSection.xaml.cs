/*
 * Builds the financial adjustment part of the bank account page as a single vertical stack and
 * returns it without storing it in any field, so each call produces a fresh set of controls. Every
 * control gets its data through a binding path resolved against the page's binding context, so the
 * view model is the only state the controls share. The pickers and entries pick a destination
 * account, a source record, a description, a reason and, for fund transfers, a pair of funds. The
 * post button runs the view model's command, and two history lists show the same adjustments.
 */
using CharitySync.Data.Entities;
using CharitySync.Views.Controls;
using CharitySync.ViewModels;

namespace CharitySync.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class BankAccountView : ContentPage
{
    private View BuildFinancialAdjustmentSection()
    {
        // The nameof expression yields only the last identifier, "DisplayName", and that path is
        // resolved on each item in Accounts.
        var destinationAccountPicker = new Picker
        {
            ItemDisplayBinding = new Binding(nameof(BankAccountViewModel.BankAccount.DisplayName))
        };
        // "Access.CanEdit" is a plain string path, so the compiler does not check it. If the
        // property is renamed, the binding finds nothing and the picker keeps its default enabled
        // state.
        destinationAccountPicker.SetBinding(IsEnabledProperty, "Access.CanEdit");
        destinationAccountPicker.SetBinding(Picker.ItemsSourceProperty, nameof(BankAccountViewModel.Accounts));
        // Picker.SelectedItem binds two-way by default, so choosing an account writes straight
        // back to the view model property.
        destinationAccountPicker.SetBinding(Picker.SelectedItemProperty, nameof(BankAccountViewModel.FinancialAdjustmentDestinationAccount));

        // As with the account picker, nameof reduces the display path to "Display", which is read
        // from each source record row.
        var sourceRecordPicker = new Picker
        {
            ItemDisplayBinding = new Binding(nameof(BankAccountViewModel.FinancialSourceRecordRow.Display))
        };
        sourceRecordPicker.SetBinding(IsEnabledProperty, "Access.CanEdit");
        sourceRecordPicker.SetBinding(Picker.ItemsSourceProperty, nameof(BankAccountViewModel.FinancialSourceRecords));
        sourceRecordPicker.SetBinding(Picker.SelectedItemProperty, nameof(BankAccountViewModel.SelectedFinancialSourceRecord));

        var sourceNoticeLabel = new Label();
        sourceNoticeLabel.SetBinding(Label.TextProperty, nameof(BankAccountViewModel.FinancialSourceNotice));

        var descriptionEntry = new Entry();
        descriptionEntry.SetBinding(Entry.TextProperty, nameof(BankAccountViewModel.FinancialAdjustmentDescription));

        // The notice label and the description entry share one container, and the CanEdit binding
        // is set on the container rather than on each child.
        var descriptionSection = new VerticalStackLayout
        {
            Children = { sourceNoticeLabel, descriptionEntry }
        };
        descriptionSection.SetBinding(IsEnabledProperty, "Access.CanEdit");

        var reasonEntry = new Entry();
        reasonEntry.SetBinding(IsEnabledProperty, "Access.CanEdit");
        reasonEntry.SetBinding(Entry.TextProperty, nameof(BankAccountViewModel.FinancialAdjustmentReason));

        var correctionFundStatusLabel = new Label();
        correctionFundStatusLabel.SetBinding(Label.TextProperty, nameof(BankAccountViewModel.CorrectionFundStatus));

        // The allocations list stays hidden whenever HasCorrectionFundAllocations is false,
        // leaving only the status label in its section.
        var correctionFundAllocationsView = new CollectionView();
        correctionFundAllocationsView.SetBinding(IsVisibleProperty, nameof(BankAccountViewModel.HasCorrectionFundAllocations));
        correctionFundAllocationsView.SetBinding(ItemsView.ItemsSourceProperty, nameof(BankAccountViewModel.CorrectionFundAllocations));

        var correctionFundSection = new VerticalStackLayout
        {
            Children = { correctionFundStatusLabel, correctionFundAllocationsView }
        };
        correctionFundSection.SetBinding(IsEnabledProperty, "Access.CanEdit");

        // The source and destination fund pickers take their items from the same
        // FinancialAdjustmentFunds list and show each fund by Name. Each picker writes to its own
        // selected-fund property.
        var sourceFundPicker = new Picker
        {
            ItemDisplayBinding = new Binding(nameof(FundEntity.Name))
        };
        sourceFundPicker.SetBinding(Picker.ItemsSourceProperty, nameof(BankAccountViewModel.FinancialAdjustmentFunds));
        sourceFundPicker.SetBinding(Picker.SelectedItemProperty, nameof(BankAccountViewModel.FinancialAdjustmentSourceFund));

        var destinationFundPicker = new Picker
        {
            ItemDisplayBinding = new Binding(nameof(FundEntity.Name))
        };
        destinationFundPicker.SetBinding(IsEnabledProperty, "Access.CanEdit");
        destinationFundPicker.SetBinding(Picker.ItemsSourceProperty, nameof(BankAccountViewModel.FinancialAdjustmentFunds));
        destinationFundPicker.SetBinding(Picker.SelectedItemProperty, nameof(BankAccountViewModel.FinancialAdjustmentDestinationFund));

        var fundTransferSection = new VerticalStackLayout
        {
            Children = { sourceFundPicker, destinationFundPicker }
        };
        // The source and destination fund pickers appear only while IsFundTransfer is true, so
        // other adjustment kinds show no fund pair.
        fundTransferSection.SetBinding(IsVisibleProperty, nameof(BankAccountViewModel.IsFundTransfer));

        var postButton = new Button();
        postButton.SetBinding(IsEnabledProperty, "Access.CanEdit");
        // Binding both IsEnabled and IsVisible to CanEdit hides the button entirely for users who
        // cannot edit, instead of greying it out.
        postButton.SetBinding(IsVisibleProperty, "Access.CanEdit");
        postButton.SetBinding(Button.CommandProperty, nameof(BankAccountViewModel.PostFinancialAdjustmentCommand));

        var historyView = new CollectionView { SelectionMode = SelectionMode.Single };
        historyView.SetBinding(ItemsView.ItemsSourceProperty, nameof(BankAccountViewModel.VisibleFinancialAdjustmentHistory));
        historyView.SetBinding(SelectableItemsView.SelectedItemProperty, nameof(BankAccountViewModel.SelectedFinancialAdjustment));

        // Both history lists bind to the same items and the same SelectedFinancialAdjustment
        // property. Selecting a row in one writes to the view model, which then selects the same
        // row in the other.
        var compactHistoryView = new CollectionView { SelectionMode = SelectionMode.Single };
        compactHistoryView.SetBinding(ItemsView.ItemsSourceProperty, nameof(BankAccountViewModel.VisibleFinancialAdjustmentHistory));
        compactHistoryView.SetBinding(SelectableItemsView.SelectedItemProperty, nameof(BankAccountViewModel.SelectedFinancialAdjustment));

        return new VerticalStackLayout
        {
            Children =
            {
                destinationAccountPicker,
                sourceRecordPicker,
                descriptionSection,
                reasonEntry,
                correctionFundSection,
                fundTransferSection,
                postButton,
                historyView,
                compactHistoryView
            }
        };
    }
}
