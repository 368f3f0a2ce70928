/*
 * Creates the CommerceSetupCommands journal table keyed by CommandId. It has a filtered unique
 * index that allows only one Pending row per actor and kind, plus a plain index on actor, kind and
 * creation time. Down removes the table, but first runs a guard statement that makes the rollback
 * fail if the table holds any rows.
 */
#nullable enable

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CharitySync.Data.Migrations;

/// <summary>
/// Durable Paid plan-intent/seal recovery command journal. `Seq` is
/// the append order of the journal rows.
/// </summary>
[DbContext(typeof(CharitySyncDbContext))]
[Migration("20261024170000_AddPaidCommerceRecovery")]
public sealed class AddPaidCommerceRecovery : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Timestamps are stored as TEXT, so the CreatedUtc index orders them as strings.
        // CompletedUtc, HighestAttempt and PersistedSealId are nullable.
        migrationBuilder.CreateTable(
            name: "CommerceSetupCommands",
            columns: table => new
            {
                CommandId = table.Column<string>(
                    type: "TEXT", nullable: false),
                ActorUid = table.Column<string>(
                    type: "TEXT", nullable: false),
                Kind = table.Column<string>(
                    type: "TEXT", nullable: false),
                Outcome = table.Column<string>(
                    type: "TEXT", nullable: false),
                Seq = table.Column<long>(
                    type: "INTEGER", nullable: false),
                CreatedUtc = table.Column<string>(
                    type: "TEXT", nullable: false),
                CompletedUtc = table.Column<string>(
                    type: "TEXT", nullable: true),
                HighestAttempt = table.Column<long>(
                    type: "INTEGER", nullable: true),
                PersistedSealId = table.Column<string>(
                    type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_CommerceSetupCommands", x => x.CommandId);
            });

        // The filter limits the index to rows whose Outcome is 'Pending', so a second Pending row
        // for the same ActorUid and Kind violates uniqueness. Rows with any other outcome may
        // share that pair freely; for example, one actor can hold one Pending and several
        // non-Pending rows of one kind.
        migrationBuilder.CreateIndex(
            name: "IX_CommerceSetupCommands_ActorUid_Kind",
            table: "CommerceSetupCommands",
            columns: new[] { "ActorUid", "Kind" },
            unique: true,
            filter: "\"Outcome\" = 'Pending'");

        // This non-unique index covers every row, so lookups by actor and kind can read rows in
        // CreatedUtc order without scanning the table.
        migrationBuilder.CreateIndex(
            name: "IX_CommerceSetupCommands_ActorUid_Kind_CreatedUtc",
            table: "CommerceSetupCommands",
            columns: new[] { "ActorUid", "Kind", "CreatedUtc" });
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back would drop journal rows; refuse that rollback while
        // any row exists.
        migrationBuilder.Sql(
            "CREATE TEMP TABLE \"__CommerceRollbackGuard\" (\"Allowed\" INTEGER NOT NULL CHECK (\"Allowed\" = 1));\n" +
            "INSERT INTO \"__CommerceRollbackGuard\" (\"Allowed\") SELECT CASE WHEN EXISTS (SELECT 1 FROM \"CommerceSetupCommands\") THEN 0 ELSE 1 END;\n" +
            "DROP TABLE \"__CommerceRollbackGuard\";", false);

        // This is reached only when the guard succeeded, that is, when the table was empty.
        migrationBuilder.DropTable(name: "CommerceSetupCommands");
    }
}
