using WinRT;
using Microsoft.Maui.Controls;
using CharitySync.Helpers;
using CharitySync.Services;
using CharitySync.ViewModels;
using CharitySync.Data;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using UiKey = Windows.System.VirtualKey;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
#if WINDOWS
using Microsoft.UI.Xaml;
using WinRT;
#endif

namespace CharitySync.Views;

public partial class BankAccountView : ContentPage
{
#if WINDOWS
    private KeyEventHandler? _nativePreviewKeyDownHandler;
#endif

    public BankAccountView()
    {
        InitializeComponent();
#if WINDOWS
        _nativePreviewKeyDownHandler = NativePreviewKeyDown;
#endif
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        HandlerChanged += HookNativePreviewKeyDown;
        HookNativePreviewKeyDown();
    }

    protected override void OnDisappearing()
    {
        UnhookNativePreviewKeyDown();
        HandlerChanged -= HookNativePreviewKeyDown;
        base.OnDisappearing();
    }

    private void HookNativePreviewKeyDown(object? sender, EventArgs e)
    {
        HookNativePreviewKeyDown();
    }

    private void HookNativePreviewKeyDown()
    {
#if WINDOWS
        if (_nativePreviewKeyDownHandler != null && Handler?.PlatformView is UIElement native)
        {
            native.PreviewKeyDown -= _nativePreviewKeyDownHandler;
            native.PreviewKeyDown += _nativePreviewKeyDownHandler;
        }
#endif
    }

    private void UnhookNativePreviewKeyDown()
    {
#if WINDOWS
        if (_nativePreviewKeyDownHandler != null && Handler?.PlatformView is UIElement native)
            native.PreviewKeyDown -= _nativePreviewKeyDownHandler;
#endif
    }

#if WINDOWS
    private async void NativePreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (!BankAccountViewModel.ShouldHandleReconciliationNativeKey(e.Key))
            return;

        if (BindingContext is not BankAccountViewModel vm || vm.IsLoading || vm.IsBusy)
            return;

        e.Handled = true;
        await vm.HandleReconciliationNavigationKeyAsync(e.Key);
    }
#endif

    private static Microsoft.Maui.Controls.DataTemplate CreateReconciliationExceptionTemplate()
    {
        return new Microsoft.Maui.Controls.DataTemplate(() =>
        {
            var category = new Label();
            category.SetBinding(Label.TextProperty, new Binding(nameof(BankAccountViewModel.ReconciliationExceptionRow.Category)));

            var amount = new Label();
            amount.SetBinding(Label.TextProperty, new Binding(nameof(BankAccountViewModel.ReconciliationExceptionRow.Amount)));

            var transactionDate = new Label();
            transactionDate.SetBinding(Label.TextProperty, new Binding(nameof(BankAccountViewModel.ReconciliationExceptionRow.TransactionDate)));

            var age = new Label();
            age.SetBinding(Label.TextProperty, new Binding(nameof(BankAccountViewModel.ReconciliationExceptionRow.AgeText)));

            var description = new Label();
            description.SetBinding(Label.TextProperty, new Binding(nameof(BankAccountViewModel.ReconciliationExceptionRow.Description)));

            var review = new Button();
            review.SetBinding(Button.CommandProperty, new Binding(
                nameof(BankAccountViewModel.ReviewExceptionCommand),
                source: new Microsoft.Maui.Controls.RelativeSource(Microsoft.Maui.Controls.RelativeSourceMode.FindAncestorBindingContext, typeof(BankAccountViewModel))));
            review.SetBinding(Button.CommandParameterProperty, new Binding("."));

            var row = new HorizontalStackLayout();
            row.Children.Add(category);
            row.Children.Add(amount);
            row.Children.Add(transactionDate);
            row.Children.Add(age);
            row.Children.Add(description);
            row.Children.Add(review);
            return row;
        });
    }
}
