/*
 * Exports the report on the active tab as a PDF or Excel file. Both relay commands go through
 * ExportActiveReportAsync, which rejects the request when busy or when data isn't loaded, then
 * builds a FinancialReportExportDocument for the active tab and passes it to the export service.
 * It then reports the outcome and offers to open the saved file. Donation statements skip this
 * pipeline and use their own export. The tab builders turn the view model's bound rows and totals
 * into sections of typed columns and value rows, several of them ending in a totals row.
 */
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace CharitySync.ViewModels;

public partial class FinancialReportsViewModel
{
    /// <summary>
    /// The toolkit turns this method into a bindable command. Its only job is to pick the Excel
    /// branch of the shared export path.
    /// </summary>
    [RelayCommand]
    private async Task ExportExcelAsync()
    {
        await ExportActiveReportAsync(isPdf: false);
    }

    /// <summary>
    /// Same as the Excel command, but it picks the PDF branch of the shared export path.
    /// </summary>
    [RelayCommand]
    private async Task ExportPdfAsync()
    {
        await ExportActiveReportAsync(isPdf: true);
    }

    /// <summary>
    /// Runs the whole export in order: guards, building the document and file name, saving through
    /// the export service, a status message, and an optional open prompt. Failures from any step
    /// after Begin are caught and passed to OperationStatus.Fail, so no exception reaches the
    /// command.
    /// </summary>
    private async Task ExportActiveReportAsync(bool isPdf)
    {
        // A second export request while an operation is running is dropped silently, with no
        // warning shown.
        if (OperationStatus.IsBusy)
        {
            return;
        }

        // Donation statements are checked before the load guards below. This means they export
        // even when an organization change is pending or the page is inactive.
        if (ActiveTab == FinancialReportTab.DonationStatements)
        {
            await ExportDonationStatementsAsync(isPdf ? "PDF" : "Excel");
            return;
        }

        // Exporting now would save data that doesn't match the selected organization or the
        // visible page, so the user is warned instead.
        if (_organizationChangePending || !_isPageActive)
        {
            OperationStatus.ShowWarning("Load the selected organization's report before exporting.");
            return;
        }

        // Only the income tab requires a loaded source here. The other tabs export whatever their
        // bound collections currently hold.
        if (ActiveTab == FinancialReportTab.Income && CurrentIncomeReportSource is null)
        {
            OperationStatus.ShowWarning("Load the selected income report before exporting.");
            return;
        }

        var format = isPdf ? "PDF" : "Excel";
        OperationStatus.Begin($"Creating {format} report…");
        try
        {
            // The document and the file name are built inside the try block, so errors during
            // building are reported the same way as errors during saving.
            var report = BuildActiveExportDocument();
            var baseFileName = BuildExportBaseFileName();
            var savedPath = isPdf
                ? await _financialReportExports.ExportPdfAsync(report, baseFileName)
                : await _financialReportExports.ExportExcelAsync(report, baseFileName);
            string message;
            // Treasurer exports describe the layout chosen by the document's flags. For example, a
            // PDF whose StartEachSectionOnNewPage flag is true reports "Sections start on separate
            // pages."
            if (ActiveTab == FinancialReportTab.Treasurer)
            {
                var layout = isPdf
                    ? report.StartEachSectionOnNewPage ? "Sections start on separate pages." : "Sections flow together."
                    : report.CombineExcelSections ? "All sections are on one worksheet." : "Sections are on separate worksheets.";
                message = $"{format} report created with all {report.Sections.Count} sections using your Summary/Detailed selections. {layout}";
            }
            else
            {
                message = $"{format} report created.";
            }

            OperationStatus.Complete(message);

            // The prompt appears only when a current page exists. Choosing "Open" (the accept
            // button) returns true and launches the file in the system's default viewer. The extra
            // page-controls hint is added only for PDFs.
            if (AppPage.Current is { } page &&
                await page.DisplayAlertAsync(
                    "Export complete",
                    $"{message}\n{(isPdf ? "Use the PDF viewer's page controls to review every page.\n" : string.Empty)}Saved to:\n{savedPath}",
                    "Open",
                    "OK"))
            {
                await Launcher.Default.OpenAsync(new OpenFileRequest(
                    $"Open {format} report",
                    new ReadOnlyFile(savedPath)));
            }
        }
        catch (Exception ex)
        {
            // ReportError receives the exception, a description of the action and a user-facing
            // fallback message. Its result becomes the failure status text.
            OperationStatus.Fail(ReportError(ex, $"exporting the {format} financial report",
                $"The {format} report could not be created."));
        }
    }

