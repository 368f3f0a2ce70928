/*
 * Rolls back financial controls in the schema. Down drops the ExpenseVendors and
 * FinancialPeriodCloses tables, then strips the approval, submission, receipt and vendor-link
 * columns from ExpenseTransactions.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace CharitySync.Data.Migrations
{
    /// <inheritdoc />
    public partial class CompleteFinancialP3Controls : Migration
    {
        /// <summary>
        /// Runs when this migration is rolled back. Every step is destructive, so rows in the
        /// dropped tables and values in the dropped columns are gone even if the migration is later
        /// reapplied.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ExpenseVendors");

            migrationBuilder.DropTable(
                name: "FinancialPeriodCloses");

            // The nine column drops below leave ExpenseTransactions itself and its other columns
            // in place.
            migrationBuilder.DropColumn(
                name: "ApprovalNote",
                table: "ExpenseTransactions");

            migrationBuilder.DropColumn(
                name: "ApprovalStatus",
                table: "ExpenseTransactions");

            migrationBuilder.DropColumn(
                name: "ApprovedAtUtc",
                table: "ExpenseTransactions");

            migrationBuilder.DropColumn(
                name: "ApprovedByMemberId",
                table: "ExpenseTransactions");

            migrationBuilder.DropColumn(
                name: "ExpenseVendorId",
                table: "ExpenseTransactions");

            migrationBuilder.DropColumn(
                name: "ReceiptDescription",
                table: "ExpenseTransactions");

            migrationBuilder.DropColumn(
                name: "ReceiptUri",
                table: "ExpenseTransactions");

            migrationBuilder.DropColumn(
                name: "SubmittedAtUtc",
                table: "ExpenseTransactions");

            migrationBuilder.DropColumn(
                name: "SubmittedByMemberId",
                table: "ExpenseTransactions");
        }
    }
}
