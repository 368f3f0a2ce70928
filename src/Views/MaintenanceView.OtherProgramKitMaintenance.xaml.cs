using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Services;
using CharitySync.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CharitySync.Views;

public partial class MaintenanceView : ContentPage
{
    private const string SecondaryTextStyleKey = "AppSecondaryTextStyle";

    private sealed record KitMaintenanceResolutionOption(
        string ActionCode,
        string ActionLabel,
        string Detail);

    private sealed record MaintenanceBatchWorkflowState(
        string StepKey,
        string StepLabel,
        DateTime? SyncedAtUtc);

    private sealed record MaintenanceBatchJobTicketRequestBuildResult(
        MaintenanceBatchWorkflowState? WorkflowState,
        MaintenanceTaskEntity? PriorityTask,
        List<MaintenanceTaskEntity> RelatedTasks);

    private MaintenanceViewModel? ViewModel => BindingContext as MaintenanceViewModel;
    private InventoryEmailService? _inventoryEmailService;
    private AuthService? _authService;
    private OperationalSupportService? _operationalSupportService;
    private HelpService? _helpService;
    private bool _containersHooked;
    private Guid? _handledDeepLinkContext;
    private bool _suppressHistoryTaskSelectionReload;

    public MaintenanceView()
    {
        InitializeComponent();
        BindingContextChanged += OnBindingContextChanged;
        JobsRefreshView.Refreshing += OnJobsRefreshing;
        HistoryRefreshView.Refreshing += OnHistoryRefreshing;
        TypesRefreshView.Refreshing += OnTypesRefreshing;
        if (ViewModel is not null)
        {
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        HelpHubService.ApplyPageHelpContext(this, HelpWorkspaceKey);
        _ = CleanupOrphanedCategoryMediaAsync();
        if (ViewModel != null)
        {
            await ViewModel.ApplyPendingAssistantFilterAsync();
            await ViewModel.EnsureLoadedAsync();
            if (!TryApplyPendingMaintenanceContextAsync())
            {
                TryApplyPendingMaintenanceOpenTargetAsync();
            }
        }
    }

    private void OnBindingContextChanged(object? sender, EventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    private async void OnEditTypeClicked(object? sender, EventArgs e)
    {
        if (sender is Button button && button.BindingContext is MaintenanceTypeEntity type)
        {
            await ViewModel?.BeginEditTypeAsync(type);
        }
    }

    private async void OnDeleteTypeClicked(object? sender, EventArgs e)
    {
        if (sender is Button button && button.BindingContext is MaintenanceTypeEntity type)
        {
            await ViewModel?.DeleteTypeAsync(type);
        }
    }


    private async void OnInventoryChanged(object? sender, EventArgs e) => await Task.CompletedTask;

    private async void OnEditSavedReportClicked(object? sender, EventArgs e)
    {
        if (sender is Button button && button.BindingContext is MaintenanceSavedReportOption option)
        {
            await ViewModel?.EditSavedReportNameAsync(option);
        }
    }

    private async void OnDeleteSavedReportClicked(object? sender, EventArgs e)
    {
        if (sender is Button button && button.BindingContext is MaintenanceSavedReportOption option)
        {
            await ViewModel?.DeleteSavedReportAsync(option);
        }
    }

    private DataTemplate CreateMaintenanceTaskTemplate()
    {
        return new DataTemplate(BuildMaintenanceTaskCard);
    }

    private Style? FindSecondaryTextStyle()
    {
        if (Resources.TryGetValue(SecondaryTextStyleKey, out var local) && local is Style localStyle)
        {
            return localStyle;
        }

        if (Application.Current?.Resources.TryGetValue(SecondaryTextStyleKey, out var shared) == true && shared is Style sharedStyle)
        {
            return sharedStyle;
        }

        return null;
    }

    private static Label CreateBoundLabel(string path, string? stringFormat = null)
    {
        var label = new Label();
        label.SetBinding(Label.TextProperty, new Binding(path, stringFormat: stringFormat));
        return label;
    }

    private View BuildMaintenanceTaskCard()
    {
        var idiom = DeviceInfo.Idiom;
        bool isPhone = idiom == DeviceIdiom.Phone;
        bool isWide = idiom == DeviceIdiom.Tablet || idiom == DeviceIdiom.Desktop;
        var secondaryStyle = FindSecondaryTextStyle();

        var card = new Border
        {
            StrokeShape = new RoundRectangle(),
            Padding = isPhone ? new Thickness(12) : new Thickness(10),
            Margin = new Thickness(0, 0, 0, 8)
        };
        card.SetDynamicResource(Border.StrokeProperty, "ThemeBorderBrush");
        card.SetDynamicResource(VisualElement.BackgroundProperty, "ThemeSurfaceBrush");

        var root = new Grid();

        // Card layout for phones
        var phoneLayout = new VerticalStackLayout
        {
            Spacing = 8,
            IsVisible = isPhone
        };

        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 8
        };

        var numberLabel = CreateBoundLabel(nameof(MaintenanceTaskEntity.TaskNumber), "Work order {0}");
        numberLabel.FontAttributes = FontAttributes.Bold;
        numberLabel.FontSize = 17;
        header.Children.Add(numberLabel);

        var statusBadge = new Border
        {
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle(),
            Padding = new Thickness(8, 4)
        };
        statusBadge.SetDynamicResource(VisualElement.BackgroundProperty, "ThemeSurfaceSubtleBrush");
        Grid.SetColumn(statusBadge, 1);
        var statusLabel = CreateBoundLabel(nameof(MaintenanceTaskEntity.Status));
        statusLabel.Style = secondaryStyle;
        statusBadge.Content = statusLabel;
        header.Children.Add(statusBadge);
        phoneLayout.Children.Add(header);

        var reasonLabel = CreateBoundLabel(nameof(MaintenanceTaskEntity.Reason));
        reasonLabel.LineBreakMode = LineBreakMode.WordWrap;
        phoneLayout.Children.Add(reasonLabel);

        var commentsLabel = CreateBoundLabel(nameof(MaintenanceTaskEntity.Comments));
        commentsLabel.Style = secondaryStyle;
        commentsLabel.LineBreakMode = LineBreakMode.WordWrap;
        phoneLayout.Children.Add(commentsLabel);

        var details = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 8
        };

        var typeLabel = CreateBoundLabel(nameof(MaintenanceTaskEntity.MaintenanceTypeName), "Type: {0}");
        typeLabel.Style = secondaryStyle;
        details.Children.Add(typeLabel);

        var areaLabel = CreateBoundLabel(nameof(MaintenanceTaskEntity.MaintenanceAreaName), "Area: {0}");
        areaLabel.Style = secondaryStyle;
        Grid.SetColumn(areaLabel, 1);
        details.Children.Add(areaLabel);
        phoneLayout.Children.Add(details);

        var dueLabel = CreateBoundLabel(nameof(MaintenanceTaskEntity.DueDate), "Due: {0:MMM d, yyyy}");
        dueLabel.Style = secondaryStyle;
        phoneLayout.Children.Add(dueLabel);

        root.Children.Add(phoneLayout);

        // Row layout for tablets and desktops
        var rowLayout = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(0.8, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1.1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1.1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(2, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            },
            ColumnSpacing = 10,
            IsVisible = isWide
        };

        rowLayout.Children.Add(CreateBoundLabel(nameof(MaintenanceTaskEntity.TaskNumber)));

        var rowTypeLabel = CreateBoundLabel(nameof(MaintenanceTaskEntity.MaintenanceTypeName));
        Grid.SetColumn(rowTypeLabel, 1);
        rowLayout.Children.Add(rowTypeLabel);

        var rowAreaLabel = CreateBoundLabel(nameof(MaintenanceTaskEntity.MaintenanceAreaName));
        Grid.SetColumn(rowAreaLabel, 2);
        rowLayout.Children.Add(rowAreaLabel);

        var rowReasonLabel = CreateBoundLabel(nameof(MaintenanceTaskEntity.Reason));
        rowReasonLabel.LineBreakMode = LineBreakMode.TailTruncation;
        Grid.SetColumn(rowReasonLabel, 3);
        rowLayout.Children.Add(rowReasonLabel);

        var rowDueLabel = CreateBoundLabel(nameof(MaintenanceTaskEntity.DueDate), "{0:MMM d, yyyy}");
        Grid.SetColumn(rowDueLabel, 4);
        rowLayout.Children.Add(rowDueLabel);

        var rowStatusLabel = CreateBoundLabel(nameof(MaintenanceTaskEntity.Status));
        Grid.SetColumn(rowStatusLabel, 5);
        rowLayout.Children.Add(rowStatusLabel);

        root.Children.Add(rowLayout);

        card.Content = root;
        return card;
    }
}
