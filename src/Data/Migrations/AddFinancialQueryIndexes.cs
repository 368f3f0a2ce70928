/*
 * Replaces the single-column OrganizationId indexes on Income and BankStatementCycles with
 * composite indexes, and adds a composite index on BudgetExpenses. Up applies the change and Down
 * reverses it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddFinancialQueryIndexes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The composite index created below also starts with OrganizationId, so it can still
            // serve lookups on that column alone. That makes this single-column index redundant.
            migrationBuilder.DropIndex(
                name: "IX_Income_OrganizationId",
                table: "Income");

            migrationBuilder.DropIndex(
                name: "IX_BankStatementCycles_OrganizationId",
                table: "BankStatementCycles");

            // The exact-match columns come first and the date comes last. One index seek can then
            // find an organization's non-deleted rows and read a date range from them in order.
            migrationBuilder.CreateIndex(
                name: "IX_Income_OrganizationId_IsDeleted_DonationDate",
                table: "Income",
                columns: new[] { "OrganizationId", "IsDeleted", "DonationDate" });

            // No existing BudgetExpenses index is dropped in Up, so Down only removes this one and
            // recreates nothing for the table.
            migrationBuilder.CreateIndex(
                name: "IX_BudgetExpenses_OrganizationId_IsDeleted_BankAccountId_DateOccurred",
                table: "BudgetExpenses",
                columns: new[] { "OrganizationId", "IsDeleted", "BankAccountId", "DateOccurred" });

            migrationBuilder.CreateIndex(
                name: "IX_BankStatementCycles_OrganizationId_IsDeleted_BankAccountId_CycleDate",
                table: "BankStatementCycles",
                columns: new[] { "OrganizationId", "IsDeleted", "BankAccountId", "CycleDate" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_Income_OrganizationId_IsDeleted_DonationDate",
                table: "Income");

            migrationBuilder.DropIndex(
                name: "IX_BudgetExpenses_OrganizationId_IsDeleted_BankAccountId_DateOccurred",
                table: "BudgetExpenses");

            migrationBuilder.DropIndex(
                name: "IX_BankStatementCycles_OrganizationId_IsDeleted_BankAccountId_CycleDate",
                table: "BankStatementCycles");

            // Recreates exactly the two single-column indexes that Up dropped, which returns the
            // schema to its earlier shape.
            migrationBuilder.CreateIndex(
                name: "IX_Income_OrganizationId",
                table: "Income",
                column: "OrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_BankStatementCycles_OrganizationId",
                table: "BankStatementCycles",
                column: "OrganizationId");
        }
    }
}
