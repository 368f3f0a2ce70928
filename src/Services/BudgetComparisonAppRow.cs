/*
 * Holds one category row for comparing the budget with actual spending, with planned and actual
 * amounts per month.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed record BudgetComparisonAppRow(
    string Category,
    decimal AnnualBudget,
    IReadOnlyList<decimal> PlannedMonths,
    IReadOnlyList<decimal> ActualMonths);
