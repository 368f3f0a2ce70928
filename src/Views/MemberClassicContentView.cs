/*
 * Builds the classic member screen: a member detail form, a member grid whose columns the user can
 * show, hide, reorder and reset, and a set of toolbar items that the parent page reads from
 * ClassicToolbarItems. The constructor creates every toolbar item once, then adds or removes them
 * as the view model's CanEdit, CanSavePerson, CanStartNewPerson and CanRetireMemberGlobally flags
 * change, and as the bound MemberView gains or loses a MemberId. Column edits go to the view model
 * first, and then the grid header and row template are rebuilt from its column list. The phone
 * entry reformats typed text as a ten-digit number and stores the bare digits on the member.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CharitySync.Services;
using CharitySync.ViewModels;
using CharitySync.Data.Entities;

using ToolbarItem = Microsoft.Maui.Controls.ToolbarItem;

namespace CharitySync.Views;

public partial class MemberClassicContentView : ContentView
{
    readonly MemberViewModel _viewModel;
    readonly IAdminActionConfirmationService _adminConfirmation;
    readonly IOperationErrorReporter _errors;
    readonly ToolbarItem _removeFromOrganizationToolbarItem;
    readonly ToolbarItem _retireGloballyToolbarItem;
    readonly ToolbarItem _addToolbarItem;
    readonly ToolbarItem _clearToolbarItem;
    readonly ToolbarItem _saveToolbarItem;
    /// <summary>
    /// The MemberView currently listened to for MemberId changes; kept so its handler can be
    /// detached when the view model swaps in another MemberView.
    /// </summary>
    INotifyPropertyChanged? _memberViewNotifier;
    // Built by CreateMemberDetailFields with the other member detail fields.
    Picker CellCarrier = null!;
    /// <summary>
    /// Set while OnPhoneTextChanged rewrites the entry text, so the TextChanged event that this
    /// rewrite raises returns at once.
    /// </summary>
    bool _formattingPhone;

    // ── Expose any platform-defined ToolbarItems for the parent ContentPage ──
    public ObservableCollection<ToolbarItem> ClassicToolbarItems { get; } =
        new ObservableCollection<ToolbarItem>();

    public MemberClassicContentView(
        MemberViewModel viewModel,
        IAdminActionConfirmationService adminConfirmation,
        IOperationErrorReporter errors)
    {
        InitializeComponent();

        BindingContext = viewModel;
        _viewModel = viewModel;
        _adminConfirmation = adminConfirmation;
        _errors = errors;
        // CellCarrier is assigned inside CreateMemberDetailFields, so it can only be wired after
        // this call.
        MemberDetailFieldsHost.Content = CreateMemberDetailFields();
        // The built carrier picker records the chosen carrier on the member, as the phone type
        // picker records the line type.
        CellCarrier.SelectedIndexChanged += OnCarrierSelected;

        // Runs before any toolbar item exists; RebuildMemberGridColumns returns early if the grid
        // header or collection is not there yet.
        RebuildMemberGridColumns();

        _addToolbarItem = new ToolbarItem
        {
            Text = "Add",
            Order = ToolbarItemOrder.Secondary,
            Priority = 0,
            Command = _viewModel.SetMemberUsersCommand,
        };
        ClassicToolbarItems.Add(_addToolbarItem);

        _clearToolbarItem = new ToolbarItem
        {
            Text = "Clear Entry",
            Order = ToolbarItemOrder.Secondary,
            Priority = 2,
            Command = _viewModel.SetMemberUsersCommand,
        };

        _saveToolbarItem = new ToolbarItem
        {
            Text = "Save",
            Order = ToolbarItemOrder.Secondary,
            Priority = 1,
            Command = _viewModel.SaveMemberCommand,
        };
        if (!ClassicToolbarItems.Contains(_saveToolbarItem))
            ClassicToolbarItems.Add(_saveToolbarItem);

        _removeFromOrganizationToolbarItem = new ToolbarItem
        {
            Text = "Remove from Org",
            Order = ToolbarItemOrder.Secondary,
            Priority = 1,
        };
        _removeFromOrganizationToolbarItem.Clicked += RemoveFromOrganizationClicked;

        _retireGloballyToolbarItem = new ToolbarItem
        {
            Text = "Retire Globally",
            Order = ToolbarItemOrder.Secondary,
            Priority = 2,
        };
        _retireGloballyToolbarItem.Clicked += RetireGloballyClicked;

        // From here the toolbar follows view model and member changes; the two Update calls below
        // set the starting state.
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        TrySubscribeMemberView(_viewModel.MemberView);
        UpdateSaveToolbarText();
        UpdateDeleteToolbarVisibility();
        // A phone screen can change height after load, for example on rotation, so the editor's
        // height cap is worked out again on each resize.
        SizeChanged += (_, _) => UpdatePhoneEditorHeight();
    }

    /// <summary>
    /// Called by the parent page each time it appears. A load failure is not rethrown: it is
    /// reported through the error reporter, and the returned message marks OperationStatus as
    /// failed, so the page stays usable and can retry.
    /// </summary>
    public async Task OnAppearingAsync()
    {
        try
        {
            UpdatePhoneEditorHeight();
            await _viewModel.LoadMemberAsync();
            UpdateSaveToolbarText();
            UpdateDeleteToolbarVisibility();
        }
        catch (Exception ex)
        {
            _viewModel.OperationStatus.Fail(
                _errors.Report(ex, "loading people", "People could not be loaded. Select the page again to retry."));
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MemberViewModel.MemberView))
        {
            // A new MemberView means a different member or a blank entry, so the MemberId listener
            // moves to it and both toolbar groups are worked out again.
            TrySubscribeMemberView(_viewModel.MemberView);
            UpdateSaveToolbarText();
            UpdateDeleteToolbarVisibility();
            return;
        }

        // CanEdit / CanSavePerson / CanStartNewPerson all feed toolbar state.
        switch (e.PropertyName)
        {
            case nameof(MemberViewModel.CanEdit):
            case nameof(MemberViewModel.CanSavePerson):
            case nameof(MemberViewModel.CanStartNewPerson):
                UpdateSaveToolbarText();
                UpdateDeleteToolbarVisibility();
                break;
            case nameof(MemberViewModel.CanRetireMemberGlobally):
                UpdateDeleteToolbarVisibility();
                break;
        }
    }

    /// <summary>
    /// Detaching before attaching means at most one MemberView is listened to at any time. A value
    /// that does not implement INotifyPropertyChanged leaves no listener.
    /// </summary>
    private void TrySubscribeMemberView(object? memberView)
    {
        // The freshly-loaded MemberView replaces whatever was bound at load; detach first.
        if (_memberViewNotifier != null)
        {
            _memberViewNotifier.PropertyChanged -= OnMemberViewPropertyChanged;
            _memberViewNotifier = null;
        }

        if (memberView is INotifyPropertyChanged npc)
        {
            _memberViewNotifier = npc;
            _memberViewNotifier.PropertyChanged += OnMemberViewPropertyChanged;
        }
    }

    private void OnMemberViewPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // MemberId is the only member property watched; it changes when a new person is first
        // saved, which turns Save into Update and can show the removal items.
        if (e.PropertyName == nameof(MembersPrimaryInformationViewEntity.MemberId))
        {
            UpdateSaveToolbarText();
            UpdateDeleteToolbarVisibility();
        }
    }

    /// <summary>
    /// A member counts as existing when its MemberId is not blank. In that case the Save item reads
    /// Update and Clear Entry is listed; for a new, unsaved person Clear Entry is removed.
    /// </summary>
    private void UpdateSaveToolbarText()
    {
        bool isEditMode = !string.IsNullOrWhiteSpace(_viewModel.MemberView?.MemberId);
        _saveToolbarItem.Text = isEditMode ? "Update" : "Save";
        _saveToolbarItem.IsEnabled = _viewModel.CanSavePerson;
        _addToolbarItem.IsEnabled = _viewModel.CanStartNewPerson;

        if (!ClassicToolbarItems.Contains(_saveToolbarItem))
            ClassicToolbarItems.Add(_saveToolbarItem);

        if (isEditMode)
        {
            if (!ClassicToolbarItems.Contains(_clearToolbarItem))
                ClassicToolbarItems.Add(_clearToolbarItem);
        }
        else
        {
            if (ClassicToolbarItems.Contains(_clearToolbarItem))
                ClassicToolbarItems.Remove(_clearToolbarItem);
        }
    }

    private void UpdateDeleteToolbarVisibility()
    {
        // Both removal items need edit rights and a saved member. Retire Globally also needs
        // CanRetireMemberGlobally, so it can be removed on its own while Remove from Org stays
        // listed.
        bool showDelete = _viewModel.CanEdit && !string.IsNullOrWhiteSpace(_viewModel.MemberView.MemberId);

        if (showDelete)
        {
            if (!ClassicToolbarItems.Contains(_removeFromOrganizationToolbarItem))
                ClassicToolbarItems.Add(_removeFromOrganizationToolbarItem);
            if (_viewModel.CanRetireMemberGlobally &&
                !ClassicToolbarItems.Contains(_retireGloballyToolbarItem))
                ClassicToolbarItems.Add(_retireGloballyToolbarItem);
            else if (!_viewModel.CanRetireMemberGlobally &&
                ClassicToolbarItems.Contains(_retireGloballyToolbarItem))
                ClassicToolbarItems.Remove(_retireGloballyToolbarItem);
        }
        else
        {
            if (ClassicToolbarItems.Contains(_removeFromOrganizationToolbarItem))
            ClassicToolbarItems.Remove(_removeFromOrganizationToolbarItem);
            if (ClassicToolbarItems.Contains(_retireGloballyToolbarItem))
            ClassicToolbarItems.Remove(_retireGloballyToolbarItem);
        }
    }

    /// <summary>
    /// Invoked by the parent ContentPage when the user taps its Add toolbar button.
    /// </summary>
    public void PrepareNewEntry()
    {
        _viewModel.SetMemberUsersCommand.Execute(null);
    }

    private void UpdatePhoneEditorHeight()
    {
        if (Microsoft.Maui.Devices.DeviceInfo.Idiom != Microsoft.Maui.Devices.DeviceIdiom.Phone || Height <= 0)
            return;
        // The cap is 62 percent of the view height but never below 260: a height of 500 gives 310,
        // while 300 gives 186, which is raised to 260.
        PhoneEditScroll.MaximumHeightRequest = Math.Max(260, Height * 0.62);
    }

    private void OnColumnVisibilityChanged(object? sender, ToggledEventArgs e)
    {
        // The toggle has already changed the column's visibility, so the column list is saved
        // before the grid is rebuilt from it.
        _viewModel.SaveMemberListColumns();
        RebuildMemberGridColumns();
    }

    private void OnMoveColumnUpClicked(object? sender, EventArgs e)
    {
        if (sender is Button { CommandParameter: MemberListColumnOption column })
        {
            // The second argument is the direction: -1 moves the column one place earlier, and the
            // move at 247 uses 1 for one place later.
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
        if (MembersGridHeader == null || MembersGridCollection == null)
            return;

        // Only visible columns are drawn, in list order. If the user has hidden every column, the
        // first column in the list is shown anyway so the grid is never empty.
        var columns = _viewModel.MemberListColumns.Where(column => column.IsVisible).ToArray();
        if (columns.Length == 0)
            columns = _viewModel.MemberListColumns.Take(1).ToArray();

        MembersGridHeader.Children.Clear();
        MembersGridHeader.ColumnDefinitions.Clear();
        for (int i = 0; i < columns.Length; i++)
        {
            var column = columns[i];
            // Star widths share the space by weight: weights 2 and 1 give the two columns two
            // thirds and one third of the width.
            MembersGridHeader.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(column.WidthWeight, GridUnitType.Star)));
            var header = new Label
            {
                Text = column.Label,
                FontAttributes = FontAttributes.Bold,
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalTextAlignment = TextAlignment.Center,
            };
            header.SetDynamicResource(Label.TextColorProperty, "ThemeTextPrimary");
            // Tapping a header passes that column's property name to SortCommand, so sorting
            // follows the visible header.
            var tap = new TapGestureRecognizer
            {
                Command = _viewModel.SortCommand,
                CommandParameter = column.PropertyName,
            };
            header.GestureRecognizers.Add(tap);
            Grid.SetColumn(header, i);
            MembersGridHeader.Children.Add(header);
        }

        // The template closure captures this copy of the column set, so every row built later
        // matches the header built in this pass until the next rebuild swaps the template.
        var snapshot = columns.ToArray();
        MembersGridCollection.ItemTemplate = new DataTemplate(() =>
        {
            var row = new Grid { Padding = new Thickness(8, 6) };
            row.SetDynamicResource(VisualElement.BackgroundColorProperty, "ThemeSurface");
            for (int i = 0; i < snapshot.Length; i++)
            {
                var column = snapshot[i];
                row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(column.WidthWeight, GridUnitType.Star)));
                var cell = new Label
                {
                    LineBreakMode = LineBreakMode.TailTruncation,
                    VerticalTextAlignment = TextAlignment.Center,
                };
                cell.SetDynamicResource(Label.TextColorProperty, "ThemeTextSecondary");
                // Phone numbers and the notification flag are bound through converters for
                // display. Every other column binds the raw property, named by PropertyName, with
                // no converter.
                IValueConverter? converter = column.PropertyName switch
                {
                    nameof(MembersPrimaryInformationViewEntity.PhoneNumber) => new PhoneNumberFormatConverter(),
                    nameof(MembersPrimaryInformationViewEntity.SendNotification) => NotificationDisplayConverter.Instance,
                    _ => null,
                };
                cell.SetBinding(Label.TextProperty, new Binding(column.PropertyName, converter: converter));
                Grid.SetColumn(cell, i);
                row.Children.Add(cell);
            }

            return row;
        });
    }

    private async void RemoveFromOrganizationClicked(object? sender, EventArgs e)
    {
        // Trim drops the stray space when the first or last name is empty.
        string memberName = $"{_viewModel.MemberView.FirstName} {_viewModel.MemberView.LastName}".Trim();
        // If no organization is selected, the prompt uses a generic phrase in its place.
        string organization = (AppPage.Current as AppShell)?.SelectedOrganization?.Name ?? "the selected organization";
        bool confirmed = await DisplayAlertAsync(
            "Remove organization membership",
            $"Remove {memberName} from {organization}? The person remains active in other organizations.",
            "Remove from organization",
            "Cancel");
        if (!confirmed) return;
        await _viewModel.RemoveMemberFromCurrentOrganizationAsync();
    }

    private static Task<bool> DisplayAlertAsync(string title, string message, string accept, string cancel)
    {
        var page = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Page;
        // With no window page to show the alert on, the result is false, which the caller treats
        // as a cancel.
        return page is null ? Task.FromResult(false) : page.DisplayAlertAsync(title, message, accept, cancel);
    }

    private async void RetireGloballyClicked(object? sender, EventArgs e)
    {
        string memberName = $"{_viewModel.MemberView.FirstName} {_viewModel.MemberView.LastName}".Trim();
        // The confirmation phrase is RETIRE followed by the member's name, and it is passed to the
        // confirmation service as the text the admin is asked to confirm.
        string ticket = $"RETIRE {memberName}";
        var confirmation = await _adminConfirmation.RequestAsync(
            "Retire member globally",
            $"This removes {memberName} from every organization and disables their CharitySync directory login. Historical records remain. A verified backup will be created first.",
            ticket,
            "Confirm destructive action");
        // A null result means the admin cancelled, so nothing is retired. Otherwise the password
        // the admin entered is passed on to the view model.
        if (confirmation is null)
            return;

        await _viewModel.RetireMemberGloballyAsync(confirmation.Password);
    }

    private void OnCarrierSelected(object? sender, EventArgs e)
    {
        var picker = (Picker)sender!;
        // A selection cleared to null, for example when the picker's items are reset, is ignored
        // rather than sent to the command.
        if (picker.SelectedItem != null)
            _viewModel?.UpdateMemberCarrierCommand.Execute(picker.SelectedItem);
    }

    private void OnTypeOfPhoneSelected(object? sender, EventArgs e)
    {
        var picker = (Picker)sender!;
        if (picker.SelectedItem != null)
            _viewModel?.UpdateTypeOfPhoneCommand.Execute(picker.SelectedItem);
    }

    private void OnMembershipDefinitionSelected(object? sender, EventArgs e)
    {
        var picker = (Picker)sender!;
        if (picker.SelectedItem != null)
            _viewModel?.UpdateMembershipDefinitionCommand.Execute(picker.SelectedItem);
    }

    /// <summary>
    /// Keeps the entry in the "(555) 123-4567" shape while the user types. Typing "5551" with the
    /// cursor at 4 yields "(555) 1", and the cursor moves by the length change to 4 + 3 = 7.
    /// </summary>
    private void OnPhoneTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_formattingPhone) return;
        try
        {
            _formattingPhone = true;
            var entry = (Entry)sender!;
            string oldText = entry.Text ?? string.Empty;
            string digits = new(oldText.Where(char.IsDigit).ToArray());
            // A leading "+" marks a country code, so only the last ten digits are the local number.
            if (oldText.TrimStart().StartsWith('+') && digits.Length > 10) digits = digits[^10..];
            if (digits.Length > 10) digits = digits[..10];
            string formatted = digits.Length switch
            {
                0 => string.Empty,
                <= 3 => $"({digits}",
                <= 6 => $"({digits[..3]}) {digits[3..]}",
                _ => $"({digits[..3]}) {digits.Substring(3, 3)}-{digits[6..]}"
            };
            // Writing Text raises TextChanged again, and _formattingPhone turns that nested call
            // into a no-op.
            if (entry.Text != formatted)
            {
                int oldCursor = entry.CursorPosition;
                entry.Text = formatted;
                // The result is clamped to the range 0 to the formatted length, so a cursor near
                // the start or after deleted text cannot fall outside the new text.
                entry.CursorPosition = Math.Max(0, Math.Min(formatted.Length, oldCursor + (formatted.Length - oldText.Length)));
            }
            // The member stores only the bare digits, never the formatted text, and it is written
            // only when those digits have changed.
            if (_viewModel?.MemberView != null && _viewModel.MemberView.PhoneNumber != digits)
                _viewModel.MemberView.PhoneNumber = digits;
        }
        finally
        {
            // Reset in finally, so an exception during formatting cannot leave later edits
            // ignored.
            _formattingPhone = false;
        }
    }
}
