/*
 * Builds the admin sync usage section as a single vertical stack whose controls all read the
 * page's binding context by property path. Summary texts and a load command come first. They are
 * followed by a single-select user list whose selection drives a block of per-user labels, and
 * then a request detail list. Two numeric entries with save and restore commands edit the selected
 * user's daily limits, and integrity texts close the section. The method keeps no state, so each
 * call returns a fresh tree bound to the same view model properties.
 */
using System.Collections.Concurrent;
using CommunityToolkit.Maui.Converters;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CharitySync.Services;
using CharitySync.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Storage;

namespace CharitySync.Views;

public partial class AdminDataExplorerView : Microsoft.Maui.Controls.ContentPage
{
    /// <summary>
    /// Nothing is cached here, so calling this twice yields two independent control trees that both
    /// track the same view model.
    /// </summary>
    private Microsoft.Maui.Controls.View BuildSyncUsageSection()
    {
        var layout = new Microsoft.Maui.Controls.VerticalStackLayout();

        layout.Children.Add(CreateBoundLabel(nameof(AdminDataExplorerViewModel.AdminAccountActionStatus)));

        // Paths built with nameof follow a rename of the view model property at compile time,
        // while the values are still resolved from the binding context at runtime.
        layout.Children.Add(CreateBoundLabel(nameof(AdminDataExplorerViewModel.SyncUsageUserCountText)));
        layout.Children.Add(CreateBoundLabel(nameof(AdminDataExplorerViewModel.SyncUsageRequestCountText)));
        layout.Children.Add(CreateBoundLabel(nameof(AdminDataExplorerViewModel.SyncUsageDownloadedText)));
        layout.Children.Add(CreateBoundLabel(nameof(AdminDataExplorerViewModel.SyncUsageAttentionText)));
        layout.Children.Add(CreateBoundLabel(nameof(AdminDataExplorerViewModel.SyncUsageStatus)));

        var loadButton = new Microsoft.Maui.Controls.Button { Text = "Load sync usage" };
        // A MAUI Button bound to a command disables itself whenever that command's CanExecute
        // returns false.
        loadButton.SetBinding(Microsoft.Maui.Controls.Button.CommandProperty, nameof(AdminDataExplorerViewModel.LoadSyncUsageCommand));
        layout.Children.Add(loadButton);

        // Single selection keeps SelectedItem to one user at a time, which the detail labels below
        // depend on.
        var usersView = new Microsoft.Maui.Controls.CollectionView { SelectionMode = Microsoft.Maui.Controls.SelectionMode.Single, AutomationId = "SyncUsageUsersList", ItemTemplate = CreateFirebaseUsageUserTemplate() };
        usersView.SetBinding(Microsoft.Maui.Controls.ItemsView.ItemsSourceProperty, nameof(AdminDataExplorerViewModel.SyncUsageUsers));
        // TwoWay lets a tapped row set SelectedSyncUsageUser, and lets the view model highlight a
        // row by assigning that property.
        usersView.SetBinding(Microsoft.Maui.Controls.SelectableItemsView.SelectedItemProperty, nameof(AdminDataExplorerViewModel.SelectedSyncUsageUser), Microsoft.Maui.Controls.BindingMode.TwoWay);
        layout.Children.Add(usersView);

        // These dotted string paths walk into the selected user. While SelectedSyncUsageUser is
        // null they cannot resolve, so the labels show nothing. A typo or rename is not caught at
        // compile time and only fails quietly at runtime.
        layout.Children.Add(CreateBoundLabel("SelectedSyncUsageUser.AccountName"));
        layout.Children.Add(CreateBoundLabel("SelectedSyncUsageUser.EmailText"));
        layout.Children.Add(CreateBoundLabel("SelectedSyncUsageUser.TodayRequestsText"));
        layout.Children.Add(CreateBoundLabel("SelectedSyncUsageUser.TodayDownloadedText"));
        layout.Children.Add(CreateBoundLabel("SelectedSyncUsageUser.TodayPayloadRequestsText"));
        layout.Children.Add(CreateBoundLabel("SelectedSyncUsageUser.TodayDebugRequestCount"));
        layout.Children.Add(CreateBoundLabel("SelectedSyncUsageUser.TodayDeniedRequestCount"));
        layout.Children.Add(CreateBoundLabel("SelectedSyncUsageUser.Last30UsageText"));
        layout.Children.Add(CreateBoundLabel("SelectedSyncUsageUser.LastRequestText"));
        layout.Children.Add(CreateBoundLabel("SelectedSyncUsageUser.LastClientMode"));
        layout.Children.Add(CreateBoundLabel("SelectedSyncUsageUser.LimitSourceText"));

        layout.Children.Add(CreateBoundLabel(nameof(AdminDataExplorerViewModel.SyncUsageDetailsStatus)));

        // The detail list has no selection mode, so a request detail cannot be selected.
        var detailsView = new Microsoft.Maui.Controls.CollectionView { ItemTemplate = CreateFirebaseUsageRequestDetailTemplate() };
        // Request details are shown only, because nothing here binds a selection back from this
        // list.
        detailsView.SetBinding(Microsoft.Maui.Controls.ItemsView.ItemsSourceProperty, nameof(AdminDataExplorerViewModel.SyncUsageRequestDetails));
        layout.Children.Add(detailsView);

        // The Numeric keyboard only changes the soft keyboard layout. It does not reject typed
        // text, so the view model receives raw strings and must parse them itself.
        var requestLimitEntry = new Microsoft.Maui.Controls.Entry { Keyboard = Microsoft.Maui.Keyboard.Numeric, AutomationId = "SyncDailyRequestLimitEntry" };
        requestLimitEntry.SetBinding(Microsoft.Maui.Controls.Entry.TextProperty, nameof(AdminDataExplorerViewModel.SelectedSyncDailyRequestLimitText), Microsoft.Maui.Controls.BindingMode.TwoWay);
        layout.Children.Add(requestLimitEntry);

        var downloadLimitEntry = new Microsoft.Maui.Controls.Entry { Keyboard = Microsoft.Maui.Keyboard.Numeric, AutomationId = "SyncDailyDownloadLimitEntry" };
        // This entry edits the download limit as text in the unit its bound property name carries,
        // separately from the request count limit above.
        downloadLimitEntry.SetBinding(Microsoft.Maui.Controls.Entry.TextProperty, nameof(AdminDataExplorerViewModel.SelectedSyncDailyDownloadLimitMiBText), Microsoft.Maui.Controls.BindingMode.TwoWay);
        layout.Children.Add(downloadLimitEntry);

        var saveLimitButton = new Microsoft.Maui.Controls.Button { Text = "Save limit" };
        // Both entry texts have already been pushed to the view model by their bindings when this
        // command runs, so it reads the limits from there rather than from the controls.
        saveLimitButton.SetBinding(Microsoft.Maui.Controls.Button.CommandProperty, nameof(AdminDataExplorerViewModel.SaveSelectedSyncUsageLimitCommand));
        layout.Children.Add(saveLimitButton);

        var restoreLimitButton = new Microsoft.Maui.Controls.Button { Text = "Restore default limit" };
        restoreLimitButton.SetBinding(Microsoft.Maui.Controls.Button.CommandProperty, nameof(AdminDataExplorerViewModel.RestoreSelectedSyncUsageLimitCommand));
        layout.Children.Add(restoreLimitButton);

        layout.Children.Add(CreateBoundLabel(nameof(AdminDataExplorerViewModel.SyncUsageLimitStatus)));

        // The integrity summary labels sit after the limit controls and do not depend on which
        // user is selected.
        layout.Children.Add(CreateBoundLabel(nameof(AdminDataExplorerViewModel.IntegrityOverallText)));
        layout.Children.Add(CreateBoundLabel(nameof(AdminDataExplorerViewModel.IntegrityCapturedText)));
        layout.Children.Add(CreateBoundLabel(nameof(AdminDataExplorerViewModel.IntegrityCriticalText)));
        layout.Children.Add(CreateBoundLabel(nameof(AdminDataExplorerViewModel.IntegrityWarningText)));

        return layout;
    }
}
