/*
 * Adds a nullable text column for fund allocations to financial adjustments. Rollback drops the
 * column only after a SQL guard finds no allocation data that would be lost. The guard checks the
 * column itself and every JSON evidence column in the command, baseline, conflict and outbox
 * tables. It also unwraps string values that are themselves valid JSON, up to eight levels deep.
 * The guard's SELECT yields 1 to allow the drop and 0 to refuse it, and inserting 0 into a temp
 * table whose CHECK requires 1 raises an error.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations;

[DbContext(typeof(CharitySyncDbContext))]
[Migration("20261017170000_AddFinancialAdjustmentFundAllocations")]
public sealed class AddFinancialAdjustmentFundAllocations : Migration
{
    /// <summary>
    /// The column is nullable, so existing adjustment rows keep NULL, which the rollback guard
    /// counts as nothing to lose.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<string>(
            name: "FundAllocationsJson",
            table: "FinancialAdjustments",
            type: "TEXT",
            nullable: true);
    }

    /// <summary>
    /// The guard refuses in any of these cases: a non-null column value; 10,001 or more non-null
    /// evidence values; more than 16,777,216 bytes of evidence in total; any single value over
    /// 2,097,152 bytes or not valid JSON; 10,001 or more expanded documents; a non-null property
    /// named FundAllocationsJson in any letter case; or nested JSON still present at depth 8. For
    /// example, a conflict row holding a string that encodes {"FundAllocationsJson":"[]"} is
    /// unwrapped at depth 1 and blocks the rollback.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // This guard forces a loud NOT NULL failure if any stored fund allocation, including one nested
        // in replicated JSON evidence, would be discarded, or if the evidence is too large to inspect.
        migrationBuilder.Sql("""
CREATE TEMP TABLE "__CharitySyncFundAllocationRollbackGuard" ("Allowed" INTEGER NOT NULL CHECK ("Allowed" = 1));
INSERT INTO "__CharitySyncFundAllocationRollbackGuard" ("Allowed")
WITH RECURSIVE
evidence(raw) AS (
    SELECT "PayloadJson" FROM "FinancialGroupCommands"
    UNION ALL SELECT "ServerResponseJson" FROM "FinancialGroupCommands"
    UNION ALL SELECT "ServerRecordJson" FROM "SyncServerBaselines"
    UNION ALL SELECT "LocalRecordJson" FROM "SyncConflicts"
    UNION ALL SELECT "ServerRecordJson" FROM "SyncConflicts"
    UNION ALL SELECT "OriginalServerRecordJson" FROM "SyncConflicts"
    UNION ALL SELECT "PayloadJson" FROM "SyncOutboxMessages"
    UNION ALL SELECT "OriginalServerRecordJson" FROM "SyncOutboxMessages"
),
bounded_evidence(raw) AS (SELECT raw FROM evidence WHERE raw IS NOT NULL LIMIT 10001),
documents(raw, depth) AS (
    SELECT CASE WHEN length(CAST(raw AS BLOB)) > 2097152 THEN 'null' WHEN json_valid(raw) THEN raw ELSE 'null' END, 0
    FROM bounded_evidence
    UNION ALL
    SELECT node.value, document.depth + 1
    FROM documents AS document, json_tree(document.raw) AS node
    WHERE document.depth < 8 AND node.type = 'text' AND json_valid(node.value)
    LIMIT 10001
)
SELECT CASE WHEN
    EXISTS (SELECT 1 FROM "FinancialAdjustments" WHERE "FundAllocationsJson" IS NOT NULL)
    OR (SELECT count(*) FROM bounded_evidence) >= 10001
    OR (SELECT coalesce(sum(length(CAST(raw AS BLOB))), 0) FROM bounded_evidence) > 16777216
    OR EXISTS (SELECT 1 FROM bounded_evidence WHERE CASE WHEN length(CAST(raw AS BLOB)) > 2097152 THEN 1 ELSE NOT json_valid(raw) END)
    OR (SELECT count(*) FROM documents) >= 10001
    OR EXISTS (
        SELECT 1 FROM documents AS document, json_tree(document.raw) AS node
        WHERE lower(CAST(node.key AS TEXT)) = 'fundallocationsjson' AND node.type <> 'null'
    )
    OR EXISTS (
        SELECT 1 FROM documents AS document, json_tree(document.raw) AS node
        WHERE document.depth >= 8 AND node.type = 'text' AND json_valid(node.value)
    )
    THEN 0 ELSE 1 END;
DROP TABLE "__CharitySyncFundAllocationRollbackGuard";
""", false);
        // This runs only after the guard's INSERT succeeds, and passing false keeps it in the same
        // transaction as the guard.
        migrationBuilder.Sql("ALTER TABLE \"FinancialAdjustments\" DROP COLUMN \"FundAllocationsJson\";", false);
    }
}
