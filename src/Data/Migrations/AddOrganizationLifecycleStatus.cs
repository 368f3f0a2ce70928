/*
 * Adds a lifecycle status column and four nullable archive and restore columns to the
 * Organizations table, and Down drops the same five columns so the migration can be reverted.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20260815211827_AddOrganizationLifecycleStatus")]
    public partial class AddOrganizationLifecycleStatus : Migration
    {
        /// <summary>
        /// Every column except LifecycleStatus is nullable, so existing Organizations rows need no
        /// values for them and read back as null after the upgrade.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<long>(
                name: "ArchivedAtUtc",
                table: "Organizations",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ArchivedByMemberId",
                table: "Organizations",
                type: "TEXT",
                nullable: true);

            // The column is non-nullable, so the default is what fills it for rows that already
            // exist: each one becomes "Active" instead of breaking the NOT NULL constraint.
            migrationBuilder.AddColumn<string>(
                name: "LifecycleStatus",
                table: "Organizations",
                type: "TEXT",
                nullable: false,
                defaultValue: "Active");

            migrationBuilder.AddColumn<long>(
                name: "RestoredAtUtc",
                table: "Organizations",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "RestoredByMemberId",
                table: "Organizations",
                type: "TEXT",
                nullable: true);
        }

        /// <summary>
        /// Reverses Up column by column, and dropping the columns discards any lifecycle, archive
        /// or restore data stored in them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "ArchivedAtUtc",
                table: "Organizations");

            migrationBuilder.DropColumn(
                name: "ArchivedByMemberId",
                table: "Organizations");

            migrationBuilder.DropColumn(
                name: "LifecycleStatus",
                table: "Organizations");

            migrationBuilder.DropColumn(
                name: "RestoredAtUtc",
                table: "Organizations");

            migrationBuilder.DropColumn(
                name: "RestoredByMemberId",
                table: "Organizations");
        }
    }
}
