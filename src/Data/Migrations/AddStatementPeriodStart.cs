/*
 * EF Core migration that adds a nullable StatementStartDate date column to BankStatementCycles in
 * Up and removes it again in Down, so rolling back restores the previous table shape.
 */
using System;
using CharitySync.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace CharitySync.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20260818193023_AddStatementPeriodStart")]
    public partial class AddStatementPeriodStart : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing cycle rows receive null and no default value is needed; the
            // DateTime is stored in a TEXT column.
            migrationBuilder.AddColumn<DateTime>(
                name: "StatementStartDate",
                table: "BankStatementCycles",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any start dates recorded since Up ran.
            migrationBuilder.DropColumn(
                name: "StatementStartDate",
                table: "BankStatementCycles");
        }
    }
}
