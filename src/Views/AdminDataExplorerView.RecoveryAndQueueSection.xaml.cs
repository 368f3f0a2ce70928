/*
 * Builds the admin page's recovery-and-queue section in code: backup restore and recovery-file
 * actions, table selection and row editing, failed sync-outbox items, and conflicts, stacked top
 * to bottom in one column. Each control binds to a property of AdminDataExplorerViewModel by name,
 * and these paths resolve against the page's inherited binding context. Buttons bound to a command
 * but to no enable flag take their enabled state only from the command's CanExecute; the others
 * also follow a view-model flag.
 */
using AppServices = CharitySync.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Extensions.DependencyInjection;
using CharitySync.Services;
using CharitySync.ViewModels;
using CharitySync.Views.Controls;
using Grid = Microsoft.Maui.Controls.Grid;
using Label = Microsoft.Maui.Controls.Label;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

public partial class AdminDataExplorerView : ContentPage
{
    /// <summary>
    /// Dotted path "Access.CanEdit": the binding reads the Access object, then its CanEdit flag. It
    /// is shared by the restore, recovery-file and requeue buttons so that one permission flag
    /// gates all of them.
    /// </summary>
    private const string AccessCanEditPath = nameof(AdminDataExplorerViewModel.Access) + "." + nameof(PageAccessState.CanEdit);

