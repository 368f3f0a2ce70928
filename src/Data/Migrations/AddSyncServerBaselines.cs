/*
 * Schema migration that adds three nullable server-snapshot columns to the outbox and conflict
 * tables, creates a table holding a server version and capture time per organization, device,
 * table and record, and indexes outbox rows by organization, table, record and processed time.
 * Down reverses this in the opposite order: index, then table, then columns.
 */
using CharitySync.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations;

/// <summary>
/// Adds the server snapshot metadata needed for a three-way merge to the outbox and conflict
/// rows, and creates the table that tracks the server version last seen for each record.
/// </summary>
[DbContext(typeof(CharitySyncDbContext))]
[Migration("20261016180000_AddSyncServerBaselines")]
public sealed partial class AddSyncServerBaselines : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The same three columns go onto both tables, so an outbox row and a conflict row can
        // carry the same snapshot fields.
        foreach (string table in new[] { "SyncOutboxMessages", "SyncConflicts" })
        {
            // Every added column is nullable, so rows already present simply hold null and no
            // default value is needed.
            migrationBuilder.AddColumn<string>(
                name: "OriginalServerRecordJson",
                table: table,
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "OriginalServerVersion",
                table: table,
                type: "INTEGER",
                nullable: true);

            // The capture time is stored as a long in an INTEGER column, matching CapturedUtc in
            // the new table.
            migrationBuilder.AddColumn<long>(
                name: "BaselineCapturedUtc",
                table: table,
                type: "INTEGER",
                nullable: true);
        }

        migrationBuilder.CreateTable(
            name: "SyncServerBaselines",
            columns: table => new
            {
                OrganizationId = table.Column<string>(type: "TEXT", nullable: false),
                DeviceId = table.Column<string>(type: "TEXT", nullable: false),
                TableName = table.Column<string>(type: "TEXT", nullable: false),
                RecordId = table.Column<string>(type: "TEXT", nullable: false),
                ServerVersion = table.Column<int>(type: "INTEGER", nullable: false),
                CapturedUtc = table.Column<long>(type: "INTEGER", nullable: false)
            });

        // Column order matters: lookups filtering on organization, table and record can use this
        // index, with ProcessedUtc as the last key.
        migrationBuilder.CreateIndex(
            name: "IX_SyncOutboxMessages_OrganizationId_TableName_RecordId_ProcessedUtc",
            table: "SyncOutboxMessages",
            columns: new[] { "OrganizationId", "TableName", "RecordId", "ProcessedUtc" });
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropIndex(
            name: "IX_SyncOutboxMessages_OrganizationId_TableName_RecordId_ProcessedUtc",
            table: "SyncOutboxMessages");

        migrationBuilder.DropTable(name: "SyncServerBaselines");

        foreach (string table in new[] { "SyncOutboxMessages", "SyncConflicts" })
        {
            // Columns are dropped with raw SQL rather than DropColumn, and the interpolated table
            // name only ever comes from the fixed two-name array above.
            migrationBuilder.Sql($"ALTER TABLE \"{table}\" DROP COLUMN \"OriginalServerRecordJson\";");
            migrationBuilder.Sql($"ALTER TABLE \"{table}\" DROP COLUMN \"OriginalServerVersion\";");
            migrationBuilder.Sql($"ALTER TABLE \"{table}\" DROP COLUMN \"BaselineCapturedUtc\";");
        }
    }
}
