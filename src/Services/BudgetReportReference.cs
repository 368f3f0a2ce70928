/*
 * Describes a named reference budget for one organisation and year, whose rows may leave amounts
 * empty.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

/// <summary>
/// Each row pairs a category with its reference category.
/// </summary>
public sealed record BudgetReportReference(
    string OrganizationId,
    int Year,
    string Name,
    IReadOnlyList<BudgetReferenceRow> Rows);

/// <summary>
/// One line in a comparative budget report.
/// </summary>
public sealed record BudgetReferenceRow(
    string Category,
    string ReferenceCategory,
    decimal? AnnualBudget,
    IReadOnlyList<decimal?> Months);
