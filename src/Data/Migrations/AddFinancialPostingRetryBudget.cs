/*
 * EF Core migration that adds a non-nullable integer RetryAttemptCount column to the
 * FinancialGroupCommands table in Up and removes it with a raw SQL statement in Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20261017143115_AddFinancialPostingRetryBudget")]
    public partial class AddFinancialPostingRetryBudget : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of 0 fills the new column for rows that already exist, which a
            // non-nullable column requires.
            migrationBuilder.AddColumn<int>(
                name: "RetryAttemptCount",
                table: "FinancialGroupCommands",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // suppressTransaction false keeps this DROP COLUMN statement inside the migration's
            // transaction.
            migrationBuilder.Sql(
                "ALTER TABLE \"FinancialGroupCommands\" DROP COLUMN \"RetryAttemptCount\";",
                suppressTransaction: false);
        }
    }
}
