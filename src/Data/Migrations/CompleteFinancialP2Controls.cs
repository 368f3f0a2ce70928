/*
 * Reverts a schema change by dropping the bank statement import session and expense transaction
 * tables, the link from budget expenses to expense transactions, and the reopen tracking columns
 * on bank statement cycles.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations
{
    /// <inheritdoc />
    public partial class CompleteFinancialP2Controls : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "BankStatementImportSessions");

            migrationBuilder.DropTable(
                name: "ExpenseTransactions");

            // The index is removed before its column so that no index still refers to
            // ExpenseTransactionId when that column is dropped.
            migrationBuilder.DropIndex(
                name: "IX_BudgetExpenses_ExpenseTransactionId",
                table: "BudgetExpenses");

            migrationBuilder.DropColumn(
                name: "ExpenseTransactionId",
                table: "BudgetExpenses");

            // These four columns hold who reopened a statement cycle, when, why and how often.
            migrationBuilder.DropColumn(
                name: "ReopenCount",
                table: "BankStatementCycles");

            migrationBuilder.DropColumn(
                name: "ReopenReason",
                table: "BankStatementCycles");

            migrationBuilder.DropColumn(
                name: "ReopenedAtUtc",
                table: "BankStatementCycles");

            migrationBuilder.DropColumn(
                name: "ReopenedByMemberId",
                table: "BankStatementCycles");
        }
    }
}