    /// <summary>
    /// Creates new controls and bindings on each call, so it should be called once per page to
    /// avoid duplicate controls bound to the same view-model state.
    /// </summary>
    private View BuildRecoveryAndQueueSection()
    {
        var prepareRestoreButton = new Button { Text = "Prepare restore" };
        // Building the path with nameof ties it to the view-model member, so renaming that member
        // updates this binding instead of silently breaking it at runtime.
        prepareRestoreButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.PrepareSelectedBackupRestoreCommand));
        prepareRestoreButton.SetBinding(VisualElement.IsEnabledProperty, AccessCanEditPath);

        var cancelRestoreButton = new Button { Text = "Cancel pending restore" };
        cancelRestoreButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.CancelPendingRestoreCommand));
        cancelRestoreButton.SetBinding(VisualElement.IsEnabledProperty, AccessCanEditPath);

        var backupRecoveryStatusLabel = new Label();
        backupRecoveryStatusLabel.SetBinding(Label.TextProperty, nameof(AdminDataExplorerViewModel.BackupRecoveryStatus));

        var exportRecoveryButton = new Button { Text = "Export recovery file" };
        exportRecoveryButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.ExportPortableRecoveryCommand));
        exportRecoveryButton.SetBinding(VisualElement.IsEnabledProperty, AccessCanEditPath);

        var importRecoveryButton = new Button { Text = "Import recovery file" };
        importRecoveryButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.ImportPortableRecoveryCommand));
        importRecoveryButton.SetBinding(VisualElement.IsEnabledProperty, AccessCanEditPath);

        var backupDirectoryEntry = new Entry();
        // Entry.Text binds two-way by default, so typing here writes BackupDirectoryText back to
        // the view model.
        backupDirectoryEntry.SetBinding(Entry.TextProperty, nameof(AdminDataExplorerViewModel.BackupDirectoryText));

        var tablePicker = new Picker { Title = "Table" };
        tablePicker.SetBinding(Picker.ItemsSourceProperty, nameof(AdminDataExplorerViewModel.Tables));
        // Picker.SelectedItem is two-way by default, so picking a table sets SelectedTable, which
        // selectedTableLabel then displays.
        tablePicker.SetBinding(Picker.SelectedItemProperty, nameof(AdminDataExplorerViewModel.SelectedTable));

        var refreshButton = new Button { Text = "Refresh" };
        refreshButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.RefreshCommand));

        var operationStatusView = new ContentView();
        // Rebinding BindingContext, rather than a text property, makes any content placed in this
        // view resolve its bindings against the OperationStatus object instead of the page's view
        // model.
        operationStatusView.SetBinding(BindableObject.BindingContextProperty, nameof(AdminDataExplorerViewModel.OperationStatus));

        var selectedTableLabel = new Label();
        selectedTableLabel.SetBinding(Label.TextProperty, nameof(AdminDataExplorerViewModel.SelectedTable));

        var addItemButton = new Button { Text = "Add" };
        addItemButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.AddItemCommand));
        // Add is gated by CanEditSelected, not by Access.CanEdit. Row edits can therefore depend
        // on the selected table as well as on page access.
        addItemButton.SetBinding(VisualElement.IsEnabledProperty, nameof(AdminDataExplorerViewModel.CanEditSelected));

        var deleteItemButton = new Button { Text = "Delete" };
        deleteItemButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.DeleteItemCommand));
        // Delete and Save each follow their own flag, so they can be disabled while Add stays
        // enabled, for example when nothing is selected to delete or save.
        deleteItemButton.SetBinding(VisualElement.IsEnabledProperty, nameof(AdminDataExplorerViewModel.CanDelete));

        var saveItemButton = new Button { Text = "Save" };
        saveItemButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.SaveItemCommand));
        saveItemButton.SetBinding(VisualElement.IsEnabledProperty, nameof(AdminDataExplorerViewModel.CanSave));

        var queueSummaryLabel = new Label();
        queueSummaryLabel.SetBinding(Label.TextProperty, nameof(AdminDataExplorerViewModel.QueueSummaryText));

        var loadDeadLettersButton = new Button { Text = "Load failed items" };
        loadDeadLettersButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.LoadDeadLettersCommand));

        var selectAllDeadLettersButton = new Button { Text = "Select all" };
        selectAllDeadLettersButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.SelectAllDeadLettersCommand));

        var clearDeadLetterSelectionButton = new Button { Text = "Clear selection" };
        clearDeadLetterSelectionButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.ClearDeadLetterSelectionCommand));

        var retrySelectedButton = new Button();
        // The button's caption comes from RetrySelectedText, so the view model can change the
        // wording, for example to reflect the current selection.
        retrySelectedButton.SetBinding(Button.TextProperty, nameof(AdminDataExplorerViewModel.RetrySelectedText));
        retrySelectedButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.RequeueDeadLetterCommand));
        // This button and requeueDeadLetterButton below run the same RequeueDeadLetterCommand.
        // Only their gating differs: this one follows CanRetrySelected, the other follows
        // Access.CanEdit.
        retrySelectedButton.SetBinding(VisualElement.IsEnabledProperty, nameof(AdminDataExplorerViewModel.CanRetrySelected));

        var requeueDeadLetterButton = new Button { Text = "Requeue" };
        requeueDeadLetterButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.RequeueDeadLetterCommand));
        requeueDeadLetterButton.SetBinding(VisualElement.IsEnabledProperty, AccessCanEditPath);

        var pruneOutboxButton = new Button { Text = "Prune sync outbox" };
        pruneOutboxButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.PruneSyncOutboxCommand));

        // Multiple selection lets several failed items be chosen at once for the select-all, clear
        // and retry actions above. AutomationId gives UI automation a stable handle on the list.
        var deadLettersView = new CollectionView { SelectionMode = SelectionMode.Multiple, ItemTemplate = CreateSyncOutboxItemTemplate(), AutomationId = "DeadLettersList" };
        // Items come from DeadLetters, which the list shows through the sync-outbox item template.
        deadLettersView.SetBinding(ItemsView.ItemsSourceProperty, nameof(AdminDataExplorerViewModel.DeadLetters));

        var conflictSummaryLabel = new Label();
        conflictSummaryLabel.SetBinding(Label.TextProperty, nameof(AdminDataExplorerViewModel.ConflictSummaryText));

        var loadConflictsButton = new Button { Text = "Load conflicts" };
        loadConflictsButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.LoadConflictsCommand));

        var selectAllConflictsButton = new Button { Text = "Select all conflicts" };
        selectAllConflictsButton.SetBinding(Button.CommandProperty, nameof(AdminDataExplorerViewModel.SelectAllConflictsCommand));

        // Child order is the on-screen order from top to bottom, with 8 units of spacing between
        // neighbours. Reordering this list moves controls without touching their bindings.
        return new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                prepareRestoreButton,
                cancelRestoreButton,
                backupRecoveryStatusLabel,
                exportRecoveryButton,
                importRecoveryButton,
                backupDirectoryEntry,
                tablePicker,
                refreshButton,
                operationStatusView,
                selectedTableLabel,
                addItemButton,
                deleteItemButton,
                saveItemButton,
                queueSummaryLabel,
                loadDeadLettersButton,
                selectAllDeadLettersButton,
                clearDeadLetterSelectionButton,
                retrySelectedButton,
                requeueDeadLetterButton,
                pruneOutboxButton,
                deadLettersView,
                conflictSummaryLabel,
                loadConflictsButton,
                selectAllConflictsButton
            }
        };
    }
}
