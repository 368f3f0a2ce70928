/*
 * Entity Framework Core migration that adds a required integer JournalSchemaVersion column to
 * FinancialPeriodCloses on upgrade and drops it on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20260818193932_AddFinancialJournalSchemaVersion")]
    public partial class AddFinancialJournalSchemaVersion : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows get 1, because a non-nullable column added to a populated table needs
            // a default value to fill them.
            migrationBuilder.AddColumn<int>(
                name: "JournalSchemaVersion",
                table: "FinancialPeriodCloses",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored version value, and reapplying Up restores
            // only the default of 1.
            migrationBuilder.DropColumn(
                name: "JournalSchemaVersion",
                table: "FinancialPeriodCloses");
        }
    }
}
