/*
 * Builds two printable exports for the financial reports view model: the detailed treasurer report
 * and the check register. It also condenses the treasurer report into the short sections kept in
 * TreasurerSections. RefreshTreasurerSections first calls BuildDetailedTreasurerExportDocument. It
 * then reduces each of that document's sections by position and stores the result under a fixed
 * key. Both builders read the Treasurer* and CheckRegister* values already held by the class,
 * together with the selected year and month, so they reflect whatever those hold when called.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text.Json;
using CharitySync.Data.Entities;
using CharitySync.Messages;
using CharitySync.Services;
using CharitySync.Views.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using System.Windows.Input;

namespace CharitySync.ViewModels;


public partial class FinancialReportsViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{


    /// <summary>
    /// Balance before the first register row. BuildRegisterExportDocument puts it in the Balance
    /// column of the register's opening row. SetProperty stores the value and raises
    /// PropertyChanged only when it differs from the current one.
    /// </summary>
    public decimal CheckRegisterStartingBalance
    {
        get => field;
        set => SetProperty(ref field, value);
    }

    /// <summary>
    /// Period deposit total shown in the register's closing totals row. It is not recomputed here
    /// from the register rows.
    /// </summary>
    public decimal CheckRegisterPeriodDeposits
    {
        get => field;
        set => SetProperty(ref field, value);
    }

    /// <summary>
    /// Period withdrawal total shown in the register's closing totals row, beside the deposit
    /// total.
    /// </summary>
    public decimal CheckRegisterPeriodWithdrawals
    {
        get => field;
        set => SetProperty(ref field, value);
    }

    /// <summary>
    /// Shown as the Balance of the register's closing row. Nothing here checks that it equals the
    /// starting balance plus deposits minus withdrawals.
    /// </summary>
    public decimal CheckRegisterEndingBalance
    {
        get => field;
        set => SetProperty(ref field, value);
    }
    /// <summary>
    /// Condenses the detailed treasurer document into one keyed summary per section. Keys are
    /// matched to sections purely by position, so the order of keys must follow the section order
    /// produced by BuildDetailedTreasurerExportDocument.
    /// </summary>
    internal void RefreshTreasurerSections()
    {
        var document = BuildDetailedTreasurerExportDocument();
        string[] keys =
        [
            "Receipts", "Interest", "SpecialFunds", "CurrentMonth", "Budget", "Balances", "BankAccounts"
        ];
        // The document holds seven sections, one per key. A section at index 7 or beyond would
        // reach the throwing default arm.
        for (var index = 0; index < document.Sections.Count; index++)
        {
            var source = document.Sections[index];
            // Receipts and interest are rebuilt as single totals rows. Interest also takes the YTD
            // figure, which the detailed section lacks. Sections 2, 3 and 5 keep only their last
            // row: the special funds total, "Current Difference", and the last fund class. Budget
            // keeps its last two rows. Bank accounts show one balance per account for the selected
            // month; for example, month 3 reads Months[2].
            var section = index switch
            {
                0 => new FinancialReportExportSection(source.Name, new List<FinancialReportExportColumn>
                {
                    new("Current", FinancialReportCellFormat.Currency),
                    new("Benevolent", FinancialReportCellFormat.Currency),
                    new("Designated / special", FinancialReportCellFormat.Currency),
                    new("Total receipts", FinancialReportCellFormat.Currency)
                }, new List<IReadOnlyList<object?>>
                {
                    ExportRow(TreasurerReceiptRows.Sum(row => row.CurrentAmount), TreasurerReceiptRows.Sum(row => row.BenevolentAmount),
                        TreasurerReceiptRows.Sum(row => row.DesignatedAmount), TreasurerReceiptRows.Sum(row => row.GrandTotal))
                }),
                1 => new FinancialReportExportSection(source.Name, new List<FinancialReportExportColumn>
                {
                    new("Period interest", FinancialReportCellFormat.Currency),
                    new("YTD interest", FinancialReportCellFormat.Currency)
                }, new List<IReadOnlyList<object?>>
                {
                    ExportRow(TreasurerInterestRows.Sum(row => row.PeriodInterest), TreasurerInterestRows.Sum(row => row.YtdInterest))
                }),
                2 => source with { Rows = source.Rows.TakeLast(1).ToList() },
                3 => source with { Rows = source.Rows.TakeLast(1).ToList() },
                4 => source with { Rows = source.Rows.TakeLast(2).ToList() },
                5 => source with { Rows = source.Rows.TakeLast(1).ToList() },
                6 => new FinancialReportExportSection(source.Name, new List<FinancialReportExportColumn>
                {
                    new("Account", FinancialReportCellFormat.Text, 2),
                    new("Balance " + TreasurerPeriodEndDisplay, FinancialReportCellFormat.Currency)
                }, TreasurerBankBalanceRows.Select(row => ExportRow(row.AccountName, row.Months[SelectedReportMonth - 1])).ToList()),
                _ => throw new InvalidOperationException("Unknown treasurer report section.")
            };
            // Looking the entry up by key means repeated refreshes update the existing entry in
            // place. Without it, each refresh would append duplicate sections.
            var existing = TreasurerSections.FirstOrDefault(section => section.Key == keys[index]);
            if (existing is null)
            {
                // A new entry keeps both the full source section and its condensed form.
                TreasurerSections.Add(new TreasurerReportSection(keys[index], source, section));
            }
            else
            {
                // An existing entry receives the newly built full section and condensed section
                // through Update.
                existing.Update(source, section);
            }
        }
    }
    /// <summary>
    /// Section order here is significant. RefreshTreasurerSections identifies each section only by
    /// its index.
    /// </summary>
    private FinancialReportExportDocument BuildDetailedTreasurerExportDocument()
    {
        // The month name comes from SelectedYear and SelectedReportMonth. The DateTime constructor
        // throws if the month is outside 1–12.
        var monthSummary = new List<IReadOnlyList<object?>>
        {
            ExportRow($"{new DateTime(SelectedYear, SelectedReportMonth, 1):MMMM} Current Expenses",
                      TreasurerCurrentExpenses),
            ExportRow($"{new DateTime(SelectedYear, SelectedReportMonth, 1):MMMM} Current Receipts",
                      TreasurerCurrentReceipts)
        };
        // Net = total − reimbursed portion.
        if (TreasurerCurrentReimbursements != 0)
        {
            // These three net rows appear only when reimbursements are nonzero. For example, with
            // expenses 5,000, receipts 7,000 and reimbursements 400, the net rows show 4,600 and
            // 6,600.
            monthSummary.Add(ExportRow("Expense reimbursements already included in receipts",
                                        TreasurerCurrentReimbursements));
            monthSummary.Add(ExportRow("Expenses less reimbursements (net presentation)",
                                        TreasurerCurrentExpenses - TreasurerCurrentReimbursements));
            monthSummary.Add(ExportRow("Receipts excluding reimbursements (net presentation)",
                                        TreasurerCurrentReceipts - TreasurerCurrentReimbursements));
        }
        // "Current Difference" is always added last. It is the row the condensed current-month
        // summary keeps.
        monthSummary.Add(ExportRow("Current Difference",
                                   TreasurerCurrentDifference));

        // Values are listed in the same order as the eight Receipts columns below. Reordering
        // either side misaligns the cells.
        var receiptRows = TreasurerReceiptRows.Select(row => ExportRow(
            row.Description, row.CurrentAmount, row.BenevolentAmount,
            row.CurrentAndBenevolentTotal, row.DesignatedDescription,
            row.DesignatedAmount, row.GrandTotal, row.Note)).ToList();
        // The totals row leaves the two text-only columns null: designated description and note.
        receiptRows.Add(ExportRow("TOTAL RECEIPTS", TreasurerReceiptRows.Sum(row => row.CurrentAmount),
            TreasurerReceiptRows.Sum(row => row.BenevolentAmount),
            TreasurerReceiptRows.Sum(row => row.CurrentAndBenevolentTotal), null,
            TreasurerReceiptRows.Sum(row => row.DesignatedAmount),
            TreasurerReceiptRows.Sum(row => row.GrandTotal), null));

        // Each section pairs its column list with rows of matching length. Column widths use the
        // optional third argument, and columns without it take the default width.
        var sections = new List<FinancialReportExportSection>
        {
            new("Receipts", new List<FinancialReportExportColumn>
            {
                new("Description", FinancialReportCellFormat.Text, 2.3),
                new("Current", FinancialReportCellFormat.Currency),
                new("Benevolent", FinancialReportCellFormat.Currency),
                new("Current + Benevolent", FinancialReportCellFormat.Currency, 1.15),
                new("Designated / special", FinancialReportCellFormat.Text, 1.5),
                new("Special total", FinancialReportCellFormat.Currency),
                new("Grand total", FinancialReportCellFormat.Currency),
                new("Note", FinancialReportCellFormat.Text, 1.5)
            }, receiptRows),
            new("Interest received", new List<FinancialReportExportColumn>
            {
                new("Account", FinancialReportCellFormat.Text, 1.5),
                new("Bank", FinancialReportCellFormat.Text, 1.2),
                new("Type", FinancialReportCellFormat.Text),
                new("Interest", FinancialReportCellFormat.Currency),
                new("Statement balance", FinancialReportCellFormat.Currency)
            }, TreasurerInterestRows.Select(row => ExportRow(row.AccountName, row.BankName, row.AccountType,
                row.PeriodInterest, row.PeriodStatementTotal)).Append(
                ExportRow("TOTAL INTEREST", null, null,
                    TreasurerInterestRows.Sum(row => row.PeriodInterest), null)).ToList()),
            new("Special funds balances", new List<FinancialReportExportColumn>
            {
                new("Fund", FinancialReportCellFormat.Text, 2),
                new("Balance " + TreasurerBeginningDateDisplay, FinancialReportCellFormat.Currency),
                new("Received", FinancialReportCellFormat.Currency),
                new("Transfer / adjustment", FinancialReportCellFormat.Currency),
                new("Disbursed", FinancialReportCellFormat.Currency),
                new("Balance " + TreasurerPeriodEndDisplay, FinancialReportCellFormat.Currency)
            }, TreasurerSpecialFundRows.Select(row => ExportRow(row.FundName, row.BeginningBalance, row.Received,
                row.TransferOrAdjustment, row.Disbursed, row.EndingBalance)).Append(
                ExportRow("SPECIAL FUNDS TOTAL", TreasurerSpecialFundRows.Sum(row => row.BeginningBalance),
                    TreasurerSpecialFundRows.Sum(row => row.Received), TreasurerSpecialFundRows.Sum(row => row.TransferOrAdjustment),
                    TreasurerSpecialFundRows.Sum(row => row.Disbursed), TreasurerSpecialFundRows.Sum(row => row.EndingBalance))).ToList()),
            new("Current month", new List<FinancialReportExportColumn>
            {
                new("Metric", FinancialReportCellFormat.Text, 2),
                new("Amount", FinancialReportCellFormat.Currency)
            }, monthSummary),
            new($"Comparison of receipts to {SelectedYear} budget and expenses",
                new List<FinancialReportExportColumn>
                {
                    new("Metric", FinancialReportCellFormat.Text, 2.2),
                    new("Current", FinancialReportCellFormat.Currency),
                    new("Benevolent", FinancialReportCellFormat.Currency)
                }, TreasurerBudgetComparisonRows.Select(row => ExportRow(row.Metric, row.CurrentAmount,
                    row.BenevolentAmount)).ToList()),
            new($"{new DateTime(SelectedYear, SelectedReportMonth, 1):MMMM yyyy} summary",
                new List<FinancialReportExportColumn>
                {
                    new("Fund class", FinancialReportCellFormat.Text, 1.5),
                    new("Beginning", FinancialReportCellFormat.Currency),
                    new("Receipts", FinancialReportCellFormat.Currency),
                    new("Transfer / adjustment", FinancialReportCellFormat.Currency),
                    new("Expenses", FinancialReportCellFormat.Currency),
                    new("Ending", FinancialReportCellFormat.Currency)
                }, TreasurerBalanceSummaryRows.Select(row => ExportRow(row.FundClass, row.BeginningBalance,
                    row.Receipts, row.TransferOrAdjustment, row.Expenses,
                    row.EndingBalance)).ToList()),
            new($"Bank account balances {SelectedYear}", new[]
                {
                    new FinancialReportExportColumn("Account", FinancialReportCellFormat.Text, 1.7)
                }
                .Concat(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedMonthNames
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Select(name => new FinancialReportExportColumn(name, FinancialReportCellFormat.Currency))).ToList(),
                TreasurerBankBalanceRows.Select(row => ExportRow(new object?[] { row.AccountName }.Concat(row.Months.Cast<object?>()).ToArray())).ToList())
        };

        // The subtitle joins the period end, the report basis and the data note, separated by
        // vertical bars.
        return new FinancialReportExportDocument(TreasurerReportTitle,
            $"Through {TreasurerPeriodEndDisplay} | {ReportBasisDescription} | {TreasurerDataNote}", sections);
    }
    /// <summary>
    /// Produces a single "Register" section. It places the starting balance before the register
    /// rows and a totals row after them.
    /// </summary>
    private FinancialReportExportDocument BuildRegisterExportDocument()
    {
        // Date, Description, Deposit, Withdrawal and Balance. This is the order every register row
        // below follows.
        var columns = new[]
        {
            new FinancialReportExportColumn("Date", FinancialReportCellFormat.Date),
            new FinancialReportExportColumn("Description", FinancialReportCellFormat.Text, 2.2),
            new FinancialReportExportColumn("Deposit", FinancialReportCellFormat.Currency),
            new FinancialReportExportColumn("Withdrawal", FinancialReportCellFormat.Currency),
            new FinancialReportExportColumn("Balance", FinancialReportCellFormat.Currency)
        };
        // Each row carries the running balance already stored on it. Nothing is summed here.
        var rows = CheckRegisterRows.Select(row => ExportRow(row.Date, row.Description, row.Deposit,
            row.Withdrawal, row.RunningBalance)).ToList();
        // The opening row is inserted at index 0 after mapping, so it lands above every register
        // row. Only its Balance cell is filled.
        rows.Insert(0, ExportRow((DateTime?)null, "Starting balance", null, null, CheckRegisterStartingBalance));
        // The closing row reuses the Deposit and Withdrawal columns for period totals and the
        // Balance column for the ending balance.
        rows.Add(ExportRow((DateTime?)null, "Totals / ending balance", CheckRegisterPeriodDeposits,
            CheckRegisterPeriodWithdrawals, CheckRegisterEndingBalance));
        var title = "Check Register";
        // The subtitle falls back to "All accounts" when no bank account is selected. The date
        // range is formatted as abbreviated month, day and year.
        return new FinancialReportExportDocument(title,
            $"{StartDate:MMM d, yyyy} – {EndDate:MMM d, yyyy} | Account: {SelectedBankAccount?.AccountName ?? "All accounts"} | {ReportBasisDescription}",
            new[] { new FinancialReportExportSection("Register", columns, rows) });
    }
}
