/*
 * Turns a donation statement report into PDF, Excel or Word bytes with one statement per
 * recipient, then writes the bytes to a file. Each public export method passes a format-specific
 * builder to WriteAsync. WriteAsync validates the report, runs the builder on the thread pool and
 * saves the result to a path from SensitiveExportStorage. All three builders share Narratives for
 * the summary lines and Detail for each contribution's description, so the formats carry the same
 * wording. The PDF builder renders each recipient through FinancialReportExportService and merges
 * the pages. Excel gives each recipient its own sheet, and Word places recipients one after
 * another, separated by page breaks.
 */
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Globalization;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace CharitySync.Services;

/// <summary>Exports donation statements reconstructed from saved monetary and in-kind gifts.</summary>
public sealed class DonationStatementExportService : IDonationStatementExportService
{
    public Task<string> ExportPdfAsync(DonationStatementReport report, string baseFileName) => WriteAsync(report, baseFileName, "pdf", BuildPdf);

    public Task<string> ExportExcelAsync(DonationStatementReport report, string baseFileName) => WriteAsync(report, baseFileName, "xlsx", BuildExcel);

    public Task<string> ExportWordAsync(DonationStatementReport report, string baseFileName) => WriteAsync(report, baseFileName, "docx", BuildWord);

    /// <summary>
    /// Validation runs here before any work is scheduled, so an empty or duplicated report throws
    /// before a path is created; the builders validate again because they are also callable
    /// directly.
    /// </summary>
    private static async Task<string> WriteAsync(DonationStatementReport report, string baseFileName, string extension,
        Func<DonationStatementReport, byte[]> build)
    {
        Validate(report);
        byte[] bytes = await Task.Run(() => build(report)).ConfigureAwait(false);
        // The path is requested only after the builder returns, so no bytes are written if
        // building throws.
        string path = SensitiveExportStorage.CreatePath(baseFileName, extension);
        await File.WriteAllBytesAsync(path, bytes).ConfigureAwait(false);
        return path;
    }

    /// <summary>
    /// Each recipient is rendered as a separate PDF and then re-read so its pages can be copied
    /// into one combined document, in recipient order.
    /// </summary>
    internal static byte[] BuildPdf(DonationStatementReport report)
    {
        Validate(report);
        using var destination = new PdfDocument();
        destination.Info.Title = $"{report.OrganizationName} - {report.Year} contribution statements";
        foreach (var recipient in report.Recipients)
        {
            // The four values follow the four column definitions below in order; in-kind lines get
            // a null amount so noncash gifts show no currency value.
            var rows = recipient.Lines.Select(line => (IReadOnlyList<object?>)
            [
                line.Date, Detail(line, report.GroupByHousehold), line.Method,
                line.IsInKind ? null : line.Amount
            ]).ToList();
            // The narrative lines are joined with newlines into the subtitle after the date range;
            // PdfSharp only allows pages to be moved to another document when the source is opened
            // in Import mode.
            using var source = PdfReader.Open(new MemoryStream(FinancialReportExportService.BuildPdf(new FinancialReportExportDocument(
                $"{report.OrganizationName} - {report.Year} Contribution Statement - {recipient.Name}",
                $"January 1 - December 31, {report.Year} | {string.Join("\n", Narratives(report, recipient))}",
                new[] {
                    new FinancialReportExportSection("Contribution details",
                        new[]
                        {
                            new FinancialReportExportColumn("Date", FinancialReportCellFormat.Date, 1.1), new FinancialReportExportColumn("Contribution / fund / reference", FinancialReportCellFormat.Text, 3.7),
                            new FinancialReportExportColumn("Method", FinancialReportCellFormat.Text, 1.2), new FinancialReportExportColumn("Recorded monetary amount", FinancialReportCellFormat.Currency, 1.4)
                        }, rows)
                }, false, false))), PdfDocumentOpenMode.Import);
            foreach (PdfPage page in source.Pages) destination.AddPage(page);
        }
        using var output = new MemoryStream();
        // Passing false leaves the memory stream open so ToArray can read it afterwards.
        destination.Save(output, false);
        return output.ToArray();
    }

