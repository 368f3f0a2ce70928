/*
 * Builds, in code, a vertical column of controls for local data maintenance and diagnostics, each
 * bound to a property or command of AdminDataExplorerViewModel. The typed lambda bindings set no
 * source of their own, so they resolve against the BindingContext the controls inherit once the
 * section is placed in the page. The cleanup, diagram export, database reset and clear-diagnostics
 * buttons also bind IsEnabled to Access.CanEdit. Load diagnostics, export diagnostics and clear
 * filter bind only their commands.
 */
using CharitySync.ViewModels;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class AdminDataExplorerView : ContentPage
{
    /// <summary>
    /// Creates a new set of controls on every call, so each returned section is independent of any
    /// earlier one.
    /// </summary>
    private View BuildMaintenanceAndDiagnosticsSection()
    {
        var cleanupLocalDataButton = new Button();
        // The enabled state follows Access.CanEdit and changes when the view model reports a
        // change to that value.
        cleanupLocalDataButton.SetBinding(IsEnabledProperty, static (AdminDataExplorerViewModel vm) => vm.Access.CanEdit);
        cleanupLocalDataButton.SetBinding(Button.CommandProperty, static (AdminDataExplorerViewModel vm) => vm.CleanupLocalDataCommand);

        var exportDiagramButton = new Button();
        exportDiagramButton.SetBinding(IsEnabledProperty, static (AdminDataExplorerViewModel vm) => vm.Access.CanEdit);
        exportDiagramButton.SetBinding(Button.CommandProperty, static (AdminDataExplorerViewModel vm) => vm.ExportDiagramCommand);

        var resetDatabaseButton = new Button();
        resetDatabaseButton.SetBinding(IsEnabledProperty, static (AdminDataExplorerViewModel vm) => vm.Access.CanEdit);
        resetDatabaseButton.SetBinding(Button.CommandProperty, static (AdminDataExplorerViewModel vm) => vm.ResetDatabaseCommand);

        var statusMessageLabel = new Label();
        // Shows the view model's general status text, separate from the diagnostics status label
        // further down.
        statusMessageLabel.SetBinding(Label.TextProperty, static (AdminDataExplorerViewModel vm) => vm.StatusMessage);

        var loadDiagnosticsButton = new Button();
        // Unlike the edit-gated buttons, this one has no IsEnabled binding, so edit permission
        // does not disable it.
        loadDiagnosticsButton.SetBinding(Button.CommandProperty, static (AdminDataExplorerViewModel vm) => vm.LoadDiagnosticsCommand);

        var exportDiagnosticsButton = new Button();
        exportDiagnosticsButton.SetBinding(Button.CommandProperty, static (AdminDataExplorerViewModel vm) => vm.ExportDiagnosticsCommand);

        var clearDiagnosticsButton = new Button();
        clearDiagnosticsButton.SetBinding(IsEnabledProperty, static (AdminDataExplorerViewModel vm) => vm.Access.CanEdit);
        clearDiagnosticsButton.SetBinding(Button.CommandProperty, static (AdminDataExplorerViewModel vm) => vm.ClearDiagnosticsCommand);

        var diagnosticsSummaryLabel = new Label();
        diagnosticsSummaryLabel.SetBinding(Label.TextProperty, static (AdminDataExplorerViewModel vm) => vm.DiagnosticsSummary);

        var diagnosticsLogPathLabel = new Label();
        diagnosticsLogPathLabel.SetBinding(Label.TextProperty, static (AdminDataExplorerViewModel vm) => vm.DiagnosticsLogPath);

        var diagnosticsStatusLabel = new Label();
        diagnosticsStatusLabel.SetBinding(Label.TextProperty, static (AdminDataExplorerViewModel vm) => vm.DiagnosticsStatus);

        var diagnosticSearchEntry = new Entry();
        // Entry.Text binds two-way by default, so typing writes straight back to
        // DiagnosticSearchText.
        diagnosticSearchEntry.SetBinding(Entry.TextProperty, static (AdminDataExplorerViewModel vm) => vm.DiagnosticSearchText);

        var diagnosticLevelPicker = new Picker();
        diagnosticLevelPicker.SetBinding(Picker.ItemsSourceProperty, static (AdminDataExplorerViewModel vm) => vm.DiagnosticLevels);
        // SelectedItem also binds two-way by default, so choosing a level updates
        // SelectedDiagnosticLevel in the view model.
        diagnosticLevelPicker.SetBinding(Picker.SelectedItemProperty, static (AdminDataExplorerViewModel vm) => vm.SelectedDiagnosticLevel);

        var clearDiagnosticFilterButton = new Button();
        clearDiagnosticFilterButton.SetBinding(Button.CommandProperty, static (AdminDataExplorerViewModel vm) => vm.ClearDiagnosticFilterCommand);

        var diagnosticEntryCountLabel = new Label();
        diagnosticEntryCountLabel.SetBinding(Label.TextProperty, static (AdminDataExplorerViewModel vm) => vm.DiagnosticEntryCountText);

        var diagnosticEntriesView = new CollectionView();
        // The list shows whatever DiagnosticEntries holds, so filtering done in the view model
        // appears here.
        diagnosticEntriesView.SetBinding(ItemsView.ItemsSourceProperty, static (AdminDataExplorerViewModel vm) => vm.DiagnosticEntries);

        // The order of Children sets the top-to-bottom order on screen.
        return new VerticalStackLayout
        {
            Children =
            {
                cleanupLocalDataButton,
                exportDiagramButton,
                resetDatabaseButton,
                statusMessageLabel,
                loadDiagnosticsButton,
                exportDiagnosticsButton,
                clearDiagnosticsButton,
                diagnosticsSummaryLabel,
                diagnosticsLogPathLabel,
                diagnosticsStatusLabel,
                diagnosticSearchEntry,
                diagnosticLevelPicker,
                clearDiagnosticFilterButton,
                diagnosticEntryCountLabel,
                diagnosticEntriesView
            }
        };
    }
}
