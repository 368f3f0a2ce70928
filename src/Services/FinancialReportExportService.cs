/*
 * Builds financial report exports as an Excel workbook or a Letter-size PDF in memory, then writes
 * the bytes to a path from SensitiveExportStorage and returns that path. The Excel route puts
 * either every section on one sheet or each section on its own uniquely named sheet. Each sheet
 * gets a title block, section tables with highlighted cells and bold TOTAL rows, estimated column
 * widths and row heights, and print setup. The PDF route uses PdfReportLayout, which holds the
 * current page, its graphics and a vertical cursor, and starts a new page whenever drawing would
 * pass the bottom limit. Footers are added in a second pass once the page count is known. Both
 * routes share BuildHighlights, where a Missing highlight always wins over other kinds for the
 * same cell.
 */
using System.Globalization;
using ClosedXML.Excel;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace CharitySync.Services;

public sealed class FinancialReportExportService : IFinancialReportExportService
{
    /// <summary>
    /// Runs once, before the class is first used, and sets PDFsharp font lookup for the whole
    /// process; off Windows, ??= keeps any resolver that is already assigned.
    /// </summary>
    static FinancialReportExportService()
    {
        // On Windows, PDFsharp uses installed system fonts such as Arial; elsewhere a system font file.
        if (OperatingSystem.IsWindows())
            PdfSharp.Fonts.GlobalFontSettings.UseWindowsFontsUnderWindows = true;
        else
            PdfSharp.Fonts.GlobalFontSettings.FontResolver ??= new SystemFontResolver();
    }


    /// <summary>
    /// Applied in PDF points on every side of the page; Bottom, Width and the footer rectangle all
    /// derive from it.
    /// </summary>
    private const double Margin = 28;
    /// <summary>
    /// Excel fills for highlighted cells; DrawCells uses the same colours as ARGB values (FF,F2,CC
    /// = 255,242,204 and FC,E4,D6 = 252,228,214).
    /// </summary>
    private const string DifferenceColor = "#FFF2CC";
    private const string MissingColor = "#FCE4D6";
    public async Task<string> ExportExcelAsync(FinancialReportExportDocument report, string baseFileName)
    {
        // Throws before a path is requested, and the workbook is fully built in memory before the
        // file is written.
        ArgumentNullException.ThrowIfNull(report);
        var path = BuildPath(baseFileName, "xlsx");
        await File.WriteAllBytesAsync(path, BuildExcel(report)).ConfigureAwait(false);
        return path;
    }

