/*
 * Adds the SyncPollIntervalSeconds integer column to Organizations on Up and drops it on Down,
 * matching OrganizationEntity's int property in the target model.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddOrganizationSyncPollInterval : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is not nullable, so existing Organizations rows need a default; each one
            // receives 90.
            migrationBuilder.AddColumn<int>(
                name: "SyncPollIntervalSeconds",
                table: "Organizations",
                type: "INTEGER",
                nullable: false,
                defaultValue: 90);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any interval values stored per organization.
            migrationBuilder.DropColumn(
                name: "SyncPollIntervalSeconds",
                table: "Organizations");
        }
    }
}
