using System.Collections.Concurrent;
using Controls = Microsoft.Maui.Controls;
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

public partial class AdminDataExplorerView : Controls.ContentPage
{
    /// <summary>
    /// Builds the sync usage panel in code. Every binding here uses a relative path with no
    /// explicit Source, so each path resolves against the BindingContext this view inherits; the
    /// property names only line up when that context is an AdminDataExplorerViewModel.
    /// </summary>
    private Controls.View BuildSyncUsageSection()
    {
        var layout = new Controls.VerticalStackLayout();

        layout.Children.Add(CreateBoundLabel(nameof(AdminDataExplorerViewModel.AdminAccountActionStatus)));

        layout.Children.Add(CreateBoundLabel(nameof(AdminDataExplorerViewModel.SyncUsageUserCountText)));
        layout.Children.Add(CreateBoundLabel(nameof(AdminDataExplorerViewModel.SyncUsageRequestCountText)));
        layout.Children.Add(CreateBoundLabel(nameof(AdminDataExplorerViewModel.SyncUsageDownloadedText)));
        layout.Children.Add(CreateBoundLabel(nameof(AdminDataExplorerViewModel.SyncUsageAttentionText)));
        layout.Children.Add(CreateBoundLabel(nameof(AdminDataExplorerViewModel.SyncUsageStatus)));

        var loadButton = new Controls.Button { Text = "Load sync usage" };
        loadButton.SetBinding(Controls.Button.CommandProperty, nameof(AdminDataExplorerViewModel.LoadSyncUsageCommand));
        layout.Children.Add(loadButton);

        var usersView = new Controls.CollectionView { SelectionMode = Controls.SelectionMode.Single };
        usersView.SetBinding(Controls.ItemsView.ItemsSourceProperty, nameof(AdminDataExplorerViewModel.SyncUsageUsers));
        // TwoWay is needed so that tapping a row writes SelectedSyncUsageUser back to the view
        // model; with the default mode the selection would stay on the screen only and the detail
        // labels and limit commands would not follow it.
        usersView.SetBinding(Controls.SelectableItemsView.SelectedItemProperty, nameof(AdminDataExplorerViewModel.SelectedSyncUsageUser), Controls.BindingMode.TwoWay);
        layout.Children.Add(usersView);

        // Dotted paths read through the selected user. When nothing is selected these labels
        // resolve to no value and show empty text instead of throwing.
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

        // The detail list has no selection mode and no item template, so each request detail
        // appears as its default text form and cannot be selected.
        var detailsView = new Controls.CollectionView();
        detailsView.SetBinding(Controls.ItemsView.ItemsSourceProperty, nameof(AdminDataExplorerViewModel.SyncUsageRequestDetails));
        layout.Children.Add(detailsView);

        var requestLimitEntry = new Controls.Entry { Keyboard = Microsoft.Maui.Keyboard.Numeric };
        // TwoWay sends the typed text back to the view model, which parses it when the save
        // command runs. The numeric keyboard only shapes input on the device, so the text can
        // still be anything and has to be checked there.
        requestLimitEntry.SetBinding(Controls.Entry.TextProperty, nameof(AdminDataExplorerViewModel.SelectedSyncDailyRequestLimitText), Controls.BindingMode.TwoWay);
        layout.Children.Add(requestLimitEntry);

        var downloadLimitEntry = new Controls.Entry { Keyboard = Microsoft.Maui.Keyboard.Numeric };
        downloadLimitEntry.SetBinding(Controls.Entry.TextProperty, nameof(AdminDataExplorerViewModel.SelectedSyncDailyDownloadLimitMiBText), Controls.BindingMode.TwoWay);
        layout.Children.Add(downloadLimitEntry);

        var saveLimitButton = new Controls.Button { Text = "Save limit" };
        saveLimitButton.SetBinding(Controls.Button.CommandProperty, nameof(AdminDataExplorerViewModel.SaveSelectedSyncUsageLimitCommand));
        layout.Children.Add(saveLimitButton);

        var restoreLimitButton = new Controls.Button { Text = "Restore default limit" };
        restoreLimitButton.SetBinding(Controls.Button.CommandProperty, nameof(AdminDataExplorerViewModel.RestoreSelectedSyncUsageLimitCommand));
        layout.Children.Add(restoreLimitButton);

        layout.Children.Add(CreateBoundLabel(nameof(AdminDataExplorerViewModel.SyncUsageLimitStatus)));

        layout.Children.Add(CreateBoundLabel(nameof(AdminDataExplorerViewModel.IntegrityOverallText)));
        layout.Children.Add(CreateBoundLabel(nameof(AdminDataExplorerViewModel.IntegrityCapturedText)));
        layout.Children.Add(CreateBoundLabel(nameof(AdminDataExplorerViewModel.IntegrityCriticalText)));
        layout.Children.Add(CreateBoundLabel(nameof(AdminDataExplorerViewModel.IntegrityWarningText)));

        return layout;
    }

    /// <summary>
    /// Text is a string property, so numeric paths such as TodayDebugRequestCount are converted to
    /// their string form through the binding's default conversion.
    /// </summary>
    private static Controls.Label CreateBoundLabel(string path)
    {
        var label = new Controls.Label();
        label.SetBinding(Controls.Label.TextProperty, path);
        return label;
    }
}