    /// <summary>
    /// Produces bytes only, with no file I/O. With no sections it emits a single message sheet and
    /// no table.
    /// </summary>
    internal static byte[] BuildExcel(FinancialReportExportDocument report)
    {
        using var workbook = new XLWorkbook();
        if (report.Sections.Count == 0)
        {
            var empty = workbook.Worksheets.Add("Report");
            empty.Cell(1, 1).Value = report.Title;
            empty.Cell(2, 1).Value = report.Subtitle;
            empty.Cell(4, 1).Value = "No records were found for the selected report.";
        }
        else
        {
            // Excel compares sheet names without regard to case, so the set ignores case too; it
            // is shared across every AddWorksheet call so that repeated section names get
            // suffixes.
            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Combined mode stacks all sections on one sheet named Report; otherwise each section
            // gets a sheet named after itself.
            if (report.CombineExcelSections)
                AddWorksheet(workbook, report, report.Sections, "Report", usedNames);
            else
                foreach (var section in report.Sections)
                    AddWorksheet(workbook, report, new[] { section }, section.Name, usedNames);
        }
        using var stream = new MemoryStream();
        // ToArray copies the saved workbook out before the using declarations dispose the stream
        // and workbook.
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    public async Task<string> ExportPdfAsync(FinancialReportExportDocument report, string baseFileName)
    {
        // Same order as the Excel export: validate, get the path, render fully, then write once.
        ArgumentNullException.ThrowIfNull(report);
        var path = BuildPath(baseFileName, "pdf");
        var bytes = BuildPdf(report);
        await File.WriteAllBytesAsync(path, bytes).ConfigureAwait(false);
        return path;
    }

    /// <summary>
    /// Sheet layout: row 1 title, row 2 subtitle, row 3 blank, then for each section a heading row,
    /// a header row and its data rows, followed by two blank rows before the next heading.
    /// </summary>
    private static void AddWorksheet(
        XLWorkbook workbook,
        FinancialReportExportDocument report,
        IReadOnlyList<FinancialReportExportSection> sections,
        string sheetName,
        ISet<string> usedNames)
    {
        var worksheet = workbook.Worksheets.Add(BuildWorksheetName(sheetName, usedNames));
        // Sections is never empty here because BuildExcel only calls this with at least one
        // section; Math.Max(1) keeps the merge ranges valid even if the widest section has no
        // columns.
        var maximumColumns = Math.Max(1, sections.Max(section => section.Columns.Count));
        worksheet.Cell(1, 1).Value = report.Title;
        worksheet.Range(1, 1, 1, maximumColumns).Merge();
        worksheet.Cell(1, 1).Style.Font.Bold = true;
        worksheet.Cell(1, 1).Style.Font.FontSize = 16;
        worksheet.Cell(2, 1).Value = report.Subtitle;
        worksheet.Range(2, 1, 2, maximumColumns).Merge();
        worksheet.Cell(2, 1).Style.Font.Italic = true;
        worksheet.Cell(2, 1).Style.Font.FontColor = XLColor.DimGray;

        var row = 4;
        foreach (var section in sections)
        {
            // This check runs after the title has been written, but the exception abandons the
            // whole workbook, so no partial file is produced.
            if (section.Columns.Count == 0)
                throw new ArgumentException("Report sections require at least one column.", nameof(sections));
            // Builds and validates the highlights before any data cell of the section is written.
            var highlights = BuildHighlights(section);
            worksheet.Cell(row, 1).Value = SectionHeading(section);
            worksheet.Range(row, 1, row, section.Columns.Count).Merge();
            worksheet.Cell(row, 1).Style.Font.Bold = true;
            worksheet.Cell(row, 1).Style.Font.FontSize = 13;
            for (var column = 0; column < section.Columns.Count; column++)
            {
                var cell = worksheet.Cell(row + 1, column + 1);
                cell.Value = section.Columns[column].Header;
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#D9E2F3");
                cell.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            }
            for (var rowIndex = 0; rowIndex < section.Rows.Count; rowIndex++)
            {
                var values = section.Rows[rowIndex];
                for (var column = 0; column < section.Columns.Count; column++)
                {
                    // A row shorter than the column list leaves the missing cells empty; values
                    // beyond the last column are ignored.
                    var value = column < values.Count ? values[column] : null;
                    var cell = worksheet.Cell(row + rowIndex + 2, column + 1);
                    WriteExcelCell(cell, value, section.Columns[column].Format);
                    // A highlight fill replaces any fill WriteExcelCell may have left, so it
                    // overrides the default styling.
                    if (highlights.TryGetValue((rowIndex, column), out var highlight))
                        cell.Style.Fill.BackgroundColor = XLColor.FromHtml(highlight == FinancialReportHighlightKind.Missing ? MissingColor : DifferenceColor);
                }
                // A row counts as a total when its first value is a string containing TOTAL in any
                // case, for example "Grand total". The bold then spans only this section's
                // columns.
                if (values.FirstOrDefault() is string label && label.Contains("TOTAL", StringComparison.OrdinalIgnoreCase))
                    worksheet.Range(row + rowIndex + 2, 1, row + rowIndex + 2, section.Columns.Count).Style.Font.Bold = true;
            }
            // An empty section still reserves one data row for the "No records" text, which is why
            // lastRow uses Math.Max(1, ...).
            if (section.Rows.Count == 0)
                worksheet.Cell(row + 2, 1).Value = "No records";

            // Example: with row 4 and three data rows, the header is row 5, the data is rows 6-8,
            // lastRow is 8 and the next heading lands on row 11.
            var lastRow = row + 1 + Math.Max(1, section.Rows.Count);
            var headerAndData = worksheet.Range(row + 1, 1, lastRow, section.Columns.Count);
            headerAndData.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            headerAndData.Style.Border.InsideBorder = XLBorderStyleValues.Hair;
            headerAndData.Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
            row = lastRow + 3;
        }

        // Undoes the final +3, so used equals the lastRow of the last section, which is the bottom
        // of the printed and measured area.
        var used = row - 3;
        // Freezing five rows keeps the title block plus the first section's heading and column
        // headers in view. Only the first section's header row is row 5.
        worksheet.SheetView.FreezeRows(5);
        // Measuring from row 5 keeps the merged title and subtitle from widening column A. The 11
        // to 45 clamp then bounds every used column.
        worksheet.Columns().AdjustToContents(5, used);
        foreach (var column in worksheet.ColumnsUsed())
            column.Width = Math.Min(45, Math.Max(11, column.Width));

        // Makes the columns together span at least 72 width units, so narrow tables are not
        // cramped; for example, four columns get at least 18 each.
        var columnWidth = 72.0 / maximumColumns;
        for (var column = 1; column <= maximumColumns; column++)
            worksheet.Column(column).Width = Math.Max(columnWidth, worksheet.Column(column).Width);
        worksheet.RangeUsed().Style.Alignment.WrapText = true;
        foreach (var usedRow in worksheet.RowsUsed())
        {
            // Row height is estimated, not measured. About width × 0.78 × 11 / fontSize characters
            // fit per line, merged cells use the summed width of their columns, and each
            // newline-separated piece takes at least one line.
            var required = usedRow.CellsUsed().Max(cell =>
            {
                var range = cell.MergedRange();
                var width = range is null ? worksheet.Column(cell.Address.ColumnNumber).Width :
                    range.Columns().Sum(column => worksheet.Column(column.RangeAddress.FirstAddress.ColumnNumber).Width);
                var fontSize = cell.Style.Font.FontSize;
                var lineLength = Math.Max(1, width * 0.78 * 11 / fontSize);
                var wrappedLines = cell.GetFormattedString().Replace("\r", string.Empty).Split('\n')
                    .Sum(line => Math.Max(1, (int)Math.Ceiling(line.Length / lineLength)));
                // Example: width 20 at font 11 gives 15.6 characters per line. A 40-character
                // value needs 3 lines, so 3 × (14.85 + 2) + 6 ≈ 56.6 points.
                return wrappedLines * (fontSize * 1.35 + 2) + 6;
            });
            // Heights are clamped between 22 points and 409, the largest row height Excel allows.
            usedRow.Height = Math.Min(409, Math.Max(22, required));
        }

        // Fit each worksheet to one page wide instead of splitting its
        // columns across separate pages.
        worksheet.PageSetup.PageOrientation = maximumColumns > 5
            ? XLPageOrientation.Landscape
            : XLPageOrientation.Portrait;
        worksheet.PageSetup.FitToPages(1, 0);
        // The print area covers the title through the last table row, across the widest section's
        // columns.
        worksheet.PageSetup.PrintAreas.Add(worksheet.Range(1, 1, used, maximumColumns).RangeAddress.ToString());
        // Repeating row 5 on each printed page is correct only when it is the sole header row;
        // with several stacked sections a later table would print under the first section's
        // headers.
        if (sections.Count == 1)
            worksheet.PageSetup.SetRowsToRepeatAtTop(5, 5);
    }

    /// <summary>
    /// Maps each (row, column) to a highlight kind. A null Highlights list means none, and a null
    /// ColumnIndexes means every column of that row.
    /// </summary>
    private static Dictionary<(int RowIndex, int ColumnIndex), FinancialReportHighlightKind> BuildHighlights(
        FinancialReportExportSection section)
    {
        var highlights = new Dictionary<(int, int), FinancialReportHighlightKind>();
        foreach (var highlight in section.Highlights ?? [])
        {
            // Any highlight with an out-of-range row or an undefined kind aborts the whole export
            // instead of being skipped.
            if (highlight.RowIndex < 0 || highlight.RowIndex >= section.Rows.Count ||
                !Enum.IsDefined(highlight.Kind))
                throw new ArgumentException("A report highlight refers to an unavailable row or highlight style.", nameof(section));
            foreach (var column in highlight.ColumnIndexes ?? Enumerable.Range(0, section.Columns.Count).ToArray())
            {
                if (column < 0 || column >= section.Columns.Count)
                    throw new ArgumentException("A report highlight refers to an unavailable column.", nameof(section));
                var key = (highlight.RowIndex, column);
                // Missing is sticky: Difference then Missing gives Missing, and Missing then
                // Difference stays Missing. Between other kinds, the later highlight wins.
                if (!highlights.TryGetValue(key, out var existing) || existing != FinancialReportHighlightKind.Missing)
                    highlights[key] = highlight.Kind;
            }
        }
        return highlights;
    }

    private static void WriteExcelCell(IXLCell cell, object? value, FinancialReportCellFormat format)
    {
        // Null and empty-string values clear only the contents, so the fills and borders applied
        // around this call are kept.
        if (value is null || value is "")
        {
            cell.Clear(XLClearOptions.Contents);
            return;
        }
        switch (format)
        {
            case FinancialReportCellFormat.Currency:
                // Parsing uses the invariant culture, so a string such as "1234.5" converts while
                // a non-numeric string throws. The format puts negatives in red with the minus
                // sign before the dollar sign.
                cell.Value = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                cell.Style.NumberFormat.Format = "$#,##0.00;[Red]-$#,##0.00";
                break;
            case FinancialReportCellFormat.IntegerOrText when value is string text:
                // Preserve ZIP placeholders such as 00000 rather than letting Excel remove leading zeroes.
                cell.Value = text;
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                break;
            // Non-string IntegerOrText values land here because the guarded string case above is
            // matched first; values outside the Int32 range throw OverflowException.
            case FinancialReportCellFormat.Integer:
            case FinancialReportCellFormat.IntegerOrText:
                cell.Value = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                cell.Style.NumberFormat.Format = "0";
                break;
            // Date formatting applies only to real DateTime values; anything else in a Date column
            // falls through to plain text.
            case FinancialReportCellFormat.Date when value is DateTime dateTime:
                cell.Value = dateTime;
                cell.Style.DateFormat.Format = "m/d/yyyy";
                break;
            default:
                // Uses the machine's current culture, so Text-column numbers and dates can render
                // differently between machines.
                cell.Value = Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
                break;
        }
    }

    internal static byte[] BuildPdf(FinancialReportExportDocument report)
    {
        using var stream = new MemoryStream();
        using var document = new PdfDocument();
        // With no sections, a one-column placeholder section carries the message so the layout
        // code always has a table to draw.
        var sections = report.Sections.Count == 0
            ? new FinancialReportExportSection[]
            {
                new("Report", [new("Status", FinancialReportCellFormat.Text, 1)],
                    [["No records were found for the selected report."]], null, null)
            }
            : report.Sections;
        document.Info.Title = report.Title;
        document.Info.Subject = report.Subtitle;
        // Orientation is chosen once for the whole document: a single section wider than five
        // columns makes every page landscape.
        using (var layout = new PdfReportLayout(document, report, sections.Any(section => section.Columns.Count > 5)))
        {
            for (var index = 0; index < sections.Count; index++)
            {
                // The first section always follows the subtitle on page one; later sections start
                // a fresh page only when the report asks for it.
                if (index > 0 && report.StartEachSectionOnNewPage)
                    layout.StartSectionPage();
                layout.DrawSection(sections[index]);
            }
        }

        // Footers run after the using block has disposed the layout's graphics, because "of N"
        // needs the final page count. The 10-point band sits inside the 18 points that Bottom
        // keeps clear.
        var footerFont = new XFont("Arial", 8);
        for (var index = 0; index < document.PageCount; index++)
        {
            var page = document.Pages[index];
            using var graphics = XGraphics.FromPdfPage(page);
            graphics.DrawString($"Page {index + 1} of {document.PageCount}", footerFont, XBrushes.DimGray,
                new XRect(Margin, page.Height.Point - Margin - 10, page.Width.Point - Margin * 2, 10),
                XStringFormats.TopRight);
        }
        // Passing false leaves the memory stream open so that ToArray can read it.
        document.Save(stream, false);
        return stream.ToArray();
    }

    /// <summary>
    /// Every page, including continuation pages, uses Letter size in the orientation fixed for the
    /// document.
    /// </summary>
    private static PdfPage AddPage(PdfDocument document, bool landscape)
    {
        var page = document.AddPage();
        page.Size = PdfSharp.PageSize.Letter;
        page.Orientation = landscape ? PdfSharp.PageOrientation.Landscape : PdfSharp.PageOrientation.Portrait;
        return page;
    }

    /// <summary>
    /// Streams content top to bottom: every draw call advances _y, and any step that would cross
    /// Bottom first calls NewPage.
    /// </summary>
    private sealed class PdfReportLayout : IDisposable
    {
        private readonly PdfDocument _document;
        private PdfPage _page;
        private XGraphics _graphics;
        private readonly FinancialReportExportDocument _report;
        private readonly bool _landscape;
        /// <summary>
        /// Vertical cursor in points from the top of the current page.
        /// </summary>
        private double _y;
        /// <summary>
        /// Letter portrait is 792 points tall, so Bottom is 792 − 28 − 18 = 746; Width is 612 − 56
        /// = 556 in portrait or 736 in landscape.
        /// </summary>
        private double Bottom => _page.Height.Point - Margin - 18;
        private double Width => _page.Width.Point - Margin * 2;

        public PdfReportLayout(PdfDocument document, FinancialReportExportDocument report, bool landscape)
        {
            _document = document;
            _report = report;
            _landscape = landscape;
            // NewPage draws only the title on the first page, so the constructor adds the full
            // subtitle there once, followed by a gap.
            NewPage();
            DrawNarrative(report.Subtitle, new XFont("Arial", 8), XBrushes.DimGray);
            _y += 10;
        }

        private void NewPage()
        {
            // Releases the previous page's graphics before a new page and graphics object replace
            // them.
            _graphics?.Dispose();
            _page = AddPage(_document, _landscape);
            _graphics = XGraphics.FromPdfPage(_page);
            _y = Margin;
            // Repeat the report title/date range at the top of each continuation page.
            DrawNarrative(_report.Title, new XFont("Arial", 15, XFontStyleEx.Bold), XBrushes.Black);
            // Continuation pages show only the subtitle text before the first '|', trimmed.
            if (_document.PageCount > 1)
                DrawNarrative(_report.Subtitle.Split('|')[0].Trim(), new XFont("Arial", 8), XBrushes.DimGray);
            _y += 8;
        }

        private void DrawNarrative(string text, XFont font, XBrush brush)
        {
            // Each wrapped line is checked on its own, so a long narrative may break across pages
            // between lines.
            var lines = WrapPdfText(_graphics, text, font, Width);
            var lineHeight = font.GetHeight() + 2;
            foreach (var line in lines)
            {
                if (_y + lineHeight > Bottom) NewPage();
                _graphics.DrawString(line, font, brush, new XRect(Margin, _y, Width, lineHeight), XStringFormats.TopLeft);
                _y += lineHeight;
            }
        }

        public void DrawSection(FinancialReportExportSection section)
        {
            if (section.Columns.Count == 0)
                throw new ArgumentException("Report sections require at least one column.", nameof(section));
            var highlights = BuildHighlights(section);
            // Sections wider than nine columns drop from 8-point to 6.5-point text so more fits
            // per line.
            var fontSize = section.Columns.Count > 9 ? 6.5 : 8.0;
            var headerFont = new XFont("Arial", fontSize, XFontStyleEx.Bold);
            var cellFont = new XFont("Arial", fontSize);
            var boldCellFont = new XFont("Arial", fontSize, XFontStyleEx.Bold);
            var sectionFont = new XFont("Arial", 11, XFontStyleEx.Bold);
            // Header lines are wrapped once per section and reused each time the header is redrawn
            // on a continuation page.
            var widths = CalculateColumnWidths(Width, section.Columns);
            var header = section.Columns.Select((column, index) =>
                    WrapPdfText(_graphics, column.Header, headerFont, widths[index] - 8))
                .ToArray();
            // The header row is at least 24 points tall, plus one line height for each extra
            // wrapped header line.
            var headerHeight = Math.Max(24, header.Max(lines => lines.Count) * (headerFont.GetHeight() + 1) + 8);
            // Keep at least the heading and header/data start together. A new page is otherwise better than an orphaned section.
            void drawSectionHeading(bool continued)
            {
                var heading = SectionHeading(section) + (continued ? " (continued)" : string.Empty);
                var heightNeeded = WrapPdfText(_graphics, heading, sectionFont, Width).Count * (sectionFont.GetHeight() + 2) + 6;
                // The extra 20 points leave room for a minimum-height first data row, so a heading
                // is never left alone at a page foot.
                if (_y + heightNeeded + headerHeight + 20 > Bottom)
                    NewPage();
                DrawNarrative(heading, sectionFont, XBrushes.Black);
                _y += 6;
                DrawCells(section.Columns, header, widths, _y, headerHeight, headerFont, header: true);
                _y += headerHeight;
            }
            drawSectionHeading(false);
            if (section.Rows.Count == 0)
            {
                DrawNarrative("No records for the selected period.", cellFont, XBrushes.DimGray);
                _y += 14;
                return;
            }
            for (var rowIndex = 0; rowIndex < section.Rows.Count; rowIndex++)
            {
                var row = section.Rows[rowIndex];
                // One entry per column, null where the cell has no highlight, in the shape
                // DrawCells expects.
                var highlight = Enumerable.Range(0, section.Columns.Count)
                    .Select(column => highlights.TryGetValue((rowIndex, column), out var kind) ? (FinancialReportHighlightKind?)kind : null)
                    .ToArray();
                var total = row.FirstOrDefault() is string label && label.Contains("TOTAL", StringComparison.OrdinalIgnoreCase);
                var font = total ? boldCellFont : cellFont;
                var lineHeight = font.GetHeight() + 1;
                // All cells of the row are formatted and wrapped first; the tallest cell sets how
                // many lines the row needs.
                var cells = section.Columns.Select((column, index) =>
                        WrapPdfText(_graphics, FormatPdfValue(index < row.Count ? row[index] : null, column.Format),
                            font, widths[index] - 8))
                    .ToArray();
                var totalLines = cells.Max(lines => lines.Count);
                // A row taller than the remaining space is split: the lines that fit are drawn,
                // then a new page repeats the heading with "(continued)" and the header, and
                // drawing resumes at offset.
                for (var offset = 0; offset < totalLines;)
                {
                    // Example: with lineHeight 10 and 58 points left, (58 − 8) / 10 gives 5 lines
                    // that can be drawn here.
                    var maximumLines = (int)Math.Floor((Bottom - _y - 8) / lineHeight);
                    // Also breaks when less than 20 points remain, since every row fragment is at
                    // least 20 points tall.
                    if (maximumLines < 1 || Bottom - _y < 20)
                    {
                        NewPage();
                        drawSectionHeading(true);
                        maximumLines = (int)Math.Floor((Bottom - _y - 8) / lineHeight);
                        // If a fresh page with only the heading and header still leaves no room
                        // for one line, no amount of paging would help, so this throws.
                        if (maximumLines < 1)
                            throw new InvalidOperationException("The report column headings are too tall to fit on a page.");
                    }
                    var take = Math.Min(totalLines - offset, maximumLines);
                    // Every fragment gets the same 4-point top and bottom padding, and short rows
                    // are padded to 20 points.
                    var rowHeight = Math.Max(20, take * lineHeight + 8);
                    var fragment = cells.Select(lines => (IReadOnlyList<string>)lines.Skip(offset).Take(take).ToList()).ToArray();
                    DrawCells(section.Columns, fragment, widths, _y, rowHeight, font, header: false, total, highlight);
                    _y += rowHeight;
                    offset += take;
                }
            }
            // Adds space between this section and the next one on the same page.
            _y += 16;
        }

        public void StartSectionPage()
        {
            NewPage();
        }

        private void DrawCells(
            IReadOnlyList<FinancialReportExportColumn> columns,
            IReadOnlyList<IReadOnlyList<string>> cells,
            IReadOnlyList<double> widths,
            double y,
            double height,
            XFont font,
            bool header,
            bool total = false,
            IReadOnlyList<FinancialReportHighlightKind?>? highlights = null)
        {
            // Cells are drawn left to right from the margin. Each gets a fill and then a gray
            // outline, so adjacent borders overlap.
            var x = Margin;
            var lineHeight = font.GetHeight() + 1;
            for (var column = 0; column < columns.Count; column++)
            {
                var width = widths[column];
                // Fill priority: header gray, then a highlight colour, then WhiteSmoke for total
                // rows, and white otherwise.
                var fill = header ? XBrushes.LightGray : total ? XBrushes.WhiteSmoke : XBrushes.White;
                if (!header && highlights?[column] is { } highlight)
                    fill = new XSolidBrush(highlight == FinancialReportHighlightKind.Missing
                        ? XColor.FromArgb(252, 228, 214) : XColor.FromArgb(255, 242, 204));
                _graphics.DrawRectangle(fill, x, y, width, height);
                _graphics.DrawRectangle(XPens.Gray, x, y, width, height);
                // Numeric formats are right-aligned only in data cells; header text is always
                // left-aligned.
                var numeric = !header && columns[column].Format is FinancialReportCellFormat.Currency
                    or FinancialReportCellFormat.Integer or FinancialReportCellFormat.IntegerOrText;
                var align = numeric ? XStringFormats.TopRight : XStringFormats.TopLeft;
                // Draws every line it is given with a 4-point inset and no clipping; DrawSection
                // has already cut each cell down to the lines that fit.
                for (var line = 0; line < cells[column].Count; line++)
                    _graphics.DrawString(cells[column][line], font, XBrushes.Black,
                        new XRect(x + 4, y + 4 + line * lineHeight, width - 8, lineHeight), align);
                x += width;
            }
        }

        public void Dispose()
        {
            // Releases the graphics of the last page; the pages themselves belong to the
            // PdfDocument.
            _graphics?.Dispose();
        }
    }

    private static double[] CalculateColumnWidths(double availableWidth, IReadOnlyList<FinancialReportExportColumn> columns)
    {
        if (columns.Count == 0)
            return [];
        // Weights below 0.25, including zero and negatives, count as 0.25, so every column keeps
        // some width. Example: weights 1, 1, 2 across 556 points give 139, 139 and 278.
        var totalWeight = columns.Sum(column => Math.Max(0.25, column.WidthWeight));
        return columns.Select(column => availableWidth * Math.Max(0.25, column.WidthWeight) / totalWeight).ToArray();
    }

    /// <summary>
    /// Text counterpart of WriteExcelCell. Currency here uses the current culture's currency symbol
    /// and Integer adds group separators, whereas the Excel number format hard-codes "$".
    /// </summary>
    private static string FormatPdfValue(object? value, FinancialReportCellFormat format) => value is null or "" ? string.Empty : format switch
    {
        FinancialReportCellFormat.Currency => Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString("C2", CultureInfo.CurrentCulture),
        FinancialReportCellFormat.IntegerOrText when value is string text => text,
        FinancialReportCellFormat.Integer or FinancialReportCellFormat.IntegerOrText => Convert.ToInt32(value, CultureInfo.InvariantCulture).ToString("N0", CultureInfo.CurrentCulture),
        FinancialReportCellFormat.Date when value is DateTime dateTime => dateTime.ToString("M/d/yyyy", CultureInfo.CurrentCulture),
        _ => Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty
    };

    /// <summary>
    /// Appends the presentation after " - " only when it has visible text.
    /// </summary>
    private static string SectionHeading(FinancialReportExportSection section) =>
        string.IsNullOrWhiteSpace(section.Presentation) ? section.Name : $"{section.Name} - {section.Presentation}";

    internal static IReadOnlyList<string> WrapPdfText(XGraphics graphics, string value, XFont font, double maximumWidth)
    {
        var lines = new List<string>();
        // The floor of 1 keeps the measuring loops meaningful when a column is narrower than its 8
        // points of padding.
        maximumWidth = Math.Max(1, maximumWidth);
        // Normalize dash look-alikes (for example U+2011) to an ordinary hyphen.
        value = value.Replace('‑', '-').Replace('–', '-').Replace('—', '-');
        // Each newline starts a new paragraph. An empty paragraph still adds one empty line, so
        // blank lines are kept and empty input returns one line.
        foreach (var paragraph in value.Replace("\r", string.Empty).Split('\n'))
        {
            var current = string.Empty;
            foreach (var word in paragraph.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries))
            {
                if (current.Length > 0)
                {
                    var candidate = current + " " + word;
                    // Greedy fill: words join the current line until the joined text would be too
                    // wide, then the current line is flushed.
                    if (graphics.MeasureString(candidate, font).Width > maximumWidth)
                    {
                        lines.Add(current);
                        current = string.Empty;
                    }
                }
                var remaining = word;
                // A word wider than the limit is cut into the longest prefixes that fit, one chunk
                // per line. A single character that is too wide stays as its own chunk, and the
                // last piece starts or continues the current line.
                while (graphics.MeasureString(remaining, font).Width > maximumWidth && remaining.Length > 1)
                {
                    var count = 1;
                    while (count < remaining.Length &&
                        graphics.MeasureString(remaining[..(count + 1)], font).Width <= maximumWidth)
                        count++;
                    lines.Add(remaining[..count]);
                    remaining = remaining[count..];
                }
                current = current.Length == 0 ? remaining : current + " " + remaining;
            }
            lines.Add(current);
        }
        return lines;
    }

