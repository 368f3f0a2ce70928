/*
 * How a report cell is formatted: text, integer, currency, date or integer-or-text.
 */
namespace CharitySync.Services;

public enum FinancialReportCellFormat
{
    Text = 0,
    Integer = 1,
    Currency = 2,
    Date = 3,
    IntegerOrText = 4,
}
