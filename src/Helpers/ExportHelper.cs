/*
 * Builds a one-sheet Excel workbook in memory from a sequence of items. It writes one header row,
 * then one row per item, taking the cell texts from the caller's selector. Every cell is typed as
 * a string, so numbers and dates are written as text.
 */
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Cell = DocumentFormat.OpenXml.Spreadsheet.Cell;

namespace CharitySync.Helpers;

public class ExportHelper
{
    public async Task<MemoryStream> ExportToExcelAsync<T>(IEnumerable<T> items, string[] headers, Func<T, string[]> rowSelector)
    {
        var ms = new MemoryStream();
        using (var xl = SpreadsheetDocument.Create(ms, SpreadsheetDocumentType.Workbook))
        {
            var workbookPart = xl.AddWorkbookPart();
            workbookPart.Workbook = new Workbook();
            var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
            worksheetPart.Worksheet = new Worksheet(new SheetData());

            var sheets = workbookPart.Workbook.AppendChild(new Sheets());
            // Generate a valid RelationshipId
            var relationshipId = workbookPart.GetIdOfPart(worksheetPart);
            sheets.Append(new Sheet { Id = relationshipId, SheetId = 1, Name = "Sheet1" });

            var sheetData = worksheetPart.Worksheet.GetFirstChild<SheetData>()!;

            // Header
            Row headerRow = new Row();
            foreach (var header in headers)
                headerRow.AppendChild(new Cell() { CellValue = new CellValue(header), DataType = CellValues.String });
            sheetData.AppendChild(headerRow);

            // Body
            foreach (var item in items)
            {
                Row dataRow = new Row();
                // Cells are appended in the order the selector returns them, with no column
                // references, so a row shorter than the headers leaves its trailing columns blank.
                foreach (var cellValue in rowSelector(item))
                    dataRow.AppendChild(new Cell() { CellValue = new CellValue(cellValue), DataType = CellValues.String });
                sheetData.AppendChild(dataRow);
            }
        }
        // The stream is rewound after the using block disposes the document, which saves the
        // package into it. The caller owns the open stream and must dispose it.
        ms.Position = 0;
        return ms;
    }
}