    /// <summary>
    /// Maps the active tab to its builder. Any tab not listed, including donation statements, falls
    /// back to the income document, so callers that bypass ExportActiveReportAsync get income data
    /// for those tabs.
    /// </summary>
    internal FinancialReportExportDocument BuildActiveExportDocument()
    {
        return ActiveTab switch
        {
            FinancialReportTab.Income => BuildIncomeExportDocument(),
            FinancialReportTab.Budget => BuildBudgetExportDocument(),
            FinancialReportTab.Summary => BuildSummaryExportDocument(),
            FinancialReportTab.Treasurer => BuildTreasurerExportDocument(),
            FinancialReportTab.Register => BuildRegisterExportDocument(),
            FinancialReportTab.MemberDonations => BuildMemberDonationsExportDocument(),
            _ => BuildIncomeExportDocument()
        };
    }

    /// <summary>
    /// Builds one section whose shape depends on the view mode: detail, rotated summary, or
    /// summary. The subtitle records the range, category, breakdown, view, sort and basis so the
    /// file shows which filters produced it.
    /// </summary>
    private FinancialReportExportDocument BuildIncomeExportDocument()
    {
        var viewMode = IsIncomeDetailView
            ? "Income details"
            : IsIncomeRotatedSummaryView ? "Rotated summary" : "Summary";
        // IncomeDonationFilter has three states: true selects donations, false selects other
        // income, and null selects all income.
        var category = IncomeDonationFilter == true
            ? DonationsIncomeCategory
            : IncomeDonationFilter == false ? OtherIncomeCategory : AllIncomeCategory;
        var subtitle = $"{IncomeReportRangeDisplay} | {category} | {SelectedIncomeBreakdown} | {viewMode} | {IncomeReportSortDisplay} | {ReportBasisDescription}";
        FinancialReportExportSection section;

        if (IsIncomeDetailView)
        {
            // ToList never returns null, so the pattern always matches and binds the list. A
            // totals row is then appended. Its Notes cell holds the entry count formatted with N0,
            // so 1234 becomes "1,234 entries", and its Amount cell holds IncomeReportTotal.
            section = new FinancialReportExportSection(
                "Income details",
                [
                    new FinancialReportExportColumn("Date", FinancialReportCellFormat.Date, 0.8),
                    new FinancialReportExportColumn("Donor", FinancialReportCellFormat.Text, 1.25),
                    new FinancialReportExportColumn("Donor type", FinancialReportCellFormat.Text, 0.9),
                    new FinancialReportExportColumn("Income type", FinancialReportCellFormat.Text, 1.25),
                    new FinancialReportExportColumn("Fund", FinancialReportCellFormat.Text, 1.1),
                    new FinancialReportExportColumn("Method", FinancialReportCellFormat.Text, 0.8),
                    new FinancialReportExportColumn("Transaction ID", FinancialReportCellFormat.Text, 1.0),
                    new FinancialReportExportColumn("Restricted", FinancialReportCellFormat.Text, 0.7),
                    new FinancialReportExportColumn("Notes", FinancialReportCellFormat.Text, 1.5),
                    new FinancialReportExportColumn("Amount", FinancialReportCellFormat.Currency, 0.9)
                ],
                IncomeReportDonationRows.Select(row => ExportRow(
                    row.DonationDate,
                    row.Donor,
                    row.DonorType,
                    row.IncomeType,
                    row.Fund,
                    row.PaymentMethod,
                    row.TransactionId,
                    row.Restriction ? "Yes" : "No",
                    row.Notes,
                    row.Amount)).ToList() is { } detailRows
                    ? detailRows.Append(ExportRow(null, "Totals", null, null, null, null, null, null, $"{IncomeReportEntryCount:N0} entries", IncomeReportTotal)).ToList()
                    : null!);
        }
        else if (IsIncomeRotatedSummaryView)
        {
            // This list holds column definitions despite its name. Period and Attendance are
            // fixed, followed by one currency column per rotated column key.
            var rows = new List<FinancialReportExportColumn>
            {
                new("Period", FinancialReportCellFormat.Text, 1.4),
                new("Attendance", FinancialReportCellFormat.IntegerOrText, 1.15)
            };
            // The rotated columns come from IncomeReportRotatedColumns. Value rows are built from
            // the same sequence in the same order, so each value lines up with its header.
            rows.AddRange(IncomeReportRotatedColumns.Select(column => new FinancialReportExportColumn(
                column.Header, FinancialReportCellFormat.Currency)));
            // Each row spreads Period, Attendance and one amount per rotated column. Digital rows
            // show a dash instead of an attendance figure.
            var values = IncomeReportRotatedRows.Select(row => ExportRow(
                [row.Period, row.IsDigital ? "—" : row.Attendance, ..IncomeReportRotatedColumns.Select(column => GetRotatedAmount(row, column.Key))])).ToList();
            // The totals row uses the same layout but takes AttendanceDisplay rather than a raw
            // attendance value.
            values.Add(ExportRow([IncomeReportRotatedTotalRow.Period, IncomeReportRotatedTotalRow.AttendanceDisplay,
                ..IncomeReportRotatedColumns.Select(column => GetRotatedAmount(IncomeReportRotatedTotalRow, column.Key))]));
            section = new FinancialReportExportSection("Rotated income summary", rows, values);
        }
        else
        {
            // The summary totals row borrows its attendance display from the rotated total row, so
            // both income summary views show the same attendance total.
            section = new FinancialReportExportSection(
                "Income summary",
                [
                    new FinancialReportExportColumn("Period", FinancialReportCellFormat.Text, 1.4),
                    new FinancialReportExportColumn("Income type", FinancialReportCellFormat.Text, 1.3),
                    new FinancialReportExportColumn("Fund", FinancialReportCellFormat.Text, 1.2),
                    new FinancialReportExportColumn("Attendance", FinancialReportCellFormat.IntegerOrText, 1.15),
                    new FinancialReportExportColumn("Entries", FinancialReportCellFormat.Integer, 0.7),
                    new FinancialReportExportColumn("Total", FinancialReportCellFormat.Currency, 0.9)
                ],
                IncomeReportSummaryRows.Select(row => ExportRow(row.Period, row.IncomeType, row.Fund, row.Attendance, row.EntryCount, row.Total)).ToList()
                    is { } summaryRows
                    ? summaryRows.Append(ExportRow("Totals", null, null, IncomeReportRotatedTotalRow.AttendanceDisplay, IncomeReportEntryCount, IncomeReportTotal)).ToList()
                    : null!);
        }

        // Every income view exports exactly one section.
        return new FinancialReportExportDocument("Income Report", subtitle, [section]);
    }

