/*
 * Hosts a people page in one of two layouts: a split view built from XAML, or a classic content
 * view that is created on first use and reused after that. The layout is chosen again each time
 * the page appears, following the appearance preference. In the split layout, a directory pane, a
 * draggable splitter and a details pane sit side by side on non-phone devices and are stacked in
 * rows on phones. The member grid's header and row template are rebuilt from the view model's
 * column options. Selecting, adding and closing a person all pass through an unsaved-changes
 * prompt, and the toolbar mirrors whichever layout currently fills the page.
 */
using CharitySync.Data.Entities;
using CharitySync.Services;
using CharitySync.ViewModels;
using System.ComponentModel;

namespace CharitySync.Views;

public partial class MemberView : ContentPage
{
    private readonly MemberViewModel _viewModel;
    private readonly IAdminActionConfirmationService _adminConfirmation;
    private readonly IOperationErrorReporter _errors;
    private readonly IAppearanceService _appearance;
    private bool _formattingPhone;
    /// <summary>
    /// Set while SynchronizeDirectorySelection writes both collections' SelectedItem, so
    /// OnMemberSelectionChanged ignores the selection events that those writes raise.
    /// </summary>
    private bool _changingSelection;
    /// <summary>
    /// Directory width captured when a drag starts; each delta is applied to this fixed base plus
    /// the running total, not to the pane's current width.
    /// </summary>
    private double _splitterStartWidth;
    /// <summary>
    /// True once ResizePeoplePanes has applied a manual width. It is cleared when the editor
    /// closes, so the automatic star split comes back.
    /// </summary>
    private bool _hasUserResizedPanes;
    private double _splitterDragTotal;
    /// <summary>
    /// Null until the classic layout is first shown; after that, the same instance is swapped in
    /// again.
    /// </summary>
    private MemberClassicContentView? _classicView;
    /// <summary>
    /// The XAML-built tree, captured before any swap so that it can be put back as Content later.
    /// </summary>
    private readonly View _modernContent;
    /// <summary>
    /// Read from the settings on every access, so a changed preference takes effect the next time
    /// the page appears.
    /// </summary>
    private bool UsesModernPageLayout =>
        _appearance.Settings.PageLayout == AppPageLayoutPreference.Modern;

