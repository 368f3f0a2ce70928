/*
 * Reverts a database schema change by dropping the FinancialAdjustments table when Entity
 * Framework Core rolls this migration back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;

#nullable disable

namespace CharitySync.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddFinancialAdjustments : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also deletes every row stored in it, so reverting loses any
            // adjustment data.
            migrationBuilder.DropTable(
                name: "FinancialAdjustments");
        }
    }
}
