/*
 * Immutable records describing a titled export of named sections, each holding column definitions,
 * rows of nullable cell values and optional highlights that point at rows by index.
 */
using System.Collections.Generic;

namespace CharitySync.Services;

/// <summary>Platform-neutral rectangular financial export.</summary>
public sealed record FinancialReportExportHighlight(
    int RowIndex,
    IReadOnlyList<int>? ColumnIndexes = null,
    FinancialReportHighlightKind Kind = FinancialReportHighlightKind.Difference);
public sealed record FinancialReportExportColumn(
    string Header,
    FinancialReportCellFormat Format = FinancialReportCellFormat.Text,
    double WidthWeight = 1);
/// <summary>
/// Nothing here checks that each row's length matches Columns.Count or that highlight row indexes
/// fall within Rows.
/// </summary>
public sealed record FinancialReportExportSection(
    string Name,
    IReadOnlyList<FinancialReportExportColumn> Columns,
    IReadOnlyList<IReadOnlyList<object?>> Rows,
    string? Presentation = null,
    IReadOnlyList<FinancialReportExportHighlight>? Highlights = null);
/// <summary>
/// Both page and Excel flags default to false.
/// </summary>
public sealed record FinancialReportExportDocument(
    string Title,
    string Subtitle,
    IReadOnlyList<FinancialReportExportSection> Sections,
    bool StartEachSectionOnNewPage = false,
    bool CombineExcelSections = false);
