/*
 * Plain data shapes for a treasurer report: month choices, income activity, receipt rows,
 * special-fund rows, budget comparisons, balance summaries and monthly bank balances. Totals and
 * ending balances are computed on each read from the stored amounts, so they track the current
 * inputs. TreasurerSpecialFundRow has settable amounts, so callers can fill or accumulate them
 * after creating the row.
 */
namespace CharitySync.ViewModels;

public sealed record TreasurerMonthOption(int Month, string Name)
{
    /// <summary>
    /// Returning Name lets a list control that displays items by ToString show the month name
    /// rather than the record's default text.
    /// </summary>
    public override string ToString() => Name;
}

public sealed record TreasurerIncomeActivity(
    DateTime DonationDate,
    decimal Amount,
    string FundName,
    string PaymentMethod,
    string? IncomeType = null);

public sealed class TreasurerReceiptRow
{
    public DateTime SortDate { get; init; }

    public string Description { get; init; } = string.Empty;

    public bool IsDigital { get; init; }

    public decimal CurrentAmount { get; init; }

    public decimal BenevolentAmount { get; init; }

    public string DesignatedDescription { get; init; } = string.Empty;

    public decimal DesignatedAmount { get; init; }

    public string Note { get; init; } = string.Empty;

    public decimal CurrentAndBenevolentTotal => CurrentAmount + BenevolentAmount;

    /// <summary>
    /// For example, current 100, benevolent 20 and designated 30 give CurrentAndBenevolentTotal 120
    /// and GrandTotal 150.
    /// </summary>
    public decimal GrandTotal => CurrentAndBenevolentTotal + DesignatedAmount;
}

public sealed class TreasurerSpecialFundRow
{
    public string FundName { get; init; } = string.Empty;

    public decimal BeginningBalance { get; set; }

    public decimal Received { get; set; }

    public decimal TransferOrAdjustment { get; set; }

    public decimal Disbursed { get; set; }

    /// <summary>
    /// Transfers are added with their sign, so a beginning balance of 500, receipts of 100, a
    /// transfer of -50 and disbursements of 80 end at 470.
    /// </summary>
    public decimal EndingBalance => BeginningBalance + Received + TransferOrAdjustment - Disbursed;

    /// <summary>
    /// Checks the four inputs rather than EndingBalance, so a fund that received and disbursed the
    /// same amount still counts as active.
    /// </summary>
    public bool HasActivity =>
        BeginningBalance != decimal.Zero ||
        Received != decimal.Zero ||
        TransferOrAdjustment != decimal.Zero ||
        Disbursed != decimal.Zero;
}

public sealed record TreasurerBudgetComparisonRow(string Metric, decimal CurrentAmount, decimal BenevolentAmount);

public sealed class TreasurerBalanceSummaryRow
{
    public string FundClass { get; init; } = string.Empty;

    public decimal BeginningBalance { get; init; }

    public decimal Receipts { get; init; }

    public decimal TransferOrAdjustment { get; init; }

    public decimal Expenses { get; init; }

    public decimal EndingBalance => BeginningBalance + Receipts + TransferOrAdjustment - Expenses;
}

public sealed class TreasurerBankBalanceRow
{
    public string AccountName { get; init; } = string.Empty;

    public decimal Jan => Months[0];

    public decimal Feb => Months[1];

    public decimal Mar => Months[2];

    public decimal Apr => Months[3];

    public decimal May => Months[4];

    public decimal Jun => Months[5];

    public decimal Jul => Months[6];

    public decimal Aug => Months[7];

    public decimal Sep => Months[8];

    public decimal Oct => Months[9];

    public decimal Nov => Months[10];

    public decimal Dec => Months[11];

    /// <summary>
    /// Fixed at twelve slots, index 0 for January through 11 for December. The array reference
    /// cannot be replaced, but its elements can be written.
    /// </summary>
    public decimal[] Months { get; } = new decimal[12];
}

public class RevenueSummaryRow { public string Category { get; set; } = string.Empty; public decimal Period { get; set; } public decimal Ytd { get; set; } }
public class ExpenseSummaryRow2 { public string Category { get; set; } = string.Empty; public decimal Period { get; set; } public decimal Ytd { get; set; } }
public class FundTotalRow { public string Fund { get; set; } = string.Empty; public decimal Total { get; set; } }
