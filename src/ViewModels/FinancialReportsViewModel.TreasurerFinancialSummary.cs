/*
 * Budget comparison support for the financial reports view model, plus fields for donation
 * statements and report reloads. A treasurer imports a filled-in comparison CSV. The file is read
 * with a size cap, parsed for the organization and budget year captured when the import began, and
 * stored as the current reference. RefreshBudgetComparison then rebuilds the comparison rows from
 * the non-summary budget rows. A reference counts only while its organization and year match the
 * current selection, and both refresh and exports check this. The template export builds a
 * spreadsheet from the same budget rows, so the budget must already be loaded.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CharitySync.Data;
using CharitySync.Messages;
using CharitySync.Services;
using Microsoft.Maui.Storage;
using System.Collections.ObjectModel;

namespace CharitySync.ViewModels;

public partial class FinancialReportsViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    private const string NeedsCodingCategory = "Needs coding";
    private const string AllIncomeCategory = "All income";
    private const string DonationsIncomeCategory = "Donations only";
    private const string OtherIncomeCategory = "Other income";

    /// <summary>
    /// Holds the last imported reference. It is kept even after the selection changes, but
    /// HasBudgetReference ignores it until the organization and year match again.
    /// </summary>
    private BudgetReportReference? _budgetReference;
    private DonationStatementReport? _donationStatementReport;
    private string? _statementOptionsOrganizationId;
    private int _statementOptionsYear;

    private System.Threading.CancellationTokenSource? _loadCancellation;
    private System.Threading.CancellationTokenSource? _debounceCancellation;
    private long _loadGeneration;
    private bool _suppressAutomaticReload;
    private volatile bool _organizationChangePending;
    private IncomeReportSource _incomeReportSource;
    private decimal _weeklyCurrentTotal;
    private decimal _weeklyBenevolentTotal;
    private decimal _weeklyDesignatedTotal;
    private decimal _weeklyGrandTotal;

    [ObservableProperty]
    public partial bool ShowBudgetComparison { get; set; }

    [ObservableProperty]
    public partial string BudgetReferenceName { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string BudgetReferenceStatus { get; set; } = "Import a completed comparison CSV to compare a separate schedule with saved expenses.";

    [ObservableProperty]
    public partial ObservableCollection<BudgetComparisonRow> BudgetComparisonRows { get; set; } = new();

    /// <summary>
    /// Computed from the stored reference and the current selection, so callers raise its change
    /// notification by hand. A reference imported for one year stops counting once BudgetStartDate
    /// moves to a different year.
    /// </summary>
    public bool HasBudgetReference =>
        _budgetReference is not null &&
        _budgetReference.OrganizationId == OrganizationId &&
        _budgetReference.Year == BudgetStartDate.Year;

    [RelayCommand]
    private async Task ImportBudgetReferenceAsync()
    {
        if (string.IsNullOrWhiteSpace(OrganizationId))
        {
            OperationStatus.ShowWarning("Choose an organization before importing a budget comparison.");
            return;
        }

        // Capture the selection before any await, so parsing and the later staleness check both
        // use the organization and year chosen when the import started.
        string organizationId = OrganizationId;
        int year = BudgetStartDate.Year;
        try
        {
            PickOptions options = new()
            {
                PickerTitle = "Choose a completed budget comparison CSV",
                FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    [DevicePlatform.WinUI] = [".csv"],
                    [DevicePlatform.MacCatalyst] = ["public.comma-separated-values-text"],
                    [DevicePlatform.iOS] = ["public.comma-separated-values-text"],
                    [DevicePlatform.Android] = ["text/csv", "text/comma-separated-values"]
                })
            };
            FileResult? file = await FilePicker.Default.PickAsync(options);
            // A null result means the picker was dismissed, so return without changing the status.
            if (file is null)
            {
                return;
            }

            await using Stream stream = await file.OpenReadAsync();
            using StreamReader reader = new(stream, System.Text.Encoding.UTF8, true);
            System.Text.StringBuilder text = new();
            char[] buffer = new char[8192];
            int read;
            // Reads in 8192-character chunks and stops before the text passes 2,000,000
            // characters. For example, 1,995,000 characters already read plus a full
            // 8192-character chunk gives 2,003,192, which throws before appending. The
            // ArgumentException is reported as a warning below.
            while ((read = await reader.ReadAsync(buffer)) > 0)
            {
                if (text.Length + read > 2_000_000)
                {
                    throw new ArgumentException("Choose a comparison CSV with fewer than 2 million characters.");
                }
                text.Append(buffer, 0, read);
            }

            BudgetReportReference reference = BudgetComparisonReportService.ParseCsv(text.ToString(), organizationId, year, file.FileName);
            // If the organization or budget year changed while the file was being picked or read,
            // the parsed reference belongs to the old selection and is dropped without a message.
            if (organizationId != OrganizationId || year != BudgetStartDate.Year)
            {
                return;
            }

            _budgetReference = reference;
            BudgetReferenceName = reference.Name;
            // HasBudgetReference has no backing field, so bindings learn of the new reference only
            // through this explicit notification.
            OnPropertyChanged(nameof(HasBudgetReference));
            RefreshBudgetComparison();
            ShowBudgetComparison = true;
            OperationStatus.Complete("Budget comparison loaded. PDF and Excel use the selected report view.");
        }
        catch (ArgumentException exception)
        {
            OperationStatus.ShowWarning(exception.Message);
        }
        catch (Exception exception)
        {
            OperationStatus.Fail(ReportError(exception, "importing the budget comparison", "The comparison file could not be opened. Choose a CSV saved from the comparison template and try again."));
        }
    }

    [RelayCommand]
    private async Task ExportBudgetReferenceTemplateAsync()
    {
        if (string.IsNullOrWhiteSpace(OrganizationId))
        {
            OperationStatus.ShowWarning("Choose an organization and load its budget before creating a template.");
            return;
        }

        try
        {
            // The template is built from the currently loaded non-summary budget rows.
            IReadOnlyList<BudgetComparisonAppRow> appRows = CreateBudgetComparisonAppRows();
            FinancialReportExportDocument document = BudgetComparisonReportService.BuildTemplateDocument(appRows, BudgetStartDate.Year);
            string path = await _financialReportExports.ExportExcelAsync(document, $"CharitySync-budget-comparison-template-{BudgetStartDate.Year}");
            OperationStatus.Complete("Comparison template created. Enter the reference schedule's monthly amounts, including 0 for confirmed zero amounts. Blank cells remain missing.");
            // The alert returns true only when "Open" is chosen, and only then is the saved file
            // launched. Without a current page, the path appears only in this method's alert text.
            if (AppPage.Current is { } page &&
                await page.DisplayAlertAsync(
                    "Comparison template created",
                    "Fill the Jan–Dec columns from the reference schedule. Keep Category as the app category and use Reference category for the source label. Enter 0 for confirmed zero amounts. Save this worksheet as CSV, and import it here.\n\nSaved to:\n" + path,
                    "Open",
                    "OK"))
            {
                await Launcher.Default.OpenAsync(new OpenFileRequest("Open comparison template", new ReadOnlyFile(path)));
            }
        }
        catch (Exception exception)
        {
            OperationStatus.Fail(ReportError(exception, "creating a budget comparison template", "The comparison template could not be created."));
        }
    }

    [RelayCommand]
    private void ClearBudgetReference()
    {
        ResetBudgetReference();
    }

    /// <summary>
    /// Returns the feature to its initial state. Assigning a new collection, rather than clearing
    /// the old one, raises a property change for the whole list.
    /// </summary>
    internal void ResetBudgetReference()
    {
        _budgetReference = null;
        ShowBudgetComparison = false;
        BudgetReferenceName = string.Empty;
        BudgetComparisonRows = new ObservableCollection<BudgetComparisonRow>();
        BudgetReferenceStatus = "Import a completed comparison CSV to compare a separate schedule with saved expenses.";
        OnPropertyChanged(nameof(HasBudgetReference));
    }

    internal void RefreshBudgetComparison()
    {
        // With a stale reference for another organization or year, the whole feature is reset.
        // With no reference at all, nothing changes.
        if (!HasBudgetReference)
        {
            if (_budgetReference is not null)
            {
                ResetBudgetReference();
            }
            return;
        }

        try
        {
            // Compares the app rows with the reference across the selected budget range.
            IReadOnlyList<BudgetComparisonRow> rows = BudgetComparisonReportService.Compare(
                CreateBudgetComparisonAppRows(),
                _budgetReference!,
                BudgetStartDate.Date,
                BudgetEndDate.Date);
            BudgetComparisonRows = new ObservableCollection<BudgetComparisonRow>(rows);
            // Every row whose Status is anything other than "Matches" is counted as needing
            // review.
            int attention = rows.Count(row => row.Status != "Matches");
            BudgetReferenceStatus = $"{BudgetReferenceName} · {attention} categories to review. Differences are app minus reference. All recorded funds and accounts are included. Blank reference amounts require review.";
        }
        catch (ArgumentException exception)
        {
            BudgetComparisonRows = new ObservableCollection<BudgetComparisonRow>();
            BudgetReferenceStatus = exception.Message;
        }
    }

    /// <summary>
    /// Summary rows are left out so the service receives only category rows. ToArray gives each
    /// entry its own arrays of planned and recorded monthly amounts.
    /// </summary>
    private IReadOnlyList<BudgetComparisonAppRow> CreateBudgetComparisonAppRows()
    {
        return Rows
            .Where(row => !row.IsSummary)
            .Select(row => new BudgetComparisonAppRow(
                row.Category,
                row.AnnualBudget,
                row.PlannedMonths.ToArray(),
                row.Months.ToArray()))
            .ToArray();
    }

    /// <summary>
    /// The base budget export includes the reference only when it matches the current organization
    /// and year, otherwise null.
    /// </summary>
    private FinancialReportExportDocument BuildBudgetBaseExportDocument()
    {
        return BudgetComparisonReportService.BuildBudgetDocument(
            CreateBudgetComparisonAppRows(),
            BudgetStartDate.Date,
            BudgetEndDate.Date,
            ReportBasisDescription,
            HasBudgetReference ? _budgetReference : null);
    }

    private FinancialReportExportDocument BuildBudgetComparisonExportDocument()
    {
        // Unlike the base export, the comparison export cannot fall back to no reference, so a
        // missing or stale one throws InvalidOperationException.
        if (!HasBudgetReference)
        {
            throw new InvalidOperationException("Import a comparison for the selected organization and budget year before exporting it.");
        }

        return BudgetComparisonReportService.BuildComparisonDocument(
            CreateBudgetComparisonAppRows(),
            _budgetReference!,
            BudgetStartDate.Date,
            BudgetEndDate.Date);
    }

    [ObservableProperty]
    public partial int DonationStatementYear { get; set; }

    [ObservableProperty]
    public partial bool GroupStatementsByHousehold { get; set; }

    [ObservableProperty]
    public partial string DonationAcknowledgmentText { get; set; } = string.Empty;
}
