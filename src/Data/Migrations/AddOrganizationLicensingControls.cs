/*
 * Adds licensing controls for organization members: a DirectoryActivityStatus column on
 * memberships that defaults to "Active", and a license command table keyed by CommandId with two
 * indexes. Rollback first runs a guard that yields 0 in several cases: any license command exists,
 * any membership status differs from "Active", or any outbox, server baseline or conflict row
 * names the OrganizationMemberships table. Inserting that 0 into a temp table whose CHECK requires
 * 1 fails, which stops the rollback before either drop. When none of that data exists, the command
 * table and the status column are removed.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations;

[DbContext(typeof(CharitySyncDbContext))]
[Migration("20261024120000_AddOrganizationLicensingControls")]
public sealed class AddOrganizationLicensingControls : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Every existing membership row receives "Active", which is also the only status the
        // rollback guard accepts.
        migrationBuilder.AddColumn<string>(
            name: "DirectoryActivityStatus",
            table: "OrganizationMemberships",
            type: "TEXT",
            nullable: false,
            defaultValue: "Active");

        migrationBuilder.CreateTable(
            name: "OrganizationLicenseCommands",
            columns: table => new
            {
                CommandId = table.Column<string>(type: "TEXT", nullable: false),
                OrganizationId = table.Column<string>(type: "TEXT", nullable: false),
                MemberId = table.Column<string>(type: "TEXT", nullable: false),
                ActorUid = table.Column<string>(type: "TEXT", nullable: false),
                Operation = table.Column<string>(type: "TEXT", nullable: false),
                LicenseState = table.Column<string>(type: "TEXT", nullable: false),
                Outcome = table.Column<long>(type: "INTEGER", nullable: false),
                Detail = table.Column<string>(type: "TEXT", nullable: false),
                CompletionOrder = table.Column<string>(type: "TEXT", nullable: true),
                CreatedUtc = table.Column<long>(type: "INTEGER", nullable: true),
                CompletedUtc = table.Column<string>(type: "TEXT", nullable: true)
            },
            constraints: table => table.PrimaryKey("PK_OrganizationLicenseCommands", row => row.CommandId));

        // The index is unique over organization, member and actor only for rows the filter
        // matches, so those rows allow one per triple while other rows for the same triple may
        // repeat.
        migrationBuilder.CreateIndex(
            name: "IX_OrganizationLicenseCommands_OrganizationId_MemberId_ActorUid",
            table: "OrganizationLicenseCommands",
            columns: ["OrganizationId", "MemberId", "ActorUid"],
            unique: true,
            filter: "\"Outcome\" = 'Pending'");

        // This non-unique index serves lookups by organization and member, ordered by completion
        // time.
        migrationBuilder.CreateIndex(
            name: "IX_OrganizationLicenseCommands_OrganizationId_MemberId_CompletedUtc",
            table: "OrganizationLicenseCommands",
            columns: ["OrganizationId", "MemberId", "CompletedUtc"]);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // .NET 10.0.9 does not expose SQLite ALTER/DROP COLUMN in Down. This guard forces a loud
        // NOT NULL failure if any durable library state or replication metadata would be discarded.
        migrationBuilder.Sql("""
CREATE TEMP TABLE "__LicenseRollbackGuard" ("Allowed" INTEGER NOT NULL CHECK ("Allowed" = 1));
INSERT INTO "__LicenseRollbackGuard" ("Allowed")
SELECT CASE WHEN EXISTS (SELECT 1 FROM "OrganizationLicenseCommands")
    OR EXISTS (SELECT 1 FROM "OrganizationMemberships" WHERE "DirectoryActivityStatus" <> 'Active')
    OR EXISTS (SELECT 1 FROM "SyncOutboxMessages" WHERE "TableName" = 'OrganizationMemberships')
    OR EXISTS (SELECT 1 FROM "SyncServerBaselines" WHERE "TableName" = 'OrganizationMemberships')
    OR EXISTS (SELECT 1 FROM "SyncConflicts" WHERE "TableName" = 'OrganizationMemberships')
    THEN 0 ELSE 1 END;
DROP TABLE "__LicenseRollbackGuard";
""");
        // This runs only after the guard passes, so the table is empty by then, since any command
        // row makes the guard refuse.
        migrationBuilder.DropTable(name: "OrganizationLicenseCommands");
        migrationBuilder.Sql("ALTER TABLE \"OrganizationMemberships\" DROP COLUMN \"DirectoryActivityStatus\";");
    }
}
