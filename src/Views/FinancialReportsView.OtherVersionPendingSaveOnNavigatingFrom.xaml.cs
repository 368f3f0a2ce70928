/*
 * Saves the financial report state whenever the page is navigated away from. A snapshot of the
 * expense, attendance and income rows is taken from the view model first, then written on a
 * background thread. Income rows are built only when the view model has any, using a category
 * structure loaded through the app's service provider. An error in either phase is logged with
 * AppendDebug and swallowed, so nothing escapes the async void handler.
 */
using CharitySync.Data;
using CharitySync.Services;
using CharitySync.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace CharitySync.Views;

public partial class FinancialReportsView : ContentPage
{
    public FinancialReportsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Holds the captured data. A null row or income list means that write is skipped, and
    /// IncomeYear stays 0 when no income rows were built.
    /// </summary>
    private sealed record PendingSave(
        FinancialReportRow? ExpenseRow,
        int ExpenseYear,
        FinancialReportRow? AttendanceRow,
        int AttendanceYear,
        IReadOnlyList<IncomeReportRotatedRow>? IncomeRows,
        int IncomeYear);

    /// <summary>
    /// Because this is async void, navigation does not wait for the save. Every await is inside a
    /// try block, so exceptions are logged rather than left unobserved.
    /// </summary>
    protected override async void OnNavigatingFrom(NavigatingFromEventArgs args)
    {
        base.OnNavigatingFrom(args);
        if (BindingContext is not FinancialReportsViewModel vm)
            return;

        PendingSave? pending;
        try
        {
            // Runs before any rows are read, so the snapshot reflects whatever this flush changes.
            vm.FlushPendingTextBoxes();
            var expenseRow = vm.GetSelectedCategoryExpenseRow();
            var expenseYear = vm.SelectedExpenseYear;
            var attendanceRow = vm.GetAttendanceCategoryRow();
            var attendanceYear = vm.AttendanceYear;

            IReadOnlyList<IncomeReportRotatedRow>? incomeRows = null;
            int incomeYear = 0;
            if (vm.IncomeRows.Count > 0)
            {
                var dv = vm.IncomeDataView;
                var structure = await LoadReportCategoryStructureAsync();
                incomeRows = IncomeReportTableBuilder.BuildFromDataView(dv, structure);
                // Income is saved under the current UTC year, not under a year selected in the
                // view model like expense and attendance.
                incomeYear = DateTime.UtcNow.Year;
            }

            pending = new PendingSave(expenseRow, expenseYear, attendanceRow, attendanceYear, incomeRows, incomeYear);
        }
        catch (Exception ex)
        {
            FinancialReportsViewModel.AppendDebug($"[OnNavigatingFrom] snapshot error: {FinancialReportsViewModel.Describe(ex)}");
            pending = null;
        }

        // Null here only when the snapshot phase threw.
        if (pending == null)
            return;

        try
        {
            await FlushFinancialReportsSnapshotAsync(pending);
        }
        catch (Exception ex)
        {
            FinancialReportsViewModel.AppendDebug($"[OnNavigatingFrom] {FinancialReportsViewModel.Describe(ex)}");
        }
    }

    private static async Task<IReadOnlyList<ReportCategoryStructureRow>> LoadReportCategoryStructureAsync()
    {
        // If no service provider is available, this throws, and OnNavigatingFrom logs it as a
        // snapshot error.
        var sp = IPlatformApplication.Current?.Services
            ?? throw new InvalidOperationException("Service provider not available.");
        var exporter = sp.GetRequiredService<SpreadsheetExporter>();
        return await exporter.ListReportCategoryStructureAsync();
    }

    /// <summary>
    /// Snapshot computed using live DB; write on a background thread without a second <see cref="AppDbContext"/>
    /// (avoids two contexts competing; minimal await gap after navigation feels immediate).
    /// </summary>
    private static async Task FlushFinancialReportsSnapshotAsync(PendingSave pending)
    {
        var sp = IPlatformApplication.Current?.Services
            ?? throw new InvalidOperationException("Service provider not available.");

        // All three writes run in order in one delegate. If one throws, the later writes are
        // skipped and the exception reaches the caller's second catch.
        await Task.Run(() =>
        {
            if (pending.ExpenseRow != null)
            {
                FinancialReportsViewModel.WritePersistedReportSnapshotSync(
                    sp,
                    pending.ExpenseRow.CategoryName,
                    pending.ExpenseYear,
                    pending.ExpenseRow);
            }

            if (pending.AttendanceRow != null)
            {
                FinancialReportsViewModel.WritePersistedReportSnapshotSync(
                    sp,
                    FinancialReportsViewModel.AttendanceCategorySnapshotGroup,
                    pending.AttendanceYear,
                    pending.AttendanceRow);
            }

            // The built list can still be empty, so its count is checked again before writing.
            if (pending.IncomeRows != null && pending.IncomeRows.Count > 0)
            {
                FinancialReportsViewModel.WriteIncomeReportSnapshotSync(
                    sp,
                    FinancialReportsViewModel.IncomeReportSnapshotGroup,
                    pending.IncomeYear,
                    pending.IncomeRows);
            }
        });
    }
}
