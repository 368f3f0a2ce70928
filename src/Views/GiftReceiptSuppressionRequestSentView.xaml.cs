/*
 * Modal page whose one action, closing, pops it off the modal navigation stack; the constructor
 * stores the index database and dialog service and lets the service configure the page.
 */
using CharitySync.Data.Entities;
using CharitySync.Services;
using System.Text.Json;

namespace CharitySync.Views;

public partial class GiftReceiptSuppressionRequestSentView : ContentPage
{
    private readonly IndexDatabase _indexDb;
    private readonly IDialogService _dialogService;

    public GiftReceiptSuppressionRequestSentView(IndexDatabase indexDb, IDialogService dialogService)
    {
        InitializeComponent();
        _indexDb = indexDb;
        _dialogService = dialogService;
        _dialogService.ConfigurePage(this);
    }

    private async void OnCloseClicked(object? sender, EventArgs e)
    {
        await Navigation.PopModalAsync();
    }
}
