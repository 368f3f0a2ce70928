/*
 * Imports a reference budget schedule from CSV and compares it with the app's per-category monthly
 * budget and actual figures, producing export documents whose cells are highlighted where the two
 * differ or where reference amounts are blank. ParseCsv turns the CSV into a
 * BudgetReportReference, and Compare matches app and reference rows by category name, ignoring
 * case, and gives each a review status. The Build*Document methods then lay out sections whose
 * highlights address cells by row index and column position, so each highlight's column numbers
 * must match that section's column list. The class holds no mutable state, and every comparison
 * needs a period of whole calendar months within the reference's year.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace CharitySync.Services;

public static class BudgetComparisonReportService
{
    /// <summary>
    /// Index 0 is January, so month number m is at index m - 1. The same labels become template and
    /// report column headings and are matched case-insensitively against imported CSV headings.
    /// </summary>
    private static readonly string[] MonthNames =
        ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"];
    /// <summary>
    /// Appended to the filter line of every document that carries comparison highlights, so readers
    /// can tell the two highlight kinds apart.
    /// </summary>
    private const string HighlightLegend = "Yellow marks differing amounts. Orange marks missing categories or reference amounts.";

    /// <summary>
    /// Validates the inputs, finds the header row, checks the required columns and then turns each
    /// data row into a BudgetReferenceRow. Any problem throws ArgumentException with a message
    /// meant for the user, and no partial result is returned.
    /// </summary>
    public static BudgetReportReference ParseCsv(string csv, string organizationId, int year, string name)
    {
        // The upper bound of 9998 leaves room for year + 1 to remain a valid DateTime year.
        if (string.IsNullOrWhiteSpace(organizationId) || year is < 1900 or > 9998)
        {
            throw new ArgumentException("Choose an organization and budget year before importing a comparison.");
        }

        // A blank CSV is rejected here, before parsing, and so is text longer than 2,000,000
        // characters.
        if (string.IsNullOrWhiteSpace(csv) || csv.Length > 2_000_000)
        {
            throw new ArgumentException("Choose a comparison CSV with fewer than 2 million characters.");
        }

        // ReadCsv already drops rows whose cells are all blank, so blank spacer lines never count
        // toward the row limits below.
        var rows = ReadCsv(csv);
        // The header row is the first row that has both a "Category" cell and an "Annual budget"
        // cell. A leading byte order mark is stripped from the Category cell, because a
        // spreadsheet may save one at the very start of the file.
        var headerIndex = rows.FindIndex(row => row.Any(cell => cell.Trim().TrimStart('\uFEFF')
            .Equals("Category", StringComparison.OrdinalIgnoreCase))
            && row.Any(cell => cell.Trim().Equals("Annual budget", StringComparison.OrdinalIgnoreCase)));
        // Only the first ten rows, indexes 0 to 9, may hold the header. Title lines above it are
        // allowed, but a header found further down is rejected.
        if (headerIndex is < 0 or > 9)
        {
            throw new ArgumentException("Use the comparison template with Category, Annual budget, and Jan through Dec columns.");
        }
        // Rows above the header are discarded, so rows[0] is the header from here on and data
        // starts at index 1.
        rows = rows.Skip(headerIndex).ToList();
        // One header plus 1 to 500 category rows gives between 2 and 501 rows.
        if (rows.Count < 2 || rows.Count > 501)
        {
            throw new ArgumentException("The comparison CSV must contain a header and between 1 and 500 category rows.");
        }

        // Every heading is trimmed and stripped of a byte order mark, so the index lookups below
        // compare clean text.
        var headers = rows[0].Select(value => value.Trim().TrimStart('\uFEFF')).ToArray();
        // Duplicate headings are rejected because FindIndex would silently use the first match.
        // For example, both "Jan" and "JAN" count as the same heading.
        if (headers.Distinct(StringComparer.OrdinalIgnoreCase).Count() != headers.Length)
        {
            throw new ArgumentException("The comparison CSV contains duplicate column headings.");
        }

        var category = Array.FindIndex(headers, value => value.Equals("Category", StringComparison.OrdinalIgnoreCase));
        var total = Array.FindIndex(headers, value => value.Equals("Annual budget", StringComparison.OrdinalIgnoreCase));
        // The Reference category column is optional and stays -1 when it is absent. Category,
        // Annual budget and all twelve month columns are required.
        var reference = Array.FindIndex(headers, value => value.Equals("Reference category", StringComparison.OrdinalIgnoreCase));
        var months = MonthNames.Select(month => Array.FindIndex(headers, value => value.Equals(month, StringComparison.OrdinalIgnoreCase))).ToArray();
        if (category < 0 || total < 0 || months.Any(column => column < 0))
        {
            throw new ArgumentException("Use the comparison template with Category, Annual budget, and Jan through Dec columns.");
        }

        var parsed = new List<BudgetReferenceRow>();
        var categories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Row numbers in error messages are index + 1, counted from the header row as row 1, so
        // the first data row is reported as row 2.
        for (var index = 1; index < rows.Count; index++)
        {
            var cells = rows[index];
            // Every row must have exactly as many cells as the header. Ragged rows throw instead
            // of being padded.
            if (cells.Count != headers.Length)
            {
                throw new ArgumentException($"Comparison row {index + 1} has a different number of columns from its header.");
            }

            var rowCategory = cells[category].Trim();
            // The category is checked for length first, then added to a case-insensitive set, so
            // "Rent" and "rent" on two rows fail as duplicates.
            if (rowCategory.Length is < 1 or > 160 || !categories.Add(rowCategory))
            {
                throw new ArgumentException($"Comparison row {index + 1} needs a unique category name of up to 160 characters.");
            }
            // Summary rows are refused because Compare and the document builders calculate their
            // own totals. Importing one would count its amounts twice.
            if (new[] { "TOTAL", "CURRENT TOTALS", "TOTAL BUDGET" }.Contains(rowCategory, StringComparer.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Remove summary total rows from the comparison CSV. The report calculates totals from its category rows.");
            }

            // Without a Reference category column, the reference label is the category itself. A
            // blank label in that column also falls back to the category below.
            var sourceName = reference < 0 ? rowCategory : cells[reference].Trim();
            if (sourceName.Length > 160)
            {
                throw new ArgumentException($"The reference category on row {index + 1} is too long.");
            }
            // ReadAmount returns null for a blank cell, and null is kept separate from 0
            // throughout the comparisons, where it means a missing amount.
            parsed.Add(new BudgetReferenceRow(
                rowCategory,
                string.IsNullOrWhiteSpace(sourceName) ? rowCategory : sourceName,
                ReadAmount(cells[total], index + 1),
                months.Select(column => ReadAmount(cells[column], index + 1)).ToArray()));
        }

        // Only the file-name part of name is stored, so any directory part is dropped before the
        // name appears in report headings.
        return new BudgetReportReference(organizationId, year, Path.GetFileName(name), parsed);
    }

    /// <summary>
    /// Builds a worksheet with one row per app category and the same headings ParseCsv requires, so
    /// that saving it as CSV gives a file the importer accepts.
    /// </summary>
    public static FinancialReportExportDocument BuildTemplateDocument(
        IEnumerable<BudgetComparisonAppRow> appRows,
        int year)
    {
        var columns = new List<FinancialReportExportColumn>
        {
            new("Category", FinancialReportCellFormat.Text, 1.8),
            new("Reference category", FinancialReportCellFormat.Text, 1.8),
            new("Annual budget", FinancialReportCellFormat.Currency)
        };
        columns.AddRange(MonthNames.Select(month => new FinancialReportExportColumn(month, FinancialReportCellFormat.Currency)));
        // Rows are sorted by category with the current culture, ignoring case. Each row repeats
        // the category as its reference label, carries the app's annual budget and leaves all
        // twelve month cells empty for the user to fill in.
        var rows = appRows
            .OrderBy(row => row.Category, StringComparer.CurrentCultureIgnoreCase)
            .Select(row => (IReadOnlyList<object>)Enumerable.Concat<object>([row.Category, row.Category, row.AnnualBudget], Enumerable.Repeat<object?>(null, 12)).ToArray())
            .ToArray();
        return new FinancialReportExportDocument(
            "Budget Comparison Template",
            $"Budget year {year} | Enter the reference schedule's amounts. " +
            "Keep Category as the app category and use Reference category for the source label. " +
            "Enter 0 for a confirmed zero. Save this worksheet as CSV before importing it.",
            [new FinancialReportExportSection("Reference figures", columns, rows)]);
    }

    /// <summary>
    /// Validates the period and both inputs, then returns one row for each category found in either
    /// source, sorted by name.
    /// </summary>
    public static IReadOnlyList<BudgetComparisonRow> Compare(
        IReadOnlyList<BudgetComparisonAppRow> appRows,
        BudgetReportReference reference,
        DateTime start,
        DateTime end)
    {
        ValidatePeriod(reference, start, end);
        ValidateAppRows(appRows);
        // ToDictionary throws on duplicate keys. ValidateAppRows guards the app rows, and ParseCsv
        // keeps reference categories unique.
        var appByCategory = appRows.ToDictionary(row => row.Category, StringComparer.OrdinalIgnoreCase);
        var referenceByCategory = reference.Rows.ToDictionary(row => row.Category, StringComparer.OrdinalIgnoreCase);
        // Union with the same comparer yields the app's spelling first, so when "Rent" and "RENT"
        // both exist the row shows the app's spelling.
        return appByCategory.Keys.Union(referenceByCategory.Keys, StringComparer.OrdinalIgnoreCase)
            .OrderBy(category => category, StringComparer.CurrentCultureIgnoreCase)
            .Select(category =>
            {
                appByCategory.TryGetValue(category, out var app);
                referenceByCategory.TryGetValue(category, out var source);
                // Sums the actual amounts from the start month through the end month inclusive.
                // For March to May it skips 2 months and takes 3. A category with no app row
                // counts as 0.
                var appActual = app is null ? 0m : app.ActualMonths.Skip(start.Month - 1).Take(end.Month - start.Month + 1).Sum();
                var sourceActual = SourceTotal(source, start.Month, end.Month);
                // With no reference row the whole app amount is the difference. If any reference
                // month in the period is blank, the difference is null rather than a partial
                // figure.
                var difference = source is null ? appActual : sourceActual is null ? (decimal?)null : appActual - sourceActual.Value;
                var status = source is null
                    ? "App only"
                    : app is null
                        ? "Reference only"
                        : sourceActual is null || source.AnnualBudget is null
                            ? "Missing reference amounts"
                            : difference == 0 && source.AnnualBudget == app.AnnualBudget
                                ? "Matches"
                                : "Review";
                return new BudgetComparisonRow(
                    category,
                    source?.ReferenceCategory ?? string.Empty,
                    appActual,
                    sourceActual,
                    difference,
                    app?.AnnualBudget ?? 0m,
                    source?.AnnualBudget,
                    status);
            })
            .ToArray();
    }

    /// <summary>
    /// Lays out the app's own budget report with monthly actuals and year-to-date figures. When a
    /// reference is given, the cells are also highlighted against it.
    /// </summary>
    public static FinancialReportExportDocument BuildBudgetDocument(
        IReadOnlyList<BudgetComparisonAppRow> appRows,
        DateTime start,
        DateTime end,
        string basis,
        BudgetReportReference? reference = null)
    {
        ValidateAppRows(appRows);
        if (reference is not null)
        {
            // Compare is called only for its validation of the period and the reference, and its
            // result is discarded. A bad period therefore throws before any layout work starts.
            _ = Compare(appRows, reference, start, end);
        }

        var columns = new List<FinancialReportExportColumn>
        {
            new("Category", FinancialReportCellFormat.Text, 1.6),
            new("Selected month budget", FinancialReportCellFormat.Currency)
        };
        columns.AddRange(MonthNames.Select(month => new FinancialReportExportColumn(month, FinancialReportCellFormat.Currency)));
        // Column positions are 0 Category, 1 Selected month budget, 2 to 13 January to December,
        // 14 YTD actual, 15 YTD planned, 16 Variance, 17 Annual budget and 18 Remaining. The
        // highlight code relies on these positions.
        columns.AddRange(new[] { "YTD actual", "YTD planned", "Variance", "Annual budget", "Remaining" }
            .Select(label => new FinancialReportExportColumn(label, FinancialReportCellFormat.Currency)));
        // App rows keep their input order here, unlike the comparison documents, so a highlight's
        // row index equals the app row's index.
        var rows = appRows
            .Select(row => BudgetExportRow(row, end.Month))
            .ToList();
        var annualBudgetTotal = appRows.Sum(row => row.AnnualBudget);
        var plannedMonthTotals = Enumerable.Range(0, 12)
            .Select(month => appRows.Sum(row => row.PlannedMonths[month]))
            .ToArray();
        var actualMonthTotals = Enumerable.Range(0, 12)
            .Select(month => appRows.Sum(row => row.ActualMonths[month]))
            .ToArray();
        // The total row is built as a synthetic app row with each month summed across categories,
        // so BudgetExportRow derives its YTD and remaining figures the same way as for a category.
        // It is appended last, at index appRows.Count.
        var totalRow = new BudgetComparisonAppRow("TOTAL", annualBudgetTotal, plannedMonthTotals, actualMonthTotals);
        rows.Add(BudgetExportRow(totalRow, end.Month));
        // 17 is the Annual budget column position in the list above.
        var highlights = reference is null ? null : BuildAppHighlights(appRows, reference, start, end, 17);
        var title = "Budget Expenses Report";
        // The budget year shown is taken from the start date. With a reference, ValidatePeriod has
        // already required it to match the reference year.
        var filter = $"{start:MMM d, yyyy} – {end:MMM d, yyyy} | Budget year {start.Year} | {basis}";
        if (reference is not null)
        {
            filter += $" | Compared with {reference.Name}. {HighlightLegend}";
        }

        return new FinancialReportExportDocument(
            title,
            filter,
            [new FinancialReportExportSection("Budget expenses", columns, rows, Highlights: highlights)]);
    }

    /// <summary>
    /// Builds the full comparison in six sections: overall totals, monthly totals, side-by-side app
    /// and reference schedules, the per-category comparison and the per-category monthly
    /// differences.
    /// </summary>
    public static FinancialReportExportDocument BuildComparisonDocument(
        IReadOnlyList<BudgetComparisonAppRow> appRows,
        BudgetReportReference reference,
        DateTime start,
        DateTime end)
    {
        var comparisons = Compare(appRows, reference, start, end);
        // The reference selected-period total is null as soon as any reference row has a blank
        // month in the period. A partial sum is never shown.
        var monthlySource = reference.Rows.Select(row => SourceTotal(row, start.Month, end.Month)).ToArray();
        // Reference-only categories have an AppActual of 0, so summing all comparison rows equals
        // summing the app rows over the period.
        var appTotal = comparisons.Sum(row => row.AppActual);
        var sourceTotal = monthlySource.All(value => value is not null) ? monthlySource.Sum(value => value!.Value) : (decimal?)null;
        var referenceAnnualTotal = reference.Rows.All(row => row.AnnualBudget is not null)
            ? reference.Rows.Sum(row => row.AnnualBudget!.Value)
            : (decimal?)null;
        var totalHighlights = new List<FinancialReportExportHighlight>();
        // Columns 1 to 3 are App, Reference and App minus reference. A missing reference marks
        // only columns 2 and 3, because the app figure always exists.
        AddValueHighlights(totalHighlights, 0, appTotal, sourceTotal, [1, 2, 3], [2, 3]);
        AddValueHighlights(totalHighlights, 1, appRows.Sum(row => row.AnnualBudget), referenceAnnualTotal, [1, 2, 3], [2, 3]);
        var overall = new FinancialReportExportSection(
            "Comparison totals",
            [new("Measure", FinancialReportCellFormat.Text, 1.8), new("App", FinancialReportCellFormat.Currency), new("Reference", FinancialReportCellFormat.Currency), new("App minus reference", FinancialReportCellFormat.Currency)],
            new[]
            {
                new object?[] { "Selected-period expenses", appTotal, sourceTotal, sourceTotal is null ? null : appTotal - sourceTotal.Value },
                new object?[] { "Annual budget", appRows.Sum(row => row.AnnualBudget), referenceAnnualTotal, referenceAnnualTotal is null ? null : appRows.Sum(row => row.AnnualBudget) - referenceAnnualTotal.Value }
            },
            Highlights: totalHighlights);

        var monthlyRows = new List<IReadOnlyList<object?>>();
        var monthlyHighlights = new List<FinancialReportExportHighlight>();
        // Emits one row per month in the period, with the highlight added before the row so that
        // monthlyRows.Count is the new row's index.
        for (var month = start.Month; month <= end.Month; month++)
        {
            // For each month, the reference total counts only if every reference category has an
            // amount. One blank month cell makes that month's total null.
            var monthlyReferenceAmounts = reference.Rows.Select(row => row.Months[month - 1]).ToArray();
            var sourceMonthTotal = monthlyReferenceAmounts.All(amount => amount is not null)
                ? monthlyReferenceAmounts.Sum(amount => amount!.Value)
                : (decimal?)null;
            var actual = appRows.Sum(row => row.ActualMonths[month - 1]);
            AddValueHighlights(monthlyHighlights, monthlyRows.Count, actual, sourceMonthTotal, [1, 2, 3], [2, 3]);
            monthlyRows.Add(new object?[]
            {
                new DateTime(start.Year, month, 1).ToString("MMMM yyyy"),
                actual,
                sourceMonthTotal,
                sourceMonthTotal is null ? null : actual - sourceMonthTotal.Value
            });
        }
        // The TOTAL row uses the same figures as the first row of the totals section, and it is
        // highlighted at the index it is about to occupy.
        AddValueHighlights(monthlyHighlights, monthlyRows.Count, appTotal, sourceTotal, [1, 2, 3], [2, 3]);
        monthlyRows.Add(new object?[] { "TOTAL", appTotal, sourceTotal, sourceTotal is null ? null : appTotal - sourceTotal.Value });
        var monthly = new FinancialReportExportSection(
            "Monthly comparison",
            [new("Month", FinancialReportCellFormat.Text, 1.6), new("App actual", FinancialReportCellFormat.Currency), new("Reference actual", FinancialReportCellFormat.Currency), new("App minus reference", FinancialReportCellFormat.Currency)],
            monthlyRows,
            Highlights: monthlyHighlights);

        var categoryHighlights = new List<FinancialReportExportHighlight>();
        for (var index = 0; index < comparisons.Count; index++)
        {
            var source = comparisons[index];
            // Rows missing on one side get a single Missing highlight with no column list. Other
            // rows get value highlights on the actual columns 2 to 4 and the annual budget columns
            // 5 and 6.
            if (source.Status is "App only" or "Reference only")
            {
                categoryHighlights.Add(new FinancialReportExportHighlight(index, null, FinancialReportHighlightKind.Missing));
            }
            else
            {
                AddValueHighlights(categoryHighlights, index, source.AppActual, source.ReferenceActual, [2, 3, 4], [3, 4]);
                AddValueHighlights(categoryHighlights, index, source.AppAnnualBudget, source.ReferenceAnnualBudget, [5, 6], [6]);
            }
        }
        var categories = new FinancialReportExportSection(
            "Category comparison",
            [new("App category", FinancialReportCellFormat.Text, 1.8), new("Reference category", FinancialReportCellFormat.Text, 1.8), new("App actual", FinancialReportCellFormat.Currency), new("Reference actual", FinancialReportCellFormat.Currency), new("Difference", FinancialReportCellFormat.Currency), new("App annual budget", FinancialReportCellFormat.Currency), new("Reference annual budget", FinancialReportCellFormat.Currency), new("Review status", FinancialReportCellFormat.Text, 1.4)],
            comparisons.Select(row => (IReadOnlyList<object?>)new object?[] { row.Category, row.ReferenceCategory, row.AppActual, row.ReferenceActual, row.Difference, row.AppAnnualBudget, row.ReferenceAnnualBudget, row.Status }).ToArray(),
            Highlights: categoryHighlights);

        var appByCategory = appRows.ToDictionary(row => row.Category, StringComparer.OrdinalIgnoreCase);
        var referenceByCategory = reference.Rows.ToDictionary(row => row.Category, StringComparer.OrdinalIgnoreCase);
        var monthlyCategoryRows = new List<IReadOnlyList<object?>>();
        var monthlyCategoryHighlights = new List<FinancialReportExportHighlight>();
        // Walks the comparison rows in their sorted order and lists one row per category and
        // month, but only where something needs review.
        foreach (var comparison in comparisons)
        {
            appByCategory.TryGetValue(comparison.Category, out var app);
            referenceByCategory.TryGetValue(comparison.Category, out var source);
            for (var month = start.Month; month <= end.Month; month++)
            {
                var actual = app?.ActualMonths[month - 1] ?? 0m;
                var sourceAmount = source?.Months[month - 1];
                // A month is skipped when the app has 0 and the reference is blank or 0, or when
                // the reference has the same amount. For example, app 50 with a blank reference is
                // kept, while app 40 with reference 40 is skipped.
                if ((actual == 0m && sourceAmount is null or 0m) || source is not null && sourceAmount == actual)
                {
                    continue;
                }

                // The label variable holds the row's status. A category with no reference row
                // shows the app amount as its difference and "App only". A blank reference amount
                // shows a null difference and "Missing reference amount".
                var difference = source is null ? (decimal?)actual : sourceAmount is null ? null : actual - sourceAmount.Value;
                var category = source is null ? "App only" : sourceAmount is null ? "Missing reference amount" : "Review";
                // If the category exists on only one side, the whole row gets a Missing highlight.
                // Otherwise columns 2 to 4 are compared as in the category section.
                if (source is null || app is null)
                {
                    monthlyCategoryHighlights.Add(new FinancialReportExportHighlight(monthlyCategoryRows.Count, null, FinancialReportHighlightKind.Missing));
                }
                else
                {
                    AddValueHighlights(monthlyCategoryHighlights, monthlyCategoryRows.Count, actual, sourceAmount, [2, 3, 4], [3, 4]);
                }
                monthlyCategoryRows.Add(new object?[] { comparison.Category, new DateTime(start.Year, month, 1).ToString("MMMM yyyy"), actual, sourceAmount, difference, category });
            }
        }
        var monthlyCategories = new FinancialReportExportSection(
            "Monthly category differences",
            [new("Category", FinancialReportCellFormat.Text, 2.2), new("Month", FinancialReportCellFormat.Text, 1.3), new("App", FinancialReportCellFormat.Currency), new("Reference", FinancialReportCellFormat.Currency), new("Difference", FinancialReportCellFormat.Currency), new("Review status", FinancialReportCellFormat.Text, 1.5)],
            monthlyCategoryRows,
            Highlights: monthlyCategoryHighlights);
        // Builds the app and reference schedules together so their rows line up index for index.
        // They sit between the monthly and category sections in the output.
        var paired = BuildPairedSections(appRows, reference, comparisons, start, end);

        // The filter line states the direction of the difference (app minus reference) and the
        // highlight legend.
        return new FinancialReportExportDocument(
            "Budget Expense Comparison",
            $"{start:MMM d, yyyy} – {end:MMM d, yyyy} | Reference: {reference.Name} | App minus reference. " +
            $"App totals include all recorded funds and accounts. Blank reference amounts require review. {HighlightLegend}",
            [overall, monthly, paired.App, paired.Reference, categories, monthlyCategories]);
    }

    /// <summary>
    /// Produces only the reference schedule, showing the source labels and amounts, while still
    /// using Compare for validation and for row order.
    /// </summary>
    public static FinancialReportExportDocument BuildReferenceDocument(
        IReadOnlyList<BudgetComparisonAppRow> appRows,
        BudgetReportReference reference,
        DateTime start,
        DateTime end)
    {
        var comparisons = Compare(appRows, reference, start, end);
        var paired = BuildPairedSections(appRows, reference, comparisons, start, end);
        return new FinancialReportExportDocument(
            "Reference Budget Expenses",
            $"{start:MMM d, yyyy} – {end:MMM d, yyyy} | Source: {reference.Name}. " +
            $"Original source category labels and amounts are retained. {HighlightLegend}",
            [paired.Reference]);
    }

    /// <summary>
    /// Adds at most one highlight. A null reference marks missingColumns, a different value marks
    /// changedColumns, and equal values add nothing.
    /// </summary>
    private static void AddValueHighlights(
        List<FinancialReportExportHighlight> highlights,
        int row,
        decimal app,
        decimal? reference,
        int[] changedColumns,
        int[] missingColumns)
    {
        if (reference is null)
        {
            highlights.Add(new FinancialReportExportHighlight(row, missingColumns, FinancialReportHighlightKind.Missing));
        }
        else if (app != reference.Value)
        {
            highlights.Add(new FinancialReportExportHighlight(row, changedColumns, FinancialReportHighlightKind.Difference));
        }
    }

    /// <summary>
    /// Highlights the budget report's app rows against the reference. Categories found only in the
    /// reference have no row in that report, so they get no highlight here.
    /// </summary>
    private static List<FinancialReportExportHighlight> BuildAppHighlights(
        IReadOnlyList<BudgetComparisonAppRow> appRows,
        BudgetReportReference reference,
        DateTime start,
        DateTime end,
        int annualColumn)
    {
        var referenceByCategory = reference.Rows.ToDictionary(row => row.Category, StringComparer.OrdinalIgnoreCase);
        var highlights = new List<FinancialReportExportHighlight>();
        for (var index = 0; index < appRows.Count; index++)
        {
            // An app category with no reference row gets a Missing highlight with a null column
            // list.
            if (!referenceByCategory.TryGetValue(appRows[index].Category, out var source))
            {
                highlights.Add(new FinancialReportExportHighlight(index, null, FinancialReportHighlightKind.Missing));
            }
            else
            {
                AddCategoryValueHighlights(highlights, index, appRows[index], source, start, end, annualColumn);
            }
        }

        // The total row's index equals appRows.Count because BuildBudgetDocument appends it after
        // all category rows.
        AddTotalHighlights(highlights, appRows.Count, appRows, reference, start, end, annualColumn);
        return highlights;
    }

    /// <summary>
    /// Compares one category's months, period total and annual budget. It can add both a Difference
    /// and a Missing highlight for the same row.
    /// </summary>
    private static void AddCategoryValueHighlights(
        List<FinancialReportExportHighlight> highlights,
        int index,
        BudgetComparisonAppRow app,
        BudgetReferenceRow source,
        DateTime start,
        DateTime end,
        int annualColumn)
    {
        var changed = new List<int>();
        var missing = new List<int>();
        for (var month = start.Month; month <= end.Month; month++)
        {
            var sourceAmount = source.Months[month - 1];
            if (sourceAmount is null)
            {
                // Month m goes to column m + 1 because both layouts that call this put January at
                // column 2. For example, a blank March reference amount marks column 4.
                missing.Add(month + 1);
            }
            else if (sourceAmount != app.ActualMonths[month - 1])
            {
                changed.Add(month + 1);
            }
        }

        // Column 14 is YTD actual in the budget report and Selected-period actual in the paired
        // sections. Either way it is compared with the reference sum over the selected months.
        var sourceTotal = SourceTotal(source, start.Month, end.Month);
        if (sourceTotal is null)
        {
            missing.Add(14);
        }
        else if (sourceTotal != AppTotal(app, start.Month, end.Month))
        {
            changed.Add(14);
        }

        // annualColumn is passed in because the Annual budget column sits at 17 in the budget
        // report and at 1 in the paired sections.
        if (source.AnnualBudget is null)
        {
            missing.Add(annualColumn);
        }
        else if (source.AnnualBudget != app.AnnualBudget)
        {
            changed.Add(annualColumn);
        }

        // Changed columns are added before missing ones, and an empty list adds nothing, so a
        // fully matching row gets no highlight.
        if (changed.Count > 0)
        {
            highlights.Add(new FinancialReportExportHighlight(index, changed, FinancialReportHighlightKind.Difference));
        }

        if (missing.Count > 0)
        {
            highlights.Add(new FinancialReportExportHighlight(index, missing, FinancialReportHighlightKind.Missing));
        }
    }

    /// <summary>
    /// Does the same checks for the total row, comparing column sums. Any blank reference cell in a
    /// month, the period or the annual budget marks that total as missing instead of comparing it.
    /// </summary>
    private static void AddTotalHighlights(
        List<FinancialReportExportHighlight> highlights,
        int rowIndex,
        IReadOnlyList<BudgetComparisonAppRow> appRows,
        BudgetReportReference reference,
        DateTime start,
        DateTime end,
        int annualColumn)
    {
        var changed = new List<int>();
        var missing = new List<int>();
        for (var month = start.Month; month <= end.Month; month++)
        {
            // A month total is compared only when every reference row has that month, mirroring
            // how the monthly totals are shown as null.
            if (!reference.Rows.All(row => row.Months[month - 1] is not null))
            {
                missing.Add(month + 1);
            }
            else if (reference.Rows.Sum(row => row.Months[month - 1]!.Value) != appRows.Sum(row => row.ActualMonths[month - 1]))
            {
                changed.Add(month + 1);
            }
        }

        // The period total is missing if any reference row has a blank month in the period,
        // because SourceTotal then returns null for that row.
        var sourceValues = reference.Rows.Select(row => SourceTotal(row, start.Month, end.Month)).ToArray();
        if (!sourceValues.All(value => value is not null))
        {
            missing.Add(14);
        }
        else if (sourceValues.Sum(value => value!.Value) != appRows.Sum(row => AppTotal(row, start.Month, end.Month)))
        {
            changed.Add(14);
        }

        if (!reference.Rows.All(row => row.AnnualBudget is not null))
        {
            missing.Add(annualColumn);
        }
        else if (reference.Rows.Sum(row => row.AnnualBudget!.Value) != appRows.Sum(row => row.AnnualBudget))
        {
            changed.Add(annualColumn);
        }

        if (changed.Count > 0)
        {
            highlights.Add(new FinancialReportExportHighlight(rowIndex, changed, FinancialReportHighlightKind.Difference));
        }

        if (missing.Count > 0)
        {
            highlights.Add(new FinancialReportExportHighlight(rowIndex, missing, FinancialReportHighlightKind.Missing));
        }
    }

    /// <summary>
    /// Returns an app schedule and a reference schedule with identical columns and row order, one
    /// row per comparison row plus a TOTAL row, so that row i describes the same category in both.
    /// </summary>
    private static (FinancialReportExportSection App, FinancialReportExportSection Reference) BuildPairedSections(
        IReadOnlyList<BudgetComparisonAppRow> appRows,
        BudgetReportReference reference,
        IReadOnlyList<BudgetComparisonRow> comparisons,
        DateTime start,
        DateTime end)
    {
        var columns = new List<FinancialReportExportColumn>
        {
            new("Expense category", FinancialReportCellFormat.Text, 2),
            new("Annual budget", FinancialReportCellFormat.Currency)
        };
        columns.AddRange(MonthNames.Select(month => new FinancialReportExportColumn(month, FinancialReportCellFormat.Currency)));
        columns.Add(new FinancialReportExportColumn("Selected-period actual", FinancialReportCellFormat.Currency));
        columns.Add(new FinancialReportExportColumn("Review status", FinancialReportCellFormat.Text, 1.5));
        // These lookups repeat Compare's case-insensitive matching to recover the full monthly
        // arrays, which comparison rows do not carry.
        var appByCategory = appRows.ToDictionary(row => row.Category, StringComparer.OrdinalIgnoreCase);
        var referenceByCategory = reference.Rows.ToDictionary(row => row.Category, StringComparer.OrdinalIgnoreCase);

        var appData = new List<IReadOnlyList<object?>>();
        var referenceData = new List<IReadOnlyList<object?>>();
        var appHighlights = new List<FinancialReportExportHighlight>();
        var referenceHighlights = new List<FinancialReportExportHighlight>();
        foreach (var comparison in comparisons)
        {
            appByCategory.TryGetValue(comparison.Category, out var app);
            referenceByCategory.TryGetValue(comparison.Category, out var source);
            // appData and referenceData grow together, so this index is valid in both sections.
            var rowIndex = appData.Count;
            // The app row holds category, annual budget, all twelve actual months (or 12 nulls),
            // the selected-period sum and the status. A reference-only category is labelled "Not
            // recorded in app".
            appData.Add(Enumerable.Concat<object?>([comparison.Category, app?.AnnualBudget], app is null ? Enumerable.Repeat<object?>(null, 12) : app.ActualMonths.Cast<object?>()).Concat([app is null ? null : AppTotal(app, start.Month, end.Month), app is null ? "Not recorded in app" : comparison.Status]).ToArray());
            // The reference row uses the source's own label when it has one, keeps blank months as
            // null, and shows a null period total whenever any month in the period is blank.
            referenceData.Add(Enumerable.Concat(Enumerable.Concat<object?>([source?.ReferenceCategory ?? comparison.Category, source?.AnnualBudget], source is null ? Enumerable.Repeat<object?>(null, 12) : source.Months.Cast<object?>()), new object?[] { SourceTotal(source, start.Month, end.Month), source is null ? "Not listed in reference" : comparison.Status }).ToArray());
            // Both sections receive the same highlights, so a difference is coloured on both sides
            // of the pair.
            if (app is null || source is null)
            {
                appHighlights.Add(new FinancialReportExportHighlight(rowIndex, null, FinancialReportHighlightKind.Missing));
                referenceHighlights.Add(new FinancialReportExportHighlight(rowIndex, null, FinancialReportHighlightKind.Missing));
            }
            else
            {
                // 1 is the Annual budget position in the paired layout, where months start at
                // column 2 and the period total sits at column 14.
                AddCategoryValueHighlights(appHighlights, rowIndex, app, source, start, end, 1);
                AddCategoryValueHighlights(referenceHighlights, rowIndex, app, source, start, end, 1);
            }
        }

        var totalRowIndex = appData.Count;
        // App month totals always exist. A reference month total is null if any reference row is
        // blank for that month.
        var appMonthTotals = Enumerable.Range(0, 12).Select(month => appRows.Sum(row => row.ActualMonths[month])).ToArray();
        var referenceMonthTotals = Enumerable.Range(0, 12)
            .Select(month => reference.Rows.All(row => row.Months[month] is not null) ? reference.Rows.Sum(row => row.Months[month]!.Value) : (decimal?)null)
            .ToArray();
        var referenceAnnualTotal = reference.Rows.All(row => row.AnnualBudget is not null)
            ? reference.Rows.Sum(row => row.AnnualBudget!.Value)
            : (decimal?)null;
        // The reference selected-period total is taken from the month totals, so one null month in
        // the period makes the whole total null.
        var referenceSelectedValues = referenceMonthTotals.Skip(start.Month - 1).Take(end.Month - start.Month + 1).ToArray();
        var referenceSelectedTotal = referenceSelectedValues.All(value => value is not null)
            ? referenceSelectedValues.Sum(value => value!.Value)
            : (decimal?)null;
        // The TOTAL rows leave the status column null, and their period totals cover only the
        // selected months.
        appData.Add(Enumerable.Concat<object?>(
                Enumerable.Concat<object?>(["TOTAL", appRows.Sum(row => row.AnnualBudget)], appMonthTotals.Cast<object?>()),
                new object?[] { appMonthTotals.Skip(start.Month - 1).Take(end.Month - start.Month + 1).Sum(), null })
            .ToArray());
        referenceData.Add(Enumerable.Concat(
                Enumerable.Concat<object?>(["TOTAL", referenceAnnualTotal], referenceMonthTotals.Cast<object?>()),
                new object?[] { referenceSelectedTotal, null })
            .ToArray());
        // The total highlights go on totalRowIndex, the position of the TOTAL row just appended to
        // each section.
        AddTotalHighlights(appHighlights, totalRowIndex, appRows, reference, start, end, 1);
        AddTotalHighlights(referenceHighlights, totalRowIndex, appRows, reference, start, end, 1);

        return (
            new FinancialReportExportSection("App expenses", columns, appData, Highlights: appHighlights),
            new FinancialReportExportSection("Reference expenses", columns, referenceData, Highlights: referenceHighlights));
    }

    /// <summary>
    /// Produces the budget report row in the same column order BuildBudgetDocument declares. For
    /// example, with lastMonth 3, actuals 10, 20 and 30, planned 25 each month and an annual budget
    /// of 300, it gives YTD actual 60, planned 75, variance 15 and remaining 240.
    /// </summary>
    private static IReadOnlyList<object?> BudgetExportRow(BudgetComparisonAppRow row, int lastMonth)
    {
        // Both actual and planned stop at lastMonth.
        var actual = row.ActualMonths.Take(lastMonth).Sum();
        var planned = row.PlannedMonths.Take(lastMonth).Sum();
        return Enumerable.Concat<object?>(
                Enumerable.Concat<object?>([row.Category, row.PlannedMonths[lastMonth - 1]], row.ActualMonths.Cast<object?>()),
                new object?[]
                {
                    actual,
                    planned,
                    planned - actual,
                    row.AnnualBudget,
                    row.AnnualBudget - actual
                })
            .ToArray();
    }

    /// <summary>
    /// Returns null for an absent row or if any month in the range is blank. For example,
    /// firstMonth 3 and lastMonth 5 sums March, April and May.
    /// </summary>
    private static decimal? SourceTotal(BudgetReferenceRow? source, int firstMonth, int lastMonth)
    {
        if (source is null)
        {
            return null;
        }

        // The month range is inclusive at both ends, and callers have already checked that Months
        // has twelve entries.
        var values = source.Months.Skip(firstMonth - 1).Take(lastMonth - firstMonth + 1).ToArray();
        return values.All(amount => amount is not null) ? values.Sum(amount => amount!.Value) : null;
    }

    /// <summary>
    /// This is the app-side counterpart of SourceTotal over the same inclusive months. App amounts
    /// are never null, so it always returns a sum.
    /// </summary>
    private static decimal AppTotal(BudgetComparisonAppRow row, int firstMonth, int lastMonth)
    {
        return row.ActualMonths.Skip(firstMonth - 1).Take(lastMonth - firstMonth + 1).Sum();
    }

    /// <summary>
    /// Requires whole calendar months in one year that matches the reference, and a reference whose
    /// rows each have twelve months, which the month indexing relies on.
    /// </summary>
    private static void ValidatePeriod(BudgetReportReference reference, DateTime start, DateTime end)
    {
        // The end must fall on its month's last day. For example, March 1 to May 31 passes, while
        // March 1 to May 30 fails. Only end.Date is checked, so a time of day on the end is
        // accepted.
        if (start.Year != end.Year || start.Year != reference.Year || start > end ||
            start.Day != 1 || end.Date != new DateTime(end.Year, end.Month, DateTime.DaysInMonth(end.Year, end.Month)))
        {
            throw new ArgumentException("Compare complete calendar months within the reference year. Choose the first day of the starting month and the last day of the ending month.");
        }
        // An empty reference is rejected, so the total calculations always have at least one row
        // to sum.
        if (reference.Rows.Count == 0 || reference.Rows.Any(row => row.Months.Count != 12))
        {
            throw new ArgumentException("The reference needs categories with twelve monthly amounts.");
        }
    }

    /// <summary>
    /// Requires a non-blank category, twelve planned months and twelve actual months on every row,
    /// with names unique ignoring case, so the dictionaries and the month indexing later cannot
    /// fail.
    /// </summary>
    private static void ValidateAppRows(IReadOnlyList<BudgetComparisonAppRow> rows)
    {
        if (rows.Any(row => string.IsNullOrWhiteSpace(row.Category) || row.PlannedMonths.Count != 12 || row.ActualMonths.Count != 12) ||
            rows.Select(row => row.Category).Distinct(StringComparer.OrdinalIgnoreCase).Count() != rows.Count)
        {
            throw new ArgumentException("The app budget report contains an incomplete or duplicate category.");
        }
    }

    /// <summary>
    /// A blank cell means no amount and returns null, which the reports treat as missing. Anything
    /// else must parse or the import throws.
    /// </summary>
    private static decimal? ReadAmount(string text, int row)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        var invariantCulture = CultureInfo.GetCultureInfo("en-US");
        // Parsing with NumberStyles.Currency under en-US rules accepts forms such as "$1,250.00"
        // and "(25.00)" for negative 25. Values beyond one billion in either direction are
        // rejected.
        if (!decimal.TryParse(text, NumberStyles.Currency, invariantCulture, out var value) || Math.Abs(value) > 1_000_000_000m)
        {
            throw new ArgumentException($"Comparison row {row} contains an invalid amount. Use numbers such as 125.50, 0, or (25.00).");
        }
        // Amounts are rounded to cents with halves rounded away from zero, so 12.345 becomes 12.35
        // and -25.005 becomes -25.01.
        return decimal.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Splits the text into rows of cells with a single-pass state machine that tracks whether it
    /// is inside quotes. Separators and line breaks inside quotes stay part of the cell.
    /// </summary>
    private static List<List<string>> ReadCsv(string text)
    {
        var rows = new List<List<string>>();
        var current = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];
            if (character == '"')
            {
                // Inside quotes, a doubled quote becomes one literal quote, and both characters
                // are consumed. For example, "b ""x""" yields b "x".
                if (quoted && index + 1 < text.Length && text[index + 1] == '"')
                {
                    cell.Append('"');
                    index++;
                }
                else
                {
                    // Any other quote switches quoted mode on or off. It is not added to the cell,
                    // and text after a closing quote joins the same cell.
                    quoted = !quoted;
                }
            }
            else if (character == ',' && !quoted)
            {
                // An unquoted comma ends the current cell. An empty cell is kept as an empty
                // string so that column positions stay aligned.
                current.Add(cell.ToString());
                cell.Clear();
            }
            else if ((character is '\r' or '\n') && !quoted)
            {
                // CRLF is consumed as one line break, while a lone CR or LF also ends the row.
                if (character == '\r' && index + 1 < text.Length && text[index + 1] == '\n')
                {
                    index++;
                }
                current.Add(cell.ToString());
                cell.Clear();
                // Rows whose cells are all blank, such as ",,,", are dropped here rather than
                // reaching the column-count check.
                if (current.Any(value => !string.IsNullOrWhiteSpace(value)))
                {
                    rows.Add(current);
                }
                current = [];
            }
            else
            {
                cell.Append(character);
            }
        }
        // Reaching the end of the text still inside quotes throws, because the rest of the file
        // would otherwise merge into one cell.
        if (quoted)
        {
            throw new ArgumentException("The comparison CSV has an unclosed quotation mark.");
        }
        // The last row is added even without a trailing line break. After a trailing break it is a
        // single empty cell and is dropped as blank.
        current.Add(cell.ToString());
        if (current.Any(value => !string.IsNullOrWhiteSpace(value)))
        {
            rows.Add(current);
        }
        return rows;
    }
}
