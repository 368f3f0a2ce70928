/*
 * Builds US Letter PDFs with PdfSharp and returns them as byte arrays: an attendance sheet from a
 * training view model, and a titled document from plain text. Both exports draw from a 40-point
 * margin and track a running baseline y that moves down after each line. Once y passes 40 points
 * above the page bottom, they start a new page with a new graphics context. The static constructor
 * sets up font resolution once, before either export asks for "Arial". Each export saves the whole
 * document into a MemoryStream and returns its contents.
 */
using PdfSharp.Pdf;
using PdfSharp.Drawing;
using System.Globalization;
using System.IO;
using CharitySync.ViewModels;

namespace CharitySync.Services;

public class PdfSharpExportService : IPdfExportService
{
    /// <summary>
    /// The ??= leaves any FontResolver that is already installed in place, so a new
    /// SystemFontResolver is only set when none exists.
    /// </summary>
    static PdfSharpExportService()
    {
        // This runs once, before the first export: on Windows "Arial" resolves from the system fonts,
        // elsewhere from a system font file (SystemFontResolver).
        if (OperatingSystem.IsWindows())
            PdfSharp.Fonts.GlobalFontSettings.UseWindowsFontsUnderWindows = true;
        else
            PdfSharp.Fonts.GlobalFontSettings.FontResolver ??= new SystemFontResolver();
    }

    /// <summary>
    /// Draws the header block, then a line of column headings, then one 18-point row per attendee,
    /// with the signature image in the second column.
    /// </summary>
    public byte[] ExportTraining(TrainingViewModel vm)
    {
        using var ms = new MemoryStream();
        using var doc = new PdfDocument();
        var page = doc.AddPage();
        page.Size = PdfSharp.PageSize.Letter;
        var gfx = XGraphics.FromPdfPage(page);

        var title = new XFont("Arial", 14, XFontStyleEx.Bold);
        var label = new XFont("Arial", 10, XFontStyleEx.Regular);
        var bold = new XFont("Arial", 10, XFontStyleEx.Bold);

        // Coordinates are in points measured from the top of the page, and y is the text baseline
        // of the next line to draw.
        double left = 40, y = 40;
        // Title
        gfx.DrawString("FIRE SERVICE TRAINING ATTENDANCE SHEET", title, XBrushes.Black, left, y);
        y += 22;
        gfx.DrawString("PLEASE PRINT CLEARLY & COMPLETE ALL BLANKS", label, XBrushes.Black, left, y);
        y += 20;

        // Header fields
        gfx.DrawString($"COURSE: {vm.Session.Course}", label, XBrushes.Black, left, y);
        // With left = 40, DATE starts at x = 400 on the same baseline as COURSE.
        gfx.DrawString($"DATE: {vm.Session.Date:d}", label, XBrushes.Black, left + 360, y);
        y += 18;
        gfx.DrawString($"INSTRUCTOR: {vm.Session.Instructor}", label, XBrushes.Black, left, y);
        gfx.DrawString($"TOTAL CLASS HOURS: {vm.Session.TotalClassHours}", label, XBrushes.Black, left + 280, y);
        gfx.DrawString($"CERT ISSUED: {vm.Session.CertIssued}", label, XBrushes.Black, left + 480, y);
        y += 18;
        gfx.DrawString($"LOCATION OF CLASS: {vm.Session.Location}", label, XBrushes.Black, left, y);
        y += 24;

        // Column headers
        double colName = left;
        // With left = 40, the columns start at 40, 260, 420 and 560, so on a 612-point-wide Letter
        // page COUNTY has 52 points before the edge.
        double colSig = left + 220;
        double colFd = left + 380;
        double colCounty = left + 520;
        gfx.DrawString("NAME", bold, XBrushes.Black, colName, y);
        gfx.DrawString("SIGNATURE", bold, XBrushes.Black, colSig, y);
        gfx.DrawString("FD or AGENCY", bold, XBrushes.Black, colFd, y);
        gfx.DrawString("COUNTY", bold, XBrushes.Black, colCounty, y);
        // Only 6 points, so the rule sits just under the headings before the 16-point step to the
        // first row.
        y += 6;

        // Horizontal line
        gfx.DrawLine(XPens.Black, left, y, page.Width.Point - left, y);
        y += 16;

        // Rows
        foreach (var a in vm.Attendees)
        {
            // When no member name is selected, the MemberId is shown instead, formatted with the
            // invariant culture so the digits do not change with the device locale.
            gfx.DrawString(a.SelectedMemberName ?? a.MemberId.ToString(CultureInfo.InvariantCulture), label, XBrushes.Black, colName, y);
            gfx.DrawString(a.Agency ?? string.Empty, label, XBrushes.Black, colFd, y);
            gfx.DrawString(a.County ?? string.Empty, label, XBrushes.Black, colCounty, y);
            // Signature: pending bytes → committed row bytes → legacy on-device file → blank.
            var sigBytes = a.PendingSignatureBytes is { Length: > 0 } pending
                ? pending
                : a.SignatureImageBytes;
            // Non-empty bytes win over the file path, so a path is only read when both byte arrays
            // are null or empty and the file exists.
            if (sigBytes is { Length: > 0 } || (!string.IsNullOrWhiteSpace(a.SignaturePath) && File.Exists(a.SignaturePath)))
            {
                try
                {
                    // The stream is null when falling back to the file, and using on a null value
                    // does nothing, so the next statement loads from SignaturePath instead.
                    using var imageBytes = sigBytes is { Length: > 0 }
                        ? new MemoryStream(sigBytes, writable: false)
                        : null;
                    using var xImg = imageBytes is null
                        ? XImage.FromFile(a.SignaturePath)
                        : XImage.FromStream(imageBytes);
                    // Fit to ~14pt height scaled by width ratio
                    double scale = 14.0 / xImg.PixelHeight;
                    // The image is scaled so its height is 14 points; a 200x50-pixel image gets
                    // scale 0.28, giving 56 x 14 points.
                    double imgW = xImg.PixelWidth * scale;
                    double imgH = xImg.PixelHeight * scale;
                    // Wide images are capped at 160 points and rescaled by width; a 2000x100-pixel
                    // image would be 280 points wide at 14 high, so s2 = 0.08 gives 160 x 8
                    // points.
                    if (imgW > 160)
                    {
                        var s2 = 160.0 / xImg.PixelWidth;
                        imgW = 160;
                        imgH = xImg.PixelHeight * s2;
                    }
                    // Center vertically within the 18-pt row, below the name baseline.
                    double row = y - imgH + (18 - imgH) / 2 + 12;
                    // For imgH = 14 the top lands at y - 14 + 2 + 12 = y, and for imgH = 8 at y -
                    // 8 + 5 + 12 = y + 9.
                    gfx.DrawImage(xImg, colSig, row, imgW, imgH);
                }
                catch { /* signature unavailable; leave the signature cell blank */ }
            }
            // Every attendee takes 18 points whether or not a signature was drawn.
            y += 18;

            // Page overflow
            if (y > page.Height.Point - 40)
            {
                // Letter is 792 points tall, so a page break happens once y exceeds 752; the new
                // page restarts at y = 40 and does not redraw the headings.
                page = doc.AddPage();
                page.Size = PdfSharp.PageSize.Letter;
                gfx = XGraphics.FromPdfPage(page);
                y = 40;
            }
        }

        // Passing false keeps the MemoryStream open after saving, which ToArray below needs in
        // order to read it.
        doc.Save(ms, false);
        return ms.ToArray();
    }

