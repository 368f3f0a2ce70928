/*
 * Adds a default income type reference to funds and receipt-grouping fields to income records to
 * the schema, and removes them again on rollback. Up adds five nullable columns and one composite
 * index, and Down undoes each of these.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CharitySync.Data.Migrations
{
    /// <summary>
    /// The attribute binds this migration to the context, and its ID string fixes where it falls in
    /// the order migrations are applied.
    /// </summary>
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20261012120000_AddFundIncomeDefaultsAndReceiptGroups")]
    public sealed class AddFundIncomeDefaultsAndReceiptGroups : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every added column is nullable, so existing rows simply take null and need no
            // default value.
            migrationBuilder.AddColumn<string>(
                name: "DefaultIncomeTypeId",
                table: "Funds",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "IncomeGroupId",
                table: "Income",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "EnteredFundId",
                table: "Income",
                type: "TEXT",
                nullable: true);

            // The decimal value is kept in a TEXT column, as the type argument states.
            migrationBuilder.AddColumn<decimal>(
                name: "IncomeGroupTotal",
                table: "Income",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "IncomeGroupAllocationCount",
                table: "Income",
                type: "INTEGER",
                nullable: true);

            // OrganizationId leads the index, so it can serve filters on the organization alone or
            // on the organization together with the group.
            migrationBuilder.CreateIndex(
                name: "IX_Income_OrganizationId_IncomeGroupId",
                table: "Income",
                columns: new[] { "OrganizationId", "IncomeGroupId" });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is dropped before IncomeGroupId because the index covers that column.
            migrationBuilder.DropIndex(name: "IX_Income_OrganizationId_IncomeGroupId", table: "Income");
            migrationBuilder.DropColumn(name: "EnteredFundId", table: "Income");
            migrationBuilder.DropColumn(name: "IncomeGroupTotal", table: "Income");
            migrationBuilder.DropColumn(name: "IncomeGroupAllocationCount", table: "Income");
            migrationBuilder.DropColumn(name: "IncomeGroupId", table: "Income");
            migrationBuilder.DropColumn(name: "DefaultIncomeTypeId", table: "Funds");
        }
    }
}
