/*
 * Builds the row view for queued sync conflicts and keeps each row's checkbox in step with that
 * item's IsSelected flag. The template's checkbox binds IsSelected two-way and also raises
 * OnConflictSelectionChanged, which writes the checked state back onto the row's bound item.
 */
using CharitySync.Helpers;
using CharitySync.ViewModels;

namespace CharitySync.Views;

/// <summary>Admin-only manual search/export browser for non-HR data.</summary>
public partial class AdminDataExplorerView : ContentPage
{
    /// <summary>Maps conflict checkbox events to selection.</summary>
    private void OnConflictSelectionChanged(object? sender, EventArgs e)
    {
        // The pattern match acts only when the sender is a CheckBox whose binding context is a
        // SyncConflictQueueItem; any other sender is ignored.
        if (sender is CheckBox { BindingContext: SyncConflictQueueItem item } checkBox) item.IsSelected = checkBox.IsChecked;
    }

    /// <summary>Builds the item template for one queued sync conflict.</summary>
    private DataTemplate CreateConflictItemTemplate()
    {
        // The factory runs once per created row, so each row gets its own controls, with bindings
        // resolved against that row's item.
        return new DataTemplate(() =>
        {
            var checkBox = new CheckBox();
            // Two-way, so ticking the box updates IsSelected, and setting IsSelected from code
            // updates the box.
            checkBox.SetBinding(CheckBox.IsCheckedProperty, nameof(SyncConflictQueueItem.IsSelected), BindingMode.TwoWay);
            checkBox.CheckedChanged += OnConflictSelectionChanged;

            var tableName = new Label { FontAttributes = FontAttributes.Bold };
            tableName.SetBinding(Label.TextProperty, nameof(SyncConflictQueueItem.TableName));

            var recordId = new Label();
            recordId.SetBinding(Label.TextProperty, nameof(SyncConflictQueueItem.RecordId));

            var detected = new Label();
            detected.SetBinding(Label.TextProperty, nameof(SyncConflictQueueItem.DetectedDisplay));

            var organizationId = new Label();
            organizationId.SetBinding(Label.TextProperty, nameof(SyncConflictQueueItem.OrganizationId));

            var differences = new Label();
            differences.SetBinding(Label.TextProperty, nameof(SyncConflictQueueItem.DifferencesDisplay));

            var guidance = new Label { FontAttributes = FontAttributes.Italic };
            guidance.SetBinding(Label.TextProperty, nameof(SyncConflictQueueItem.ResolutionGuidance));

            var details = new VerticalStackLayout
            {
                Spacing = 2,
                Children = { tableName, recordId, detected, organizationId, differences, guidance }
            };

            // The checkbox sits to the left of the stacked conflict details.
            return new HorizontalStackLayout
            {
                Spacing = 8,
                Padding = new Thickness(4),
                Children = { checkBox, details }
            };
        });
    }
}
