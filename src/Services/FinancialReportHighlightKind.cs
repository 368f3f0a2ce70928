/*
 * Report highlight kinds: a difference or a missing value.
 */
namespace CharitySync.Services;

public enum FinancialReportHighlightKind
{
    Difference = 0,
    Missing = 1,
}
