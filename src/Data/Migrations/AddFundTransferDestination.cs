/*
 * Adds a nullable text column, DestinationFundId, to the FinancialAdjustments table when applied,
 * and removes it again when rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20260920181318_AddFundTransferDestination")]
    public partial class AddFundTransferDestination : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows already in the table need no default and hold null after the
            // upgrade.
            migrationBuilder.AddColumn<string>(
                name: "DestinationFundId",
                table: "FinancialAdjustments",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes whatever values this column held.
            migrationBuilder.DropColumn(
                name: "DestinationFundId",
                table: "FinancialAdjustments");
        }
    }
}
