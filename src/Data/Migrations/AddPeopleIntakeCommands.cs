/*
 * Creates the PeopleIntakeCommands table, keyed by CommandId, and a filtered unique index on actor
 * and organization. Down removes the table only when it is empty.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations;

/// <inheritdoc />
[DbContext(typeof(CharitySyncDbContext))]
[Migration("20261031150000_AddPeopleIntakeCommands")]
public sealed class AddPeopleIntakeCommands : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "PeopleIntakeCommands",
            columns: table => new
            {
                CommandId = table.Column<string>(type: "TEXT", nullable: false),
                ActorUid = table.Column<string>(type: "TEXT", nullable: false),
                ActorMemberId = table.Column<string>(type: "TEXT", nullable: false),
                OrganizationId = table.Column<string>(type: "TEXT", nullable: false),
                PacketId = table.Column<string>(type: "TEXT", nullable: false),
                PacketRevisionUtcTicks = table.Column<long>(type: "INTEGER", nullable: false),
                PacketContentHash = table.Column<string>(type: "TEXT", nullable: false),
                ResultJson = table.Column<string>(type: "TEXT", nullable: true),
                ResultRevisionUtcTicks = table.Column<long>(type: "INTEGER", nullable: true),
                CompletedUtc = table.Column<string>(type: "TEXT", nullable: true),
            },
            constraints: table => table.PrimaryKey("PK_PeopleIntakeCommands", row => row.CommandId));

        // The filter limits uniqueness to rows whose CompletedUtc is null. A given ActorUid,
        // ActorMemberId and OrganizationId triple can therefore have at most one pending row,
        // while any number of completed rows for that triple may exist.
        migrationBuilder.CreateIndex(
            name: "IX_PeopleIntake_Actor_Organization_Pending",
            table: "PeopleIntakeCommands",
            columns: new[] { "ActorUid", "ActorMemberId", "OrganizationId" },
            unique: true,
            filter: "\"CompletedUtc\" IS NULL");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The temp table's CHECK accepts only 1. The SELECT yields 0 when PeopleIntakeCommands has
        // any row, so the INSERT fails and the rollback stops before DropTable runs. On an empty
        // table it yields 1, and the guard table is dropped again.
        migrationBuilder.Sql("""
            CREATE TEMP TABLE "__PeopleIntakeRollbackGuard" ("Allowed" INTEGER NOT NULL CHECK ("Allowed" = 1));
            INSERT INTO "__PeopleIntakeRollbackGuard" ("Allowed") SELECT CASE WHEN EXISTS (SELECT 1 FROM "PeopleIntakeCommands") THEN 0 ELSE 1 END;
            DROP TABLE "__PeopleIntakeRollbackGuard";
            """);
        // This step is reached only after the guard SQL above has succeeded.
        migrationBuilder.DropTable(name: "PeopleIntakeCommands");
    }
}
