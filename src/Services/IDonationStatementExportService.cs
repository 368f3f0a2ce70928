/*
 * Exports a donation statement report as PDF, Excel or Word under a base file name; each returns a
 * string.
 */
namespace CharitySync.Services;

public interface IDonationStatementExportService
{
    Task<string> ExportPdfAsync(DonationStatementReport report, string baseFileName);
    Task<string> ExportExcelAsync(DonationStatementReport report, string baseFileName);
    Task<string> ExportWordAsync(DonationStatementReport report, string baseFileName);
}
