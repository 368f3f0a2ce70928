/*
 * Exports one HTML string as HTML, RTF, DOCX or PDF under a base file name; each returns a string.
 */
namespace CharitySync.Services;

public interface IDocumentExportService
{
    Task<string> ExportHtmlAsync(string html, string baseFileName);
    Task<string> ExportRtfAsync(string html, string baseFileName);
    Task<string> ExportDocxAsync(string html, string baseFileName);
    Task<string> ExportPdfAsync(string html, string baseFileName);
}
