/*
 * Binds a financial report page to its view model, keeping two date entries and the view model's
 * start and end dates in step both ways. Each text change is parsed and pushed to the view model,
 * and view model property changes rewrite the entries. When a report loads with no date range, the
 * range runs from the report's earliest day to the view model's current-month last day. A button
 * asks for an email address and hands it to the view model's send command.
 */
using CharitySync.Services;
using CharitySync.ViewModels;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace CharitySync.Views;

public partial class FinancialReportsView : ContentPage
{
    public FinancialReportsView()
    {
        InitializeComponent();

        // Assigning through the property subscribes to PropertyChanged and fills the entries
        // before the TextChanged handlers below are attached, so these startup writes are not
        // parsed back into the view model.
        ViewModel = AppServices.GetRequiredService<FinancialReportsViewModel>();
        BindingContext = ViewModel;

        // Entries show MM/dd/yyyy, and GetParsedDate parses that same month-first pattern, so typed
        // dates round-trip in any culture.
        StartDateEntry.Text = ViewModel.StartDateInput?.ToString("MM/dd/yyyy") ?? string.Empty;
        EndDateEntry.Text = ViewModel.EndDateInput?.ToString("MM/dd/yyyy") ?? string.Empty;
        ResortContentVisibility();

        StartDateEntry.TextChanged += StartDateEntry_TextChanged;
        EndDateEntry.TextChanged += EndDateEntry_TextChanged;

        ViewModel.ReportLoaded += (_, report) =>
        {
            if (!ViewModel.HasDateRange)
            {
                // Gathers month entries from all three report sections and takes the smallest
                // non-empty day by string comparison; Min yields null when no day passes the
                // filter.
                string? minDate = report.AmountRaised.Segments
                    .SelectMany(s => s.Months)
                    .Concat(report.PaymentsSent.Segments.SelectMany(s => s.Months))
                    .Concat(report.CashOnHand.Segments.SelectMany(s => s.Months))
                    .Where(m => !string.IsNullOrEmpty(m.Day))
                    .Min(m => m.Day);

                // When no day is found, the start date keeps its previous value while the end date
                // is still set.
                if (minDate is not null)
                    ViewModel.StartDateInput = DateOnly.Parse(minDate);

                ViewModel.EndDateInput = ViewModel.CurrentMonthLastDay;

                StartDateEntry.Text = ViewModel.StartDateInput?.ToString("MM/dd/yyyy") ?? string.Empty;
                EndDateEntry.Text = ViewModel.EndDateInput?.ToString("MM/dd/yyyy") ?? string.Empty;
            }
        };

        ViewModel.OriginalAmountLoaded += (_, amount) =>
        {
            OriginalAmountEntry.Text = amount?.ToString("F2") ?? string.Empty;
        };
    }

    private FinancialReportsViewModel? _viewModel;

    public FinancialReportsViewModel? ViewModel
    {
        get => _viewModel;
        set
        {
            // Unhooking the old view model stops its property changes from rewriting this page's
            // entries.
            if (_viewModel is not null)
            {
                _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            }

            _viewModel = value;

            if (_viewModel is not null)
            {
                _viewModel.PropertyChanged += ViewModel_PropertyChanged;
                // Setting the view model fills the entries from its dates, so any existing range
                // is kept.
                StartDateEntry.Text = _viewModel.StartDateInput?.ToString("MM/dd/yyyy") ?? string.Empty;
                EndDateEntry.Text = _viewModel.EndDateInput?.ToString("MM/dd/yyyy") ?? string.Empty;
            }
        }
    }

    /// <summary>
    /// Keeps the date entries in sync with the view model when values are
    /// initialized or cleared outside the normal text-editing flow.
    /// </summary>
    private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(FinancialReportsViewModel.StartDateInput):
                // This handler is only ever attached to a non-null view model, so ViewModel is set
                // here.
                StartDateEntry.Text = ViewModel!.StartDateInput?.ToString("MM/dd/yyyy") ?? string.Empty;
                break;

            case nameof(FinancialReportsViewModel.EndDateInput):
                EndDateEntry.Text = ViewModel!.EndDateInput?.ToString("MM/dd/yyyy") ?? string.Empty;
                break;

            case nameof(FinancialReportsViewModel.Content):
                ResortContentVisibility();
                break;
        }
    }

    private void ResortContentVisibility()
    {
        if (ViewModel?.Content is null)
            return;

        ViewModel.SearchQueryChanged();
    }

    private DateOnly? GetParsedDate(string? dateString)
    {
        if (string.IsNullOrWhiteSpace(dateString))
        {
            return null;
        }
        // The single-letter month and day patterns accept input with or without leading zeros,
        // while a partly typed value such as 03/0 fails and yields null.
        if (DateOnly.TryParseExact(dateString, "M/d/yyyy", CultureInfo.CurrentCulture, DateTimeStyles.None, out var result))
        {
            return result;
        }
        return null;
    }

    private void StartDateEntry_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (ViewModel is not null)
        {
            // Every keystroke overwrites the start date, so while a date is half typed the view
            // model holds null.
            ViewModel.StartDateInput = GetParsedDate(e.NewTextValue);
        }
    }

    private void EndDateEntry_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (ViewModel is not null)
        {
            ViewModel.EndDateInput = GetParsedDate(e.NewTextValue);
        }
    }

    private async void SendReportButton_Clicked(object sender, EventArgs e)
    {
        if (ViewModel?.CurrentView is null)
        {
            return;
        }

        string defaultEmail = AppServices.Configuration["Azure:FuncEmailAddress"] ?? "{YOUR EMAIL GOES HERE}";
        // The configured address is only shown as a placeholder; the prompt returns what the user
        // typed, or null on Cancel.
        string emailAddress = await Shell.Current.DisplayPromptAsync(
            "Send Report to Email",
            "Enter the destination email address.",
            "Send",
            "Cancel",
            placeholder: defaultEmail);

        // Cancel, or sending with an empty box, stops here without running the command.
        if (string.IsNullOrWhiteSpace(emailAddress))
            return;

        await ViewModel.SendReportEmailCommand.ExecuteAsync(emailAddress.Trim());
    }
}
