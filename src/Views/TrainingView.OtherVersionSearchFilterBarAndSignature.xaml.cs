/*
 * Binds the page to a container-resolved view model, sets the shared search filter bar to name and
 * email on each appearance, and passes a finished signature drawing's bytes to the view model for
 * its bound attendance row.
 */
using CharitySync.ViewModels;
using CharitySync.Services;
using CharitySync.Data.Entities;

namespace CharitySync.Views;

public partial class TrainingView : ContentPage
{
    public TrainingView()
    {
        InitializeComponent();
        BindingContext = App.Services.GetRequiredService<TrainingViewModel>();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Before a handler is attached this lookup yields null, so configuration is skipped.
        var searchFilterBar = this.Handler?.MauiContext?.Services.GetService<SearchFilterBarViewModel>();
        if (searchFilterBar != null)
        {
            searchFilterBar.Configure(nameof(TrainingViewModel), SearchFilterBarViewModel.SearchFilter.Name | SearchFilterBarViewModel.SearchFilter.Email);
        }
    }

    private async void OnSignatureDrawingCompleted(object? sender, CommunityToolkit.Maui.Core.DrawingLineCompletedEventArgs e)
    {
        if (sender is not CommunityToolkit.Maui.Views.DrawingView drawingView)
        {
            return;
        }

        if (BindingContext is not TrainingViewModel vm)
        {
            return;
        }

        // The drawing view's binding context identifies which attendance row receives the
        // signature.
        if (drawingView.BindingContext is not TrainingAttendanceEntity row)
        {
            return;
        }

        var stream = await drawingView.GetStreamAsync();
        if (stream is null)
        {
            vm.StatusMessage = "No drawing captured.";
            return;
        }

        byte[]? bytes = await stream.ToByteArray();
        // Null or zero-length bytes count as no signature, so UpdateSignature only receives
        // non-empty data.
        if (bytes is null || bytes.Length == 0)
        {
            vm.StatusMessage = "No drawing captured.";
            return;
        }

        vm.UpdateSignature(row, bytes);
    }
}
