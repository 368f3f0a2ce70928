/*
 * Builds the income page from a supplied view model, which becomes the binding context for its
 * XAML.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Services;
using CharitySync.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Views;

public partial class IncomeView : ContentPage
{
    public IncomeView(IncomeViewModel viewModel)
    {
        InitializeComponent();
        // Assigned after InitializeComponent, so the XAML bindings resolve against this view
        // model.
        BindingContext = viewModel;
    }
}
