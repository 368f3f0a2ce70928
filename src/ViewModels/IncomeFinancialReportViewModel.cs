/*
 * Defines the row and record types the income report binds to: detailed income rows, per-period
 * summary rows, and a rotated summary in which each period row holds one amount cell per column
 * key. The rotated types only format the data they are given.
 */
using CharitySync.Helpers;
using CharitySync.Services;

namespace CharitySync.ViewModels;

/// <summary>
/// One detailed row on the Income list: a donation, or any other income.
/// </summary>
public sealed class IncomeReportDonationRow
{
    public string IncomeId { get; init; } = string.Empty;
    public string? SplitGroupId { get; init; }
    public string Donor { get; init; } = string.Empty;
    public string DonorType { get; init; } = string.Empty;
    public string IncomeType { get; init; } = string.Empty;
    public string Fund { get; init; } = string.Empty;
    public DateTime DonationDate { get; init; }
    public string PaymentMethod { get; init; } = string.Empty;
    public string TransactionId { get; init; } = string.Empty;
    public bool IsDonation { get; init; }
    public bool Restriction { get; init; }
    public decimal Amount { get; init; }
    public string Notes { get; init; } = string.Empty;
}

/// <summary>
/// One per-period row on the Income summary: a month or a week, with the
/// attendance, entry count and total for that period.
/// </summary>
public sealed class IncomeReportSummaryRow
{
    public string IncomeType { get; init; } = string.Empty;
    public string Fund { get; init; } = string.Empty;
    public DateTime PeriodStart { get; init; }
    public DateTime PeriodEnd { get; init; }
    public bool IsWeekly { get; init; }
    public int Attendance { get; init; }
    public int EntryCount { get; init; }
    public decimal Total { get; init; }

    /// <summary>
    /// Weekly rows show both ends as month and day, with the end's year; monthly rows show the full
    /// month name and year.
    /// </summary>
    public string Period => IsWeekly ? $"{PeriodStart:MMM d} – {PeriodEnd:MMM d, yyyy}" : PeriodStart.ToString("MMMM yyyy");
}

public sealed record IncomeReportRotatedColumn(string Key, string Header);

/// <summary>
/// ColumnKey ties a cell to the IncomeReportRotatedColumn with the same Key.
/// </summary>
public sealed record IncomeReportRotatedCell(string ColumnKey, decimal Amount);

public sealed record IncomeReportRotatedSummary(
    IReadOnlyList<IncomeReportRotatedColumn> Columns,
    IReadOnlyList<IncomeReportRotatedRow> Rows,
    IncomeReportRotatedRow TotalRow,
    bool HasOtherUnrestrictedIncome);

public sealed class IncomeReportRotatedRow
{
    public DateTime PeriodStart { get; init; }
    public DateTime PeriodEnd { get; init; }
    public bool IsWeekly { get; init; }
    public bool IsDigital { get; init; }
    public bool IsTotal { get; init; }
    public int Attendance { get; init; }
    public int AttendancePeriodCount { get; init; }

    /// <summary>
    /// Average per counted period, or 0 when no periods were counted; Attendance 250 over 4 periods
    /// gives 62.5.
    /// </summary>
    public decimal AttendanceAverage =>
        AttendancePeriodCount == 0 ? 0m : (decimal)Attendance / AttendancePeriodCount;

    /// <summary>
    /// The total row shows sum and average, as in 250 ~ 62.5 with at most one decimal; digital rows
    /// show a dash, and other rows show the count.
    /// </summary>
    public string AttendanceDisplay => IsTotal
        ? $"{Attendance:N0} ~ {AttendanceAverage:0.#}"
        : (IsDigital ? "—" : Attendance.ToString("N0"));

    public IReadOnlyList<IncomeReportRotatedCell> Cells { get; init; } = [];

    /// <summary>
    /// Label precedence is total, then digital, then weekly range, then month name.
    /// </summary>
    public string Period => IsTotal
        ? "Totals"
        : (IsDigital
            ? $"Digital – {PeriodStart:MMMM yyyy}"
            : (IsWeekly
                ? $"{PeriodStart:MMM d} – {PeriodEnd:MMM d, yyyy}"
                : PeriodStart.ToString("MMMM yyyy")));
}
