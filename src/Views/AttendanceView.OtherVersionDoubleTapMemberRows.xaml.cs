/*
 * Hosts a page bound to an AttendanceViewModel. Each time the page appears, it starts a reload. A
 * double tap on a member row flips that member's IsPresent and passes the record to the view
 * model. A row template built in code pairs each name with a tick box.
 */
using System;
using CharitySync.ViewModels;
using CharitySync.Services;
using Microsoft.Maui.Controls;

// Page that lets you tick-off who attended a specific meeting date.
namespace CharitySync.Views;

public partial class AttendanceView : ContentPage
{
    public AttendanceView(AttendanceViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Always refresh for the selected/current meeting date.
        if (BindingContext is AttendanceViewModel vm)
        {
            // The task is discarded so appearing is not blocked, and the rows refresh when the
            // load finishes.
            _ = vm.LoadAsync();
        }
    }

    private async void OnDoubleTapPresent(object? sender, EventArgs e)
    {
        // Taps are ignored unless the tapped element holds a MemberAttendance and the page holds
        // the view model.
        if (sender is Element el && el.BindingContext is MemberAttendance record && BindingContext is AttendanceViewModel vm)
        {
            // Flipping first means HandleMemberDoubleClick sees the new value, so a present member
            // arrives marked absent.
            record.IsPresent = !record.IsPresent;
            await vm.HandleMemberDoubleClick(record);
        }
    }

    // Row layout for one member: name, attendance tick box (editable only with edit rights).
    private static DataTemplate CreateMemberRowTemplate(AttendanceViewModel viewModel)
    {
        return new DataTemplate(() =>
        {
            var name = new Label();
            name.SetBinding(Label.TextProperty, nameof(MemberAttendance.DisplayName));

            var present = new CheckBox();
            present.SetBinding(CheckBox.IsCheckedProperty, nameof(MemberAttendance.IsPresent), BindingMode.TwoWay);
            // Enabled state comes from Access.CanEdit on the captured view model rather than the
            // row, so every row follows the page's edit rights.
            present.SetBinding(VisualElement.IsEnabledProperty,
                new Binding($"{nameof(AttendanceViewModel.Access)}.{nameof(PageAccessState.CanEdit)}", source: viewModel));
            // Screen readers announce the member's name for the box.
            present.SetBinding(SemanticProperties.DescriptionProperty, nameof(MemberAttendance.DisplayName));

            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            row.Add(name, 0, 0);
            row.Add(present, 1, 0);
            return row;
        });
    }
}