    /// <summary>
    /// A null title falls back to "Meeting Minutes" and null text is treated as empty, so the
    /// result always holds at least the heading.
    /// </summary>
    public byte[] ExportMinutes(string title, string plainText)
    {
        using var ms = new MemoryStream();
        using var doc = new PdfDocument();
        var page = doc.AddPage();
        page.Size = PdfSharp.PageSize.Letter;
        var gfx = XGraphics.FromPdfPage(page);
        var heading = new XFont("Arial", 16, XFontStyleEx.Bold);
        var body = new XFont("Arial", 11, XFontStyleEx.Regular);
        double left = 40, y = 40;

        gfx.DrawString(title ?? "Meeting Minutes", heading, XBrushes.Black, left, y);
        y += 24;
        // On Letter this leaves 612 - 80 = 532 points for each wrapped line.
        double width = page.Width.Point - left * 2;
        // Removing every \r first means CRLF and LF text split into the same lines. A blank line
        // becomes a single empty word that measures zero width and is never drawn, so blank lines
        // add no vertical space.
        foreach (var rawLine in (plainText ?? string.Empty).Replace("\r", "").Split('\n'))
        {
            // Manual wrap so long lines paginate instead of clipping at the page edge.
            var words = rawLine.Split(' ');
            string current = string.Empty;
            foreach (var word in words)
            {
                // Greedy wrap: words are appended while the line still fits, and the first word
                // that would overflow starts the next line.
                var test = string.IsNullOrEmpty(current) ? word : current + " " + word;
                if (gfx.MeasureString(test, body).Width > width)
                {
                    // A single word wider than 532 points arrives here with current empty, so
                    // nothing is flushed; it becomes current by itself and is drawn later without
                    // being split.
                    if (!string.IsNullOrEmpty(current))
                    {
                        gfx.DrawString(current, body, XBrushes.Black, left, y);
                        y += 16;
                        // Same page-break rule as ExportTraining: past 40 points above the bottom,
                        // a new page starts at y = 40.
                        if (y > page.Height.Point - 40) { page = doc.AddPage(); page.Size = PdfSharp.PageSize.Letter; gfx = XGraphics.FromPdfPage(page); y = 40; }
                    }
                    current = word;
                }
                else current = test;
            }
            // Flushes the last partial line of each source line, so every non-empty source line
            // starts on a new baseline.
            if (!string.IsNullOrEmpty(current))
            {
                gfx.DrawString(current, body, XBrushes.Black, left, y);
                y += 16;
                if (y > page.Height.Point - 40) { page = doc.AddPage(); page.Size = PdfSharp.PageSize.Letter; gfx = XGraphics.FromPdfPage(page); y = 40; }
            }
        }
        // As in ExportTraining, the stream stays open so its bytes can be copied out.
        doc.Save(ms, false);
        return ms.ToArray();
    }
}
