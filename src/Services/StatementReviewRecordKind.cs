/*
 * Three record kinds for statement review: income, expense and adjustment.
 */
namespace CharitySync.Services;

public enum StatementReviewRecordKind
{
    Income = 0,
    Expense = 1,
    Adjustment = 2
}