    /// <summary>
    /// Applies Excel's sheet-name rules: at most 31 characters, none of []:*?/\, and no leading or
    /// trailing apostrophe.
    /// </summary>
    private static string BuildWorksheetName(string name, ISet<string> usedNames)
    {
        const int maximumWorksheetNameLength = 31;
        char[] disallowedCharacters = ['[', ']', ':', '*', '?', '/', '\\'];
        var baseName = new string((string.IsNullOrWhiteSpace(name) ? "Report" : name)
            .Select(character => disallowedCharacters.Contains(character) ? '_' : character)
            .ToArray());
        // Truncation happens before trimming, so a trimmed name can end up shorter than 31, and an
        // all-blank result falls back to Report.
        baseName = (baseName.Length > maximumWorksheetNameLength
            ? baseName[..maximumWorksheetNameLength]
            : baseName).Trim().Trim('\'');
        if (baseName.Length == 0)
            baseName = "Report";
        var attempt = baseName;
        var suffix = 2;
        // Duplicates, compared without regard to case through the shared set, get " (2)", " (3)"
        // and so on, with the base cut so the total stays within 31; a 31-character duplicate
        // becomes its first 27 characters plus " (2)".
        while (!usedNames.Add(attempt))
        {
            var candidateSuffix = $" ({suffix++})";
            attempt = baseName[..Math.Min(
                baseName.Length,
                maximumWorksheetNameLength - candidateSuffix.Length)] + candidateSuffix;
        }
        return attempt;
    }

    /// <summary>
    /// The directory and naming of export files come entirely from
    /// SensitiveExportStorage.CreatePath.
    /// </summary>
    private static string BuildPath(string baseFileName, string extension) =>
        SensitiveExportStorage.CreatePath(baseFileName, extension);
}
