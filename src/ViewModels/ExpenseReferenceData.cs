using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

/// <summary>
/// Holds the budget categories, funds, bank accounts, and default fund used when
/// recording an expense.
/// </summary>
public sealed record ExpenseReferenceData(
    IReadOnlyList<BudgetCategoryEntity> Categories,
    IReadOnlyList<FundEntity> Funds,
    IReadOnlyList<BankAccountEntity> BankAccounts,
    string DefaultFundId,
    string DefaultFundName);
