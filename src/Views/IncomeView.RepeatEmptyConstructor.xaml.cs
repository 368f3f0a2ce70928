/*
 * Adds an empty parameterless constructor to the partial income page.
 */
using CharitySync.Services;
using CharitySync.ViewModels;
using Microsoft.Maui.Storage;

namespace CharitySync.Views;

public partial class IncomeView : ContentPage
{
    public IncomeView()
    {
    }
}