    internal static byte[] BuildExcel(DonationStatementReport report)
    {
        Validate(report);
        using var workbook = new XLWorkbook();
        // Excel sheet names are compared without regard to case, so duplicates are detected
        // case-insensitively.
        var usedSheetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var recipient in report.Recipients)
        {
            var sheet = workbook.Worksheets.Add(SheetName(recipient.Name, usedSheetNames));
            sheet.Column(1).Width = 13; sheet.Column(2).Width = 52; sheet.Column(3).Width = 22; sheet.Column(4).Width = 21;
            int row = 1; AddNarrative(sheet, ref row, $"{report.OrganizationName} - Contribution Statement {report.Year}", true); AddNarrative(sheet, ref row, recipient.Name, true);
            AddNarrative(sheet, ref row, "Members: " + recipient.Members);
            // Counts every row written so far, including extra rows when a long name wraps into
            // 500-character chunks; with short texts this is 3, so the title, name and members
            // rows repeat on printed pages.
            int repeatedRows = row - 1;
            foreach (var narrative in Narratives(report, recipient)) AddNarrative(sheet, ref row, narrative);
            // Leaves one blank row between the narrative and the table header.
            row++;
            int header = row++;
            string[] headers = ["Date", "Contribution / fund / reference", "Method", "Recorded monetary amount"];
            for (int column = 1; column <= headers.Length; column++)
            {
                sheet.Cell(header, column).Value = headers[column - 1];
                sheet.Cell(header, column).Style.Font.Bold = true;
                sheet.Cell(header, column).Style.Fill.BackgroundColor = XLColor.FromHtml("#D9E2F3");
            }
            sheet.Row(header).Height = 34;
            foreach (var line in recipient.Lines)
            {
                sheet.Cell(row, 1).Value = line.Date; sheet.Cell(row, 1).Style.DateFormat.Format = "m/d/yyyy";
                sheet.Cell(row, 2).Value = Detail(line, report.GroupByHousehold); sheet.Cell(row, 3).Value = line.Method;
                // In-kind lines leave the amount cell empty, but the currency format is still
                // applied so the column stays uniform.
                if (!line.IsInKind) sheet.Cell(row, 4).Value = line.Amount;
                sheet.Cell(row, 4).Style.NumberFormat.Format = "$#,##0.00;[Red]-$#,##0.00";
                // Height allows 16 points per estimated line at 49 characters per line, at least
                // 36 and capped at 409, Excel's row height limit; a single 120-character detail
                // gives 3 lines, or 48 points.
                sheet.Row(row).Height = Math.Min(409, Math.Max(36, EstimateLines(Detail(line, report.GroupByHousehold), 49) * 16)); row++;
            }
            if (recipient.Lines.Count == 0) AddNarrative(sheet, ref row, "No recorded contributions for this year.");
            sheet.Range(1, 1, Math.Max(1, row - 1), 4).Style.Alignment.WrapText = true;
            sheet.RangeUsed()!.Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
            // Freezing through the header row keeps the statement heading and column titles
            // visible while scrolling.
            sheet.SheetView.FreezeRows(header);
            sheet.PageSetup.PageOrientation = XLPageOrientation.Portrait;
            // Fits the sheet to one page wide with no limit on page count vertically.
            sheet.PageSetup.FitToPages(1, 0);
            sheet.PageSetup.PrintAreas.Add($"A1:D{row - 1}");
            sheet.PageSetup.SetRowsToRepeatAtTop(1, repeatedRows);
        }
        using var output = new MemoryStream();
        workbook.SaveAs(output);
        return output.ToArray();
    }

    internal static byte[] BuildWord(DonationStatementReport report)
    {
        Validate(report);
        using var output = new MemoryStream();
        // The document must be disposed before ToArray below, because disposal flushes the package
        // into the memory stream.
        using (var document = WordprocessingDocument.Create(output, WordprocessingDocumentType.Document, true))
        {
            var mainPart = document.AddMainDocumentPart();
            var body = new Body();
            mainPart.Document = new Document(body);
            for (int index = 0; index < report.Recipients.Count; index++)
            {
                var recipient = report.Recipients[index];
                var statementTitle = report.OrganizationName + " - " + report.Year + " Contribution Statement";
                var title = Paragraph(statementTitle, true);
                // Every statement after the first starts on a new page.
                if (index > 0) title.ParagraphProperties = new ParagraphProperties(new PageBreakBefore());
                body.Append(title, Paragraph(recipient.Name, true));
                foreach (var narrative in Narratives(report, recipient)) body.Append(Paragraph(narrative));
                var recipientCell = WordCell("Recipient: " + recipient.Name, true);
                // The recipient cell spans all four grid columns; both it and the column header
                // row are marked as header rows, so they repeat on each page the table crosses.
                recipientCell.TableCellProperties = new TableCellProperties(new GridSpan { Val = 4 });
                // Width 5000 in percent units means the full text width; the grid columns total
                // 10800 twentieths of a point, which is 7.5 inches, matching the letter page below
                // minus its two half-inch margins.
                var table = new Table(
                    new TableProperties(
                        new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct },
                        new TableBorders(new TopBorder { Val = BorderValues.Single }, new LeftBorder { Val = BorderValues.Single },
                            new BottomBorder { Val = BorderValues.Single }, new RightBorder { Val = BorderValues.Single }, new InsideHorizontalBorder { Val = BorderValues.Single }),
                        new TableLayout { Type = TableLayoutValues.Fixed }),
                    new TableGrid(new GridColumn { Width = "1200" }, new GridColumn { Width = "5700" }, new GridColumn { Width = "1500" }, new GridColumn { Width = "2400" }),
                    new TableRow(new TableRowProperties(new TableHeader()), recipientCell));
                var header = new TableRow(new TableRowProperties(new TableHeader()));
                foreach (var value in new[] { "Date", "Contribution / fund / reference", "Method", "Recorded monetary amount" }) header.Append(WordCell(value, true));
                table.Append(header);
                foreach (var line in recipient.Lines)
                {
                    // CantSplit keeps a multi-line contribution row from breaking across pages.
                    var row = new TableRow(new TableRowProperties(new CantSplit()));
                    foreach (var value in new[] { line.Date.ToString("M/d/yyyy", CultureInfo.CurrentCulture), Detail(line, report.GroupByHousehold), line.Method, line.IsInKind ? "" : line.Amount.ToString("C2", CultureInfo.CurrentCulture) })
                        row.Append(WordCell(value));
                    table.Append(row);
                }
                body.Append(table);
                if (recipient.Lines.Count == 0) body.Append(Paragraph("No recorded contributions for this year."));
            }
            // Section properties go last in the body, as the WordprocessingML schema requires;
            // 12240 by 15840 twentieths of a point is an 8.5 by 11 inch page with 720, or
            // half-inch, margins.
            body.Append(new SectionProperties(new PageSize { Width = 12240, Height = 15840 }, new PageMargin { Top = 720, Right = 720, Bottom = 720, Left = 720 }));
            document.MainDocumentPart!.Document!.Save();
        }
        return output.ToArray();
    }

    /// <summary>
    /// Produces the shared summary lines in a fixed order, with optional lines for location,
    /// household members and noncash gifts, and any recipient warnings appended last.
    /// </summary>
    private static IEnumerable<string> Narratives(DonationStatementReport report, DonationStatementRecipient recipient)
    {
        if (!string.IsNullOrWhiteSpace(report.OrganizationLocation)) yield return report.OrganizationLocation;
        yield return "Recipient: " + recipient.Name;
        if (report.GroupByHousehold) yield return "Household members: " + recipient.Members;
        yield return $"Contribution dates: January 1 - December 31, {report.Year}";
        // The C2 format uses the current culture's currency symbol and two decimals.
        yield return $"Recorded monetary contributions: {recipient.RecordedMonetaryTotal:C2}";
        yield return $"Refunds less refund reversals during the year: {recipient.RefundTotal:C2}";
        yield return $"Net recorded monetary amount: {recipient.NetRecordedMonetaryTotal:C2}";
        yield return "Amounts use saved donation dates and fund allocations. Processing-fee or goods-and-services adjustments require review when applicable.";
        if (recipient.InKindCount > 0) yield return "Noncash gifts are described separately. Monetary totals exclude noncash values.";
        yield return string.IsNullOrWhiteSpace(report.AcknowledgmentText)
            ? "Organization acknowledgment: confirm whether goods or services were provided in exchange for the contributions before using this record as a tax acknowledgment."
            : "Organization acknowledgment: " + report.AcknowledgmentText;
        foreach (var warning in recipient.Warnings) yield return "Review: " + warning;
    }

    /// <summary>
    /// Joins up to four parts with newlines and drops empty ones; for an ungrouped refund to fund
    /// General with reference 123 the result is "Refund / reversal - General" then "Reference:
    /// 123". The reference line is never blank, so it is always kept.
    /// </summary>
    private static string Detail(DonationStatementLine line, bool includeContributor) => string.Join("\n",
        new[] { includeContributor ? line.Contributor : null, (line.IsRefund ? "Refund / reversal - " : "") + line.Fund, "Reference: " + line.Reference,
            line.IsInKind ? "Noncash gift: " + line.InKindDescription : null }.Where(value => !string.IsNullOrWhiteSpace(value)));

    /// <summary>
    /// Splits text on newlines after removing carriage returns and puts a line break between the
    /// lines in a single run; Preserve keeps leading and trailing spaces from being collapsed.
    /// </summary>
    private static Paragraph Paragraph(string text, bool bold = false)
    {
        var run = new Run();
        if (bold) run.RunProperties = new RunProperties(new Bold());
        var lines = text.Replace("\r", "").Split('\n');
        for (int index = 0; index < lines.Length; index++)
        {
            if (index > 0) run.Append(new Break());
            run.Append(new Text(lines[index]) { Space = SpaceProcessingModeValues.Preserve });
        }
        return new Paragraph(run);
    }

    private static TableCell WordCell(string text, bool bold = false)
    {
        var paragraph = Paragraph(text, bold);
        // Zero spacing before and after keeps table rows compact.
        paragraph.ParagraphProperties = new ParagraphProperties(new SpacingBetweenLines { Before = "0", After = "0" });
        return new TableCell(paragraph);
    }

    /// <summary>
    /// Writes text in 500-character chunks, each on its own row merged across the four columns;
    /// empty text still writes one row. A 1200-character text fills three rows, the last holding
    /// 200 characters.
    /// </summary>
    private static void AddNarrative(IXLWorksheet sheet, ref int row, string text, bool bold = false)
    {
        for (int offset = 0; offset < Math.Max(1, text.Length); offset += 500)
        {
            string chunk = text[offset..Math.Min(text.Length, offset + 500)];
            sheet.Range(row, 1, row, 4).Merge(); sheet.Cell(row, 1).Value = chunk; sheet.Cell(row, 1).Style.Font.Bold = bold;
            // Height assumes about 100 characters per line at 16 points plus 6 of padding, with a
            // minimum of 24; a full 500-character chunk gives 5 lines, or 86 points.
            sheet.Row(row).Height = Math.Max(24, EstimateLines(chunk, 100) * 16 + 6); row++;
        }
    }
    /// <summary>
    /// Each newline-separated segment counts at least one line, plus one more per full width of
    /// characters; "abc" followed by a 120-character line at width 49 gives 1 + 3 = 4.
    /// </summary>
    private static int EstimateLines(string text, int width) => text.Replace("\r", "").Split('\n').Sum(line => Math.Max(1, (int)Math.Ceiling(line.Length / (double)width)));

    private static string SheetName(string name, ISet<string> used)
    {
        // Replaces characters Excel forbids in sheet names and trims whitespace and apostrophes
        // from the ends.
        string invalid = "[]:*?/\\"; string candidate = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim().Trim('\'');
        // Empty results fall back to "Statement", and names are cut to Excel's 31-character sheet
        // name limit.
        if (candidate.Length == 0) candidate = "Statement"; candidate = candidate[..Math.Min(31, candidate.Length)];
        string unique = candidate; int suffix = 2;
        // Repeated names get " (2)", " (3)" and so on, shortening the base so the total stays
        // within 31 characters; a repeated 31-character name becomes its first 27 characters plus
        // " (2)".
        while (!used.Add(unique)) { string label = $" ({suffix++})"; unique = candidate[..Math.Min(candidate.Length, 31 - label.Length)] + label; }
        return unique;
    }

    /// <summary>
    /// Rejects a null report, a report with no recipients, and recipients sharing a key; keys are
    /// compared ordinally, so keys that differ only in case count as distinct.
    /// </summary>
    private static void Validate(DonationStatementReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        if (report.Recipients.Count == 0) throw new InvalidOperationException("No members with recorded giving were found. Choose a member or another year.");
        if (report.Recipients.Select(recipient => recipient.Key).Distinct(StringComparer.Ordinal).Count() != report.Recipients.Count)
            throw new InvalidOperationException("The statement list contains a repeated recipient. Refresh the report before exporting.");
    }
}