    public MemberView(
        MemberViewModel          viewModel,
        IAdminActionConfirmationService adminConfirmation,
        IOperationErrorReporter  errors,
        IAppearanceService       appearance)
    {
        InitializeComponent();
        _modernContent           = Content;
        BindingContext           = viewModel;
        // The modern tree holds its own context, as the classic view does: detached by a switch to
        // classic, its pickers would otherwise write their emptied selections into the view model.
        _modernContent.BindingContext = viewModel;
        _viewModel               = viewModel;
        _adminConfirmation       = adminConfirmation;
        _errors                  = errors;
        _appearance              = appearance;
        // The classic view is swapped in before ApplyPageLayout, which still configures the
        // detached split grid so it is ready if the user switches back.
        if (!UsesModernPageLayout)
            ShowClassicLayout();
        ApplyPageLayout();
        RebuildMemberGridColumns();
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        // The phone editor's height limit is recomputed on every resize.
        SizeChanged += (_, _) => UpdatePhoneEditorHeight();
        UpdateModernToolbar();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // In classic mode, the classic view does its own loading, and the toolbar is copied
        // afterwards so the page shows the classic items.
        if (!UsesModernPageLayout)
        {
            ShowClassicLayout();
            await _classicView!.OnAppearingAsync();
            SynchronizeClassicToolbar();
            return;
        }
        ShowModernLayout();
        // A failed load is reported through the error reporter and shown in OperationStatus, which
        // keeps the exception from escaping this async void method.
        try
        {
            ApplyPageLayout();
            UpdatePhoneEditorHeight();
            await _viewModel.LoadMemberAsync();
            // Columns are rebuilt after loading, so the grid matches the column options as they
            // stand once the load is done.
            RebuildMemberGridColumns();
        }
        catch (Exception ex)
        {
            _viewModel.OperationStatus.Fail(
                _errors.Report(ex, "loading people",
                    "People could not be loaded. Select the page again to retry."));
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MemberViewModel.SelectedDirectoryMember))
        {
            SynchronizeDirectorySelection(_viewModel.SelectedDirectoryMember);
        }
        else if (e.PropertyName == nameof(MemberViewModel.MemberListColumns))
        {
            RebuildMemberGridColumns();
        }
        else if (e.PropertyName == nameof(MemberViewModel.HasActiveEditor) && DeviceInfo.Idiom != DeviceIdiom.Phone &&
            UsesModernPageLayout)
        {
            // Closing the editor drops any manual split and returns to a single directory column.
            if (!_viewModel.HasActiveEditor)
            {
                _hasUserResizedPanes = false;
                ApplyAutomaticPaneWidths();
            }
            else if (!_hasUserResizedPanes)
            {
                ApplyAutomaticPaneWidths();
            }
            else
            {
                var availableWidth = Math.Max(0d, PeopleSplitGrid.Width - PeopleSplitter.Width);
                ResizePeoplePanes(DirectoryPane.Width, availableWidth);
            }
        }
        // These two properties decide whether the Save and Clear items appear, so the toolbar is
        // rebuilt whenever either one changes.
        if (UsesModernPageLayout && e.PropertyName is
            nameof(MemberViewModel.HasActiveEditor) or
            nameof(MemberViewModel.IsEditFormVisible))
            UpdateModernToolbar();
    }

    private void SynchronizeClassicToolbar()
    {
        // Copies items only while the classic view actually fills the page, so the split layout's
        // toolbar is never overwritten.
        if (_classicView is null || Content != _classicView)
            return;
        ToolbarItems.Clear();
        foreach (var item in _classicView.ClassicToolbarItems)
            ToolbarItems.Add(item);
    }

    private void ShowClassicLayout()
    {
        if (_classicView is null)
        {
            _classicView = new MemberClassicContentView(
                _viewModel, _adminConfirmation, _errors);
            // Later changes to the classic view's toolbar collection are mirrored into the page
            // toolbar.
            _classicView.ClassicToolbarItems.CollectionChanged +=
                (_, _) => SynchronizeClassicToolbar();
        }
        Content = _classicView;
        SynchronizeClassicToolbar();
    }

    private void ShowModernLayout()
    {
        if (Content != _modernContent)
            Content = _modernContent;
        UpdateModernToolbar();
    }

    private void UpdateModernToolbar()
    {
        // Nothing is rebuilt while classic content is shown or classic is the preference.
        // Otherwise Add is always present, Save follows IsEditFormVisible, and Clear follows
        // HasActiveEditor.
        if (!UsesModernPageLayout ||
            (_classicView is not null && Content == _classicView))
            return;
        ToolbarItems.Clear();
        ToolbarItems.Add(AddPersonToolbarItem);
        if (_viewModel.IsEditFormVisible)
            ToolbarItems.Add(SavePersonToolbarItem);
        if (_viewModel.HasActiveEditor)
            ToolbarItems.Add(ClearPersonToolbarItem);
    }

    private void ApplyPageLayout()
    {
        if (PeopleSplitGrid is null) return;

        var isModern = UsesModernPageLayout;
        var desktopModern = isModern && DeviceInfo.Idiom != DeviceIdiom.Phone;
        ModernPageHeader.IsVisible = isModern;
        // Both branches create three column definitions, which ApplyAutomaticPaneWidths and
        // ResizePeoplePanes rely on when they index columns 0 to 2.
        PeopleSplitGrid.ColumnDefinitions.Clear();
        PeopleSplitGrid.RowDefinitions.Clear();
        // Side by side: one row holding directory, splitter and details in columns 0, 1 and 2.
        // Splitter and details start at zero width until ApplyAutomaticPaneWidths sizes them.
        if (desktopModern)
        {
            PeopleSplitGrid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            PeopleSplitGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            PeopleSplitGrid.ColumnDefinitions.Add(new ColumnDefinition(0));
            PeopleSplitGrid.ColumnDefinitions.Add(new ColumnDefinition(0));
            Grid.SetRow(DirectoryPane, 0);
            Grid.SetColumn(DirectoryPane, 0);
            Grid.SetRow(PeopleSplitter, 0);
            Grid.SetColumn(PeopleSplitter, 1);
            Grid.SetRow(DetailsPane, 0);
            Grid.SetColumn(DetailsPane, 2);
            ApplyAutomaticPaneWidths();
        }
        else
        {
            // Stacked: manual widths are cleared and everything uses column 0. The directory fills
            // a star row, the splitter row has zero height, and details size to their content in
            // the last row.
            DirectoryPane.WidthRequest = -1;
            DetailsPane.WidthRequest = -1;
            PeopleSplitGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            PeopleSplitGrid.ColumnDefinitions.Add(new ColumnDefinition(0));
            PeopleSplitGrid.ColumnDefinitions.Add(new ColumnDefinition(0));
            PeopleSplitGrid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            PeopleSplitGrid.RowDefinitions.Add(new RowDefinition(0));
            PeopleSplitGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetRow(DirectoryPane, 0);
            Grid.SetColumn(DirectoryPane, 0);
            Grid.SetRow(PeopleSplitter, 1);
            Grid.SetColumn(PeopleSplitter, 0);
            Grid.SetRow(DetailsPane, 2);
            Grid.SetColumn(DetailsPane, 0);
        }
    }

    /// <summary>
    /// Opens a blank person sheet in the active layout.
    /// </summary>
    public void PrepareNewEntry()
    {
        // Routing depends on whether a classic view has been created, not on which layout is
        // currently displayed.
        if (_classicView is not null)
            _classicView.PrepareNewEntry();
        else
            _viewModel.StartNewPerson();
    }

    private void UpdatePhoneEditorHeight()
    {
        if (DeviceInfo.Idiom != DeviceIdiom.Phone || Height <= 0) return;
        // Leaves 190 units for surrounding chrome, with a floor of 320: a height of 700 gives 510,
        // while a height of 400 gives 210, which is raised to 320.
        PhoneEditScroll.MaximumHeightRequest = Math.Max(320, Height - 190);
    }

    private async void OnMemberSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Ignores events raised by this page's own selection sync, and selections whose first item
        // is not a member entity.
        if (_changingSelection || e.CurrentSelection.FirstOrDefault() is not
            MembersPrimaryInformationViewEntity selected)
            return;
        // If the user keeps editing, both lists are put back on the member that is still being
        // edited.
        if (!await ConfirmDiscardIfNeededAsync())
        {
            SynchronizeDirectorySelection(_viewModel.SelectedDirectoryMember);
            return;
        }
        _viewModel.SelectMemberForEditing(selected);
        // The list view and the grid view are kept on the same member.
        SynchronizeDirectorySelection(selected);
    }

    private async void OnAddPersonClicked(object? sender, EventArgs e)
    {
        if (!await ConfirmDiscardIfNeededAsync())
            return;
        _viewModel.StartNewPerson();
        SynchronizeDirectorySelection(null);
    }

    private async void OnClosePersonClicked(object? sender, EventArgs e)
    {
        if (!await ConfirmDiscardIfNeededAsync())
            return;
        // The manual split is reset before closing so that automatic widths apply once the editor
        // state changes.
        _hasUserResizedPanes = false;
        _viewModel.ClosePersonCommand.Execute(null);
        SynchronizeDirectorySelection(null);
    }

    private async Task<bool> ConfirmDiscardIfNeededAsync()
    {
        // No prompt is shown when nothing is unsaved. Otherwise the result is true only when the
        // user picks Discard changes.
        if (!_viewModel.HasUnsavedChanges()) return true;
        return await DisplayAlertAsync(
            "Discard unsaved changes?",
            "This person has changes that have not been saved.",
            "Discard changes", "Keep editing");
    }

    private void SynchronizeDirectorySelection(MembersPrimaryInformationViewEntity? member)
    {
        _changingSelection = true;
        try
        {
            MembersCollection.SelectedItem = member;
            MembersGridCollection.SelectedItem = member;
        }
        finally
        {
            // The finally block clears the guard even if setting a selection throws, so later user
            // selections are not ignored.
            _changingSelection = false;
        }
    }

    private void ApplyAutomaticPaneWidths()
    {
        if (DeviceInfo.Idiom == DeviceIdiom.Phone || !UsesModernPageLayout)
            return;
        // With an editor, the directory and details split the remaining space 2:3 around a 20-unit
        // splitter. A 1020-unit grid gives 400 and 600. Width requests are reset to -1 so that a
        // manual width from ResizePeoplePanes no longer applies.
        if (_viewModel.HasActiveEditor)
        {
            DirectoryPane.WidthRequest = -1;
            DetailsPane.WidthRequest = -1;
            PeopleSplitGrid.ColumnDefinitions[0].Width = new GridLength(2, GridUnitType.Star);
            PeopleSplitGrid.ColumnDefinitions[1].Width = new GridLength(20);
            PeopleSplitGrid.ColumnDefinitions[2].Width = new GridLength(3, GridUnitType.Star);
        }
        else
        {
            DirectoryPane.WidthRequest = -1;
            DetailsPane.WidthRequest = -1;
            PeopleSplitGrid.ColumnDefinitions[0].Width = GridLength.Star;
            PeopleSplitGrid.ColumnDefinitions[1].Width = new GridLength(0);
            PeopleSplitGrid.ColumnDefinitions[2].Width = new GridLength(0);
        }
    }

    private void ResizePeoplePanes(double requestedDirectoryWidth, double availableWidth)
    {
        if (availableWidth <= 0) return;
        // Bounds the requested width so both panes keep a minimum. With 1000 available and an
        // editor open, the directory range is 280 to 640, so a request of 700 becomes 640. With
        // 400 available, both bounds are 200.
        var minimumDirectory = Math.Min(280, availableWidth * .5);
        var minimumDetails = Math.Min(_viewModel.HasActiveEditor ? 360 : 160, Math.Max(0, availableWidth - minimumDirectory));
        var maximumDirectory = Math.Max(minimumDirectory, availableWidth - minimumDetails);
        var directoryWidth = Math.Clamp(requestedDirectoryWidth, minimumDirectory, maximumDirectory);
        // The directory column switches to Auto so its WidthRequest sets its size, and details
        // take the remaining star space.
        PeopleSplitGrid.ColumnDefinitions[0].Width = GridLength.Auto;
        PeopleSplitGrid.ColumnDefinitions[2].Width = GridLength.Star;
        DirectoryPane.WidthRequest = directoryWidth;
        DetailsPane.WidthRequest = -1;
        _hasUserResizedPanes = true;
    }

    private void OnPeopleSplitterDragStarted(object? sender, EventArgs e)
    {
        _splitterStartWidth = DirectoryPane.Width;
        _splitterDragTotal = 0;
    }

    private void OnPeopleSplitterDragDelta(object? sender, Controls.PeopleSplitterDragDeltaEventArgs e)
    {
        _splitterDragTotal += e.HorizontalChange;
        // Subtracts a fixed 20 units for the splitter, which matches the column width set by
        // ApplyAutomaticPaneWidths.
        var availableWidth = Math.Max(0, PeopleSplitGrid.Width - 20);
        ResizePeoplePanes(_splitterStartWidth + _splitterDragTotal, availableWidth);
    }

    private void OnPeopleSplitterDragCompleted(object? sender, EventArgs e)
    {
        // Only the running total is reset; the base width is read again when the next drag starts.
        _splitterDragTotal = 0;
    }
 
    private void OnColumnVisibilityChanged(object? sender, ToggledEventArgs e)
    {
        // The visibility change is saved before the grid is rebuilt from the same column list.
        _viewModel.SaveMemberListColumns();
        RebuildMemberGridColumns();
    }

    private void OnMoveColumnUpClicked(object? sender, EventArgs e)
    {
        if (sender is Button { CommandParameter: MemberListColumnOption column })
        {
            // A change of -1 moves the column one place earlier; OnMoveColumnDownClicked passes 1
            // to move it later.
            _viewModel.MoveMemberListColumn(column, -1);
            RebuildMemberGridColumns();
        }
    }

    private void OnMoveColumnDownClicked(object? sender, EventArgs e)
    {
        if (sender is Button { CommandParameter: MemberListColumnOption column })
        {
            _viewModel.MoveMemberListColumn(column, 1);
            RebuildMemberGridColumns();
        }
    }

    private void OnResetColumnsClicked(object? sender, EventArgs e)
    {
        _viewModel.ResetMemberListColumns();
        RebuildMemberGridColumns();
    }

    private void RebuildMemberGridColumns()
    {
        if (MembersGridHeader is null || MembersGridCollection is null)
            return;
        var visibleColumns = _viewModel.MemberListColumns
            .Where(column => column.IsVisible).ToArray();
        // If every column is hidden, the first column is still shown so the grid always has a
        // column whenever any options exist.
        if (visibleColumns.Length == 0)
            visibleColumns = _viewModel.MemberListColumns.Take(1).ToArray();
        // The table surface is as wide as the sum of the column widths, so the header and rows
        // line up. Weights 2 and 3 give 270 + 405 = 675.
        MembersTableSurface.WidthRequest = visibleColumns.Sum(GetPeopleColumnWidth);
        MembersGridHeader.Children.Clear();
        MembersGridHeader.ColumnDefinitions.Clear();

        for (var index = 0; index < visibleColumns.Length; index++)
        {
            var column = visibleColumns[index];
            MembersGridHeader.ColumnDefinitions.Add(new ColumnDefinition(
                new GridLength(GetPeopleColumnWidth(column))));
            // The header button's CommandParameter carries the property name that
            // SortHeaderClicked passes to the sort command.
            var header = new Button
            {
                Text = _viewModel.GetSortHeaderText(column),
                FontAttributes = FontAttributes.Bold,
                FontSize = 12,
                CommandParameter = column.PropertyName,
                Padding = new Thickness(0, 2),
                HorizontalOptions = LayoutOptions.Start
            };
            header.SetDynamicResource(Button.TextColorProperty,
                "ThemeTextPrimary");
            header.SetDynamicResource(VisualElement.BackgroundColorProperty,
                "ThemeSurfaceSubtle");
            header.Clicked += SortHeaderClicked;
            Grid.SetColumn(header, index);
            MembersGridHeader.Children.Add(header);
        }

        // Capture the visible schema now so every recycled row uses the
        // same columns and order as the fixed header.
        var visibleSnapshot = visibleColumns.ToArray();
        // Replacing the template makes rows build their cells again with the new column set.
        MembersGridCollection.ItemTemplate = new DataTemplate(() =>
        {
            var grid = new Grid {
                Padding = new Thickness(8, 6) };
            grid.SetDynamicResource(VisualElement.BackgroundColorProperty,
                "ThemeSurface");
            for (var index = 0; index < visibleSnapshot.Length; index++)
            {
                var column = visibleSnapshot[index];
                grid.ColumnDefinitions.Add(new ColumnDefinition(
                    new GridLength(GetPeopleColumnWidth(column))));
                var label = new Label { LineBreakMode = LineBreakMode.TailTruncation,
                    VerticalTextAlignment = TextAlignment.Center };
                label.SetDynamicResource(Label.TextColorProperty,
                    "ThemeTextSecondary");
                // Phone and notification columns display through converters; every other column
                // binds its raw property value.
                IValueConverter? converter = column.PropertyName switch
                {
                    nameof(MembersPrimaryInformationViewEntity.PhoneNumber) =>
                        new PhoneNumberFormatConverter(),
                    nameof(MembersPrimaryInformationViewEntity.SendNotification) =>
                        NotificationDisplayConverter.Instance,
                    _ => null
                };
                label.SetBinding(Label.TextProperty,
                    new Binding(column.PropertyName, converter: converter));
                Grid.SetColumn(label, index);
                grid.Children.Add(label);
            }
            return grid;
        });
    }

    /// <summary>
    /// Weight 1 gives 135, and a weight of 0 or less falls to the 120 floor.
    /// </summary>
    private static double GetPeopleColumnWidth(MemberListColumnOption column)
    {
        // Weights from 2 through 6 give roughly 270-810 pixels, while
        // the minimum keeps narrow columns readable.
        return Math.Max(120, 135 * column.WidthWeight);
    }

    private void SortHeaderClicked(object? sender, EventArgs e)
    {
        if (sender is not Button { CommandParameter: string propertyName })
            return;
        _viewModel.SortCommand.Execute(propertyName);
        // The header is rebuilt after sorting so its text comes again from GetSortHeaderText.
        RebuildMemberGridColumns();
    }

    private async void RemoveFromOrganizationClicked(object? sender, EventArgs e)
    {
        // Trim removes the separating space when the first or last name is empty.
        var name = (_viewModel.MemberView.FirstName + " " + _viewModel.MemberView.LastName).Trim();
        // Falls back to generic wording when the current page is not the shell or no organization
        // is selected.
        var organization = (AppPage.Current as AppShell)?.SelectedOrganization?.Name ?? "the selected organization";
        if (!await DisplayAlertAsync("Remove organization membership",
            $"Remove {name} from {organization}? The person remains active in other organizations.",
            "Remove from organization", "Cancel"))
            return;
        await _viewModel.RemoveMemberFromCurrentOrganizationAsync();
    }

    private async void RetireGloballyClicked(object? sender, EventArgs e)
    {
        await RetireGloballyAsync();
    }

    private async Task RetireGloballyAsync()
    {
        var name = (_viewModel.MemberView.FirstName + " " + _viewModel.MemberView.LastName).Trim();
        // The text the admin must type is "RETIRE " followed by the trimmed full name.
        var required = "RETIRE " + name;
        var confirmation = await _adminConfirmation.RequestAsync(
            "Retire member globally",
            "This permanently removes " + name + " from every organization and disables their CharitySync directory login. Historical records remain, and a verified backup will be created first. This action cannot be undone from the People page.",
            required,
            "Confirm destructive action");
        // A null result means the admin cancelled; otherwise the confirmed password goes to the
        // retire call.
        if (confirmation is null) return;
        await _viewModel.RetireMemberGloballyAsync(confirmation.Password);
    }

}