    /// <summary>
    /// The comparison layout is used only when the toggle is on and budget reference data exists.
    /// Otherwise the base budget document is exported.
    /// </summary>
    private FinancialReportExportDocument BuildBudgetExportDocument()
    {
        return ShowBudgetComparison && HasBudgetReference
            ? BuildBudgetComparisonExportDocument()
            : BuildBudgetBaseExportDocument();
    }

    /// <summary>
    /// Produces seven sections in a fixed order. Only the weekly donations section gets an appended
    /// totals row, with "Totals" placed in its date column. The bank interest, revenue, expense and
    /// fund sections list only their rows. The coding status and financial totals sections use
    /// hand-built rows.
    /// </summary>
    private FinancialReportExportDocument BuildSummaryExportDocument()
    {
        List<FinancialReportExportSection> sections =
        [
            new FinancialReportExportSection(
                "Expense coding status",
                [
                    new FinancialReportExportColumn("Scope", FinancialReportCellFormat.Text, 1.4),
                    new FinancialReportExportColumn("Uncoded entries", FinancialReportCellFormat.Integer),
                    new FinancialReportExportColumn("Uncoded amount", FinancialReportCellFormat.Currency)
                ],
                [
                    ExportRow("Selected period", UncodedExpenseCount, UncodedExpenseAmount),
                    ExportRow("Year to date", UncodedExpenseYtdCount, UncodedExpenseYtdAmount)
                ]),
            new FinancialReportExportSection(
                "Weekly donations",
                [
                    new FinancialReportExportColumn("Week starting", FinancialReportCellFormat.Date, 1.2),
                    new FinancialReportExportColumn("General", FinancialReportCellFormat.Currency),
                    new FinancialReportExportColumn("Benevolent", FinancialReportCellFormat.Currency),
                    new FinancialReportExportColumn("Designated", FinancialReportCellFormat.Currency),
                    new FinancialReportExportColumn("Total", FinancialReportCellFormat.Currency)
                ],
                WeeklyDonations.Select(row => ExportRow(row.WeekStart, row.CurrentAmount, row.BenevolentAmount, row.DesignatedAmount, row.TotalAmount))
                    .Append(ExportRow("Totals", WeeklyCurrentTotal, WeeklyBenevolentTotal, WeeklyDesignatedTotal, WeeklyGrandTotal))
                    .ToList()),
            new FinancialReportExportSection(
                "Bank interest",
                [
                    new FinancialReportExportColumn("Account", FinancialReportCellFormat.Text, 1.2),
                    new FinancialReportExportColumn("Bank", FinancialReportCellFormat.Text, 1.1),
                    new FinancialReportExportColumn("Type", FinancialReportCellFormat.Text, 1.0),
                    new FinancialReportExportColumn("Period interest", FinancialReportCellFormat.Currency),
                    new FinancialReportExportColumn("YTD interest", FinancialReportCellFormat.Currency),
                    new FinancialReportExportColumn("Statement total", FinancialReportCellFormat.Currency)
                ],
                BankInterestRows.Select(row => ExportRow(row.AccountName, row.BankName, row.AccountType, row.PeriodInterest, row.YtdInterest, row.PeriodStatementTotal))
                    .ToList()),
            new FinancialReportExportSection(
                "Revenue",
                [
                    new FinancialReportExportColumn("Category", FinancialReportCellFormat.Text, 1.5),
                    new FinancialReportExportColumn("Period", FinancialReportCellFormat.Currency),
                    new FinancialReportExportColumn("YTD", FinancialReportCellFormat.Currency)
                ],
                RevenueSummary.Select(row => ExportRow(row.Category, row.Period, row.Ytd)).ToList()),
            new FinancialReportExportSection(
                "Expenses",
                [
                    new FinancialReportExportColumn("Category", FinancialReportCellFormat.Text, 1.5),
                    new FinancialReportExportColumn("Period", FinancialReportCellFormat.Currency),
                    new FinancialReportExportColumn("YTD", FinancialReportCellFormat.Currency)
                ],
                ExpenseSummary.Select(row => ExportRow(row.Category, row.Period, row.Ytd)).ToList()),
            new FinancialReportExportSection(
                "Income by fund",
                [
                    new FinancialReportExportColumn("Fund", FinancialReportCellFormat.Text, 1.5),
                    new FinancialReportExportColumn("Total", FinancialReportCellFormat.Currency)
                ],
                FundTotals.Select(row => ExportRow(row.Fund, row.Total)).ToList()),
            new FinancialReportExportSection(
                "Financial totals",
                [
                    new FinancialReportExportColumn("Metric", FinancialReportCellFormat.Text, 1.5),
                    new FinancialReportExportColumn("Period", FinancialReportCellFormat.Currency),
                    new FinancialReportExportColumn("YTD", FinancialReportCellFormat.Currency)
                ],
                [
                    ExportRow("Revenue", TotalRevenuePeriod, TotalRevenueYtd),
                    ExportRow("Expenses", TotalExpensesPeriod, TotalExpensesYtd),
                    ExportRow("Net income", NetIncomePeriod, TotalRevenueYtd - TotalExpensesYtd)
                ])
        ];

        // The subtitle formats both dates as abbreviated month, day and year, followed by the
        // period label and the reporting basis.
        return new FinancialReportExportDocument(
            "Financial Summary",
            $"{StartDate:MMM d, yyyy} – {EndDate:MMM d, yyyy} | {ReportPeriodDisplay} | {ReportBasisDescription}",
            sections);
    }

    private FinancialReportExportDocument BuildTreasurerExportDocument()
    {
        // Sections are rebuilt before export so the document reflects the current Summary/Detailed
        // selections and data.
        RefreshTreasurerSections();
        // Each section is copied with `with`, and its Presentation is set from ShowDetails,
        // leaving the displayed sections unchanged. The final two arguments are
        // SplitTreasurerExportSections and its negation, so they are always opposite.
        return new FinancialReportExportDocument(
            TreasurerReportTitle,
            $"Through {TreasurerPeriodEndDisplay} | {ReportBasisDescription} | {TreasurerDataNote}",
            TreasurerSections.Select(section => section.DisplaySection with
            {
                Presentation = section.ShowDetails ? "Detailed" : "Summary"
            }).ToList(),
            SplitTreasurerExportSections,
            !SplitTreasurerExportSections);
    }
}
