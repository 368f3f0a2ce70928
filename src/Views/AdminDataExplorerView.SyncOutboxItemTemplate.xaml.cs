/*
 * Builds the row template for sync outbox queue items: a single-row grid holding a check box and
 * four labels, each bound by property name to the item it displays. The factory delegate builds
 * new controls each time the template is applied, so no row shares controls with another. Only the
 * check box binds two-way and writes back to the item.
 */
using Microsoft.Maui.Controls;
using CharitySync.Services;
using CharitySync.Data;
using CharitySync.ViewModels;
using CharitySync.Helpers;

namespace CharitySync.Views;

public partial class AdminDataExplorerView : ContentPage
{
    /// <summary>
    /// Static, so the template depends on no page instance state.
    /// </summary>
    private static DataTemplate CreateSyncOutboxItemTemplate()
    {
        return new DataTemplate(() =>
        {
            var selectedBox = new CheckBox { VerticalOptions = LayoutOptions.Center };
            // Two-way, so ticking the box sets IsSelected on the bound item; the labels only read.
            selectedBox.SetBinding(CheckBox.IsCheckedProperty, nameof(SyncOutboxQueueItem.IsSelected), BindingMode.TwoWay);

            var tableLabel = new Label { VerticalOptions = LayoutOptions.Center };
            tableLabel.SetBinding(Label.TextProperty, nameof(SyncOutboxQueueItem.TableName));

            var attemptsLabel = new Label { VerticalOptions = LayoutOptions.Center };
            attemptsLabel.SetBinding(Label.TextProperty, nameof(SyncOutboxQueueItem.AttemptCount));

            var occurredLabel = new Label { VerticalOptions = LayoutOptions.Center };
            occurredLabel.SetBinding(Label.TextProperty, nameof(SyncOutboxQueueItem.OccurredDisplay));

            var statusLabel = new Label { VerticalOptions = LayoutOptions.Center };
            statusLabel.SetBinding(Label.TextProperty, nameof(SyncOutboxQueueItem.StatusDisplay));

            // Only column 1 is Star, so the table name takes the leftover width while the other
            // four columns size to their content.
            var grid = new Grid
            {
                ColumnSpacing = 8,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)
                }
            };

            // The second argument is the column index and matches the order of ColumnDefinitions;
            // every control sits in row 0.
            grid.Add(selectedBox, 0, 0);
            grid.Add(tableLabel, 1, 0);
            grid.Add(attemptsLabel, 2, 0);
            grid.Add(occurredLabel, 3, 0);
            grid.Add(statusLabel, 4, 0);

            return grid;
        });
    }
}
