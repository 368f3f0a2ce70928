using CharitySync.Data.Entities;
using CharitySync.ViewModels;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Platform;
using System.Linq;

namespace CharitySync.Views;

public partial class TrainingView
{
    public TrainingView(TrainingViewModel viewModel)
    {
        InitializeComponent();
        ApplyDetailBindings();

        SearchFilterBar.FilterSource = this;
        SearchFilterBar.SetBinding(
            CharitySync.Views.Controls.SearchFilterBarView.SearchFilterContentMarginProperty,
            new Microsoft.Maui.Controls.Binding(
                nameof(TrainingViewModel.ListTopMargin),
                source: viewModel));

        AttachSignatureHandlers();

        BindingContext = viewModel;
        HandlerChanged += (_, _) => HookPointer();
        HookPointer();
    }

    private void ApplyDetailBindings()
    {
        var viewModelSource = new Microsoft.Maui.Controls.RelativeBindingSource(
            Microsoft.Maui.Controls.RelativeBindingSourceMode.FindAncestorBindingContext,
            typeof(TrainingViewModel));

        OverlayMemberPicker.SetBinding(
            Microsoft.Maui.Controls.Picker.ItemsSourceProperty,
            new Microsoft.Maui.Controls.Binding(
                nameof(TrainingViewModel.OrgMembers),
                Microsoft.Maui.Controls.BindingMode.TwoWay,
                source: viewModelSource));
        OverlayMemberPicker.ItemDisplayBinding =
            new Microsoft.Maui.Controls.Binding(nameof(MemberEntity.FullName));
        OverlayMemberPicker.SetBinding(
            Microsoft.Maui.Controls.Picker.SelectedIndexProperty,
            new Microsoft.Maui.Controls.Binding(
                nameof(TrainingAttendanceEntity.SelectedMemberIndex),
                Microsoft.Maui.Controls.BindingMode.TwoWay));

        OverlayAgencyEntry.SetBinding(
            Microsoft.Maui.Controls.Entry.TextProperty,
            new Microsoft.Maui.Controls.Binding(
                nameof(TrainingAttendanceEntity.Agency),
                Microsoft.Maui.Controls.BindingMode.TwoWay));
        OverlayCountyEntry.SetBinding(
            Microsoft.Maui.Controls.Entry.TextProperty,
            new Microsoft.Maui.Controls.Binding(
                nameof(TrainingAttendanceEntity.County),
                Microsoft.Maui.Controls.BindingMode.TwoWay));

        SignatureCanvas.SetBinding(
            Microsoft.Maui.Controls.VisualElement.IsEnabledProperty,
            new Microsoft.Maui.Controls.Binding(nameof(TrainingAttendanceEntity.CanDrawSignature)));
    }

    void OnLoaded(object sender, EventArgs e)
    {
        if (BindingContext is TrainingViewModel vm)
        {
            vm.LoadCommand.Execute(null);
            SearchFilterBar.TabPageWidth = TrainingTable?.Width ?? 0;
            SearchFilterBar.OnLayoutVisualStateChanged();
        }
    }

    void OnSizeChanged(object sender, EventArgs e)
    {
        if (TrainingTable is not null)
            SearchFilterBar.TabPageWidth = TrainingTable.Width;
        SearchFilterBar.OnLayoutVisualStateChanged();
    }

    void OnUnloaded(object sender, EventArgs e)
    {
    }

    private void HookPointer()
    {
#if WINDOWS
        if (Handler?.PlatformView is not Microsoft.UI.Xaml.UIElement el)
            return;
        el.AddHandler(Microsoft.UI.Xaml.UIElement.PointerMovedEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler((_, __) => Pointer.RecordActivity()), true);
        el.AddHandler(Microsoft.UI.Xaml.UIElement.PointerPressedEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler((_, __) => Pointer.RecordActivity()), true);
        el.AddHandler(Microsoft.UI.Xaml.UIElement.PointerReleasedEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler((_, __) => Pointer.RecordActivity()), true);
#endif
    }

    private void AttachSignatureHandlers()
    {
        if (MemberErrorBorder is not null)
            MemberErrorBorder.Tapped += (_, _) =>
                (BindingContext as TrainingViewModel)?.ReportMemberValidationErrorMessageCommand.Execute(null);

        if (SignatureCanvas?.Canvas is ISignatureController touchAware)
        {
            touchAware.StrokeStarted += OnSignatureStrokeStarted;
            touchAware.StrokeCompleted += OnSignatureStrokeCompleted;
        }
    }

