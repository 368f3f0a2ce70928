/*
 * Extends the TransactionSummaries table with five adjustment columns, each added by its own raw
 * SQL ALTER TABLE statement when the migration is applied.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20260818200855_AddFinancialAdjustments")]
    public partial class AddFinancialAdjustments : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // NOT NULL needs a default so rows already in the table can take the new column; each
            // existing row gets the text '0'.
            migrationBuilder.Sql(
                "ALTER TABLE TransactionSummaries ADD COLUMN AdjustedAmount TEXT NOT NULL DEFAULT '0';");

            // This and the next two columns allow null, so existing rows are left without notes,
            // user or timestamp.
            migrationBuilder.Sql(
                "ALTER TABLE TransactionSummaries ADD COLUMN AdjustmentNotes TEXT;");

            migrationBuilder.Sql(
                "ALTER TABLE TransactionSummaries ADD COLUMN AdjustedByUserId INTEGER;");

            migrationBuilder.Sql(
                "ALTER TABLE TransactionSummaries ADD COLUMN AdjustedLastUtc TEXT;");

            // Existing rows start at 0, since this column is NOT NULL.
            migrationBuilder.Sql(
                "ALTER TABLE TransactionSummaries ADD COLUMN FinalCommitted INTEGER NOT NULL DEFAULT 0;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
