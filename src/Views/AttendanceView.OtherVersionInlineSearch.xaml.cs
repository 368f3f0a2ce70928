using CharitySync.Services;
using CharitySync.ViewModels;

namespace CharitySync.Views;

public partial class AttendanceView : ContentPage
{
    public AttendanceView(AttendanceViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
        viewModel.MemberListVisibilityChanged += async _ =>
        {
            var scroll = PopupTableScroll;
            if (scroll is not null)
            {
                await scroll.FadeToAsync(0.01, 80);
                await scroll.FadeToAsync(1, 180);
            }
        };
        viewModel.MemberView.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MemberViewModel.IsPageballsMode))
            {
                MemberStatsTable.IsVisible = !viewModel.MemberView.IsPageballsMode;
                MemberPageballsTable.IsVisible = viewModel.MemberView.IsPageballsMode;
            }
        };
    }

    private static DataTemplate CreateMemberAttendanceTemplate(AttendanceViewModel viewModel)
    {
        return new DataTemplate(() =>
        {
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };

            var name = new Label { VerticalOptions = LayoutOptions.Center };
            name.SetBinding(Label.TextProperty, static (MemberAttendance member) => member.DisplayName);

            var present = new CheckBox();
            present.SetBinding(CheckBox.IsCheckedProperty, static (MemberAttendance member) => member.IsPresent, BindingMode.TwoWay);
            present.SetBinding(IsEnabledProperty, static (AttendanceViewModel page) => page.Access.CanEdit, source: viewModel);

            grid.Add(name, 0, 0);
            grid.Add(present, 1, 0);
            return grid;
        });
    }

    private async void OnInlineSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        if (BindingContext is AttendanceViewModel viewModel)
        {
            await viewModel.SearchNameAsync();
        }
    }

    private void OnPopupTableScrolled(object? sender, ScrolledEventArgs e)
    {
        if (sender is not ScrollView scroll)
        {
            return;
        }
#if IOS
        var headerOffset = e.ScrollY % 113;
        PopupHeaderGrid.Margin = new Thickness(-18, headerOffset, -18, 0);
        var rowSpacing = Overflow(headerOffset, 56) + 1;
        foreach (var row in PopupTableRows.Children.OfType<View>())
        {
            row.Margin = new Thickness(0, rowSpacing, 0, 0);
        }
#elif ANDROID
        var headerOffset = e.ScrollY % 113;
        PopupHeaderGrid.Margin = new Thickness(-18, headerOffset, -18, 0);
        var rowSpacing = Overflow(headerOffset, 56) + 0;
        foreach (var row in PopupTableRows.Children.OfType<View>())
        {
            row.Margin = new Thickness(0, rowSpacing, 0, 0);
        }
#endif
    }

    private static double Overflow(double headerOffset, double rowHeight) => Math.Max(0, 62 - (113 - headerOffset)) % rowHeight;

    private async void OnMemberInlineSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        if (BindingContext is AttendanceViewModel viewModel)
        {
            await viewModel.SearchNameAsync();
        }
    }
}