    private static object? ResolveAttendance(object? rowData)
    {
        return rowData is Maui.DataGrid.GroupElement group ? group.Data : rowData;
    }

    private TrainingAttendanceEntity? GetEditingAttendance()
    {
        object? ctx = null;
        if (DetailOverlay.IsVisible)
            ctx = DetailOverlay.BindingContext;
        ctx ??= BindingContext;

        if (ctx is TrainingAttendanceEntity a)
            return a;
        if (ctx is TrainingViewModel vm && vm.SelectedRecord is TrainingAttendanceEntity sel)
            return sel;

        return null;
    }

    private void OnDetailTapped(object? sender, TappedEventArgs e)
    {
        if (sender is Microsoft.Maui.Controls.Button btn && ResolveAttendance(btn.BindingContext) is TrainingAttendanceEntity fromBtn)
        {
            ShowDetailOverlay(fromBtn);
            return;
        }

        if (e.Parameter is TrainingAttendanceEntity fromParam)
        {
            ShowDetailOverlay(fromParam);
            return;
        }

        if (sender is View { BindingContext: TrainingAttendanceEntity fromBinding })
        {
            ShowDetailOverlay(fromBinding);
        }
    }

    private void ShowDetailOverlay(TrainingAttendanceEntity attendance)
    {
        try
        {
            DetailOverlay.BindingContext = attendance;
            OverlayMemberPicker.BindingContext = attendance;
            OverlayCountyEntry.Text = attendance.County;
            OverlayAgencyEntry.Text = attendance.Agency;
            OverlayMemberName.Text = attendance.MemberNameFromPicker ?? "";
            ApplySignatureCaptureSurfaceReadonly();

            if (SignatureCanvas?.Canvas is ISignatureController canvas)
            {
                canvas.Clear();
                canvas.Strokes.Clear();
                _signatureEditable = false;
            }

            if (attendance.SignatureImageBytes is { Length: > 0 })
                LoadSignatureImage(attendance.SignatureImageBytes);
            else
                ClearSignatureCanvasSurface();
            DetailOverlay.IsVisible = true;
        }
        catch
        {
        }
    }

    private void OnOverlayMemberChanged(object? sender, EventArgs e)
    {
        if (sender is Microsoft.Maui.Controls.Picker picker && picker.SelectedIndex >= 0)
        {
            if (picker.ItemsSource is IEnumerable<MemberEntity> items && picker.SelectedIndex < items.Count())
            {
                var selected = items.ElementAt(picker.SelectedIndex);
                OverlayMemberName.Text = selected.FullName;
                if (picker.BindingContext is TrainingAttendanceEntity att)
                    att.MemberNameFromPicker = selected.FullName;
            }
            else
            {
                OverlayMemberName.Text = "";
            }
        }
        else
        {
            OverlayMemberName.Text = "";
        }
    }

    void OnSearchChanged(object sender, Microsoft.Maui.Controls.TextChangedEventArgs e)
    {
        SearchFilterBar.HandleSearchChanged();
    }

    void OnSearchTextChanged(string? newText)
    {
        SearchFilterBar.HandleSearchTextChanged(newText ?? "");
    }

    void OnSearchCleared(object? sender, EventArgs e)
    {
        SearchFilterBar.HandleSearchCleared();
    }

    async void OnReviewRequested(object? sender, TappedEventArgs e)
    {
        if (BindingContext is TrainingViewModel vm)
        {
            await System.Threading.Tasks.Task.Delay(150);
            if (SearchFilterBar.IsOpen) SearchFilterBar.Close();
            await vm.AskReviewCommand.ExecuteAsync(" trigger");
        }
    }

    void OnOpenOverlay(object? sender, EventArgs e)
    {
        var att = GetEditingAttendance();
        if (att is null) return;

        if (BindingContext is TrainingViewModel vm)
            vm.SelectedRecord = att;

        ShowDetailOverlay(att);
    }

    void OnRefresh(object? sender, EventArgs e)
    {
        (BindingContext as TrainingViewModel)?.PullDownCommand.Execute(null);
    }

    void OnAddRecord(object? sender, EventArgs e)
    {
        var vm = BindingContext as TrainingViewModel;
        if (vm is null) return;
        vm.AddRecordCommand.Execute(null);
    }

}
