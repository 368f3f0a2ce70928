using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CharitySync.Data.Migrations
{
    /// <summary>
    /// Adds the <c>LifecycleStatus</c> and <c>LifecycleStatusChangedAt</c> columns to the
    /// <c>Organizations</c> table. Existing rows backfill to <c>Active</c>. The change is
    /// additive only — no data is moved or removed.
    /// </summary>
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20260815211827_AddOrganizationLifecycleStatus")]
    public partial class AddOrganizationLifecycleStatus : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // NOT NULL with a default lets SQLite add the column to a table that already has rows;
            // every existing organisation reads back as Active, so nothing else needs to backfill.
            migrationBuilder.AddColumn<string>(
                name: "LifecycleStatus",
                table: "Organizations",
                type: "TEXT",
                nullable: false,
                defaultValue: "Active");

            // Nullable, so rows that existed before this migration carry no change time; readers
            // must handle null rather than assume a timestamp. SQLite stores the DateTime as TEXT.
            migrationBuilder.AddColumn<DateTime>(
                name: "LifecycleStatusChangedAt",
                table: "Organizations",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards every recorded status and change time; re-applying Up
            // resets all rows to Active.
            migrationBuilder.DropColumn(
                name: "LifecycleStatus",
                table: "Organizations");

            migrationBuilder.DropColumn(
                name: "LifecycleStatusChangedAt",
                table: "Organizations");
        }
    }
}
