/*
 * Adds five organization-wide default settings as columns on the Organizations table when applied.
 * Down removes exactly those five columns, returning the table to its prior shape.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20260719182042_AddOrganizationFinancialDefaults")]
    public partial class AddOrganizationFinancialDefaults : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The three text columns are nullable, so existing rows simply get null and need no
            // default value.
            migrationBuilder.AddColumn<string>(
                name: "AmbassadorIncentiveDescription",
                table: "Organizations",
                type: "TEXT",
                maxLength: 500,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DefaultFundraiserGoalTiersText",
                table: "Organizations",
                type: "TEXT",
                maxLength: 2000,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DefaultFundraiserTermsAndConditions",
                table: "Organizations",
                type: "TEXT",
                maxLength: 4000,
                nullable: true);

            // Non-nullable, so the default of 0 is what fills existing rows. decimal(5,2) allows
            // three digits before the point and two after, e.g. 12.50 up to 999.99.
            migrationBuilder.AddColumn<decimal>(
                name: "DefaultTaxDeductPercent",
                table: "Organizations",
                type: "decimal(5,2)",
                nullable: false,
                defaultValue: 0m);

            // Same shape and default as the tax-deduct column above, so existing organizations
            // start with a 0 fee.
            migrationBuilder.AddColumn<decimal>(
                name: "DefaultFeePercent",
                table: "Organizations",
                type: "decimal(5,2)",
                nullable: false,
                defaultValue: 0m);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each drop mirrors one AddColumn in Up, and any data stored in these columns is lost
            // on rollback.
            migrationBuilder.DropColumn(
                name: "AmbassadorIncentiveDescription",
                table: "Organizations");

            migrationBuilder.DropColumn(
                name: "DefaultFundraiserGoalTiersText",
                table: "Organizations");

            migrationBuilder.DropColumn(
                name: "DefaultFundraiserTermsAndConditions",
                table: "Organizations");

            migrationBuilder.DropColumn(
                name: "DefaultTaxDeductPercent",
                table: "Organizations");

            // This last drop completes the reversal, so every column Up adds is matched by a drop
            // here.
            migrationBuilder.DropColumn(
                name: "DefaultFeePercent",
                table: "Organizations");
        }
    }
}
