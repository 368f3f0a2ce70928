/*
 * Handles the page becoming visible: it refreshes page state and layout, makes sure an
 * ExpensesViewModel is bound, loads its data, collapses the expandable section in the standard
 * layout, and then updates the toolbar items.
 */
using CharitySync.Converters;
using CharitySync.Data.Entities;
using CharitySync.Services;
using CharitySync.Messages;
using CharitySync.ViewModels;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using Microsoft.Extensions.Configuration;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.PlatformConfiguration.WindowsSpecific;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Storage;
using CommunityToolkit.Mvvm.Messaging;


namespace CharitySync.Views;

public partial class ExpensesView : ContentPage
{
    private async void OnPageAppearing(object? sender, EventArgs e)
    {
        RefreshPageState();
        ApplyPageLayout();

        if (BindingContext is not ExpensesViewModel vm)
        {
            // Resolves the view model from the dependency injection services of the page's
            // handler; a missing handler, context or registration throws.
            vm = (ExpensesViewModel?)Handler?.MauiContext?.Services?.GetService(typeof(ExpensesViewModel))
                 ?? throw new InvalidOperationException("ExpensesView.BindingContext must be set to an ExpensesViewModel before the page appears.");

            BindingContext = vm;
            _vm = vm;
        }

        // The toolbar updates below run only after loading finishes.
        await _vm.LoadAsync();

        // In the Standard layout the section starts collapsed, with the up chevron shown.
        if (_appearance.Settings.PageLayout == PageLayoutMode.Standard)
        {
            _vm.IsExpanded   = false;
            _vm.ButtonImage  = "chevron_up.png";
        }

        UpdateSaveToolbarText();
        UpdateDeleteToolbarVisibility();
        UpdateClearToolbarVisibility();
    }
}
