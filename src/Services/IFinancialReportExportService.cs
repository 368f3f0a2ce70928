/*
 * Exports a financial report document as Excel or PDF under a base file name.
 */
namespace CharitySync.Services;

public interface IFinancialReportExportService
{
    Task<string> ExportExcelAsync(FinancialReportExportDocument report, string baseFileName);
    Task<string> ExportPdfAsync(FinancialReportExportDocument report, string baseFileName);
}
