/*
 * Adds two composite indexes, one on SyncOutboxMessages and one on SyncConflicts. Each leads with
 * organization and table name, then the processed or resolved timestamp, then the row id. Down
 * drops both by name.
 */
#nullable enable

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CharitySync.Data.Migrations;

/// <summary>
/// Seek-order (organization, table, pending/unresolved, id) indexes backing
/// the outbox and conflict review queries.
/// </summary>
[DbContext(typeof(CharitySyncDbContext))]
[Migration("20261031120000_AddScopedSyncReviewIndexes")]
public sealed class AddScopedSyncReviewIndexes : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // ProcessedUtc is third, so rows of one organization and table that share a ProcessedUtc
        // value, such as null, sit together ordered by SyncOutboxMessageId. Queries can seek to
        // them and page by id.
        migrationBuilder.CreateIndex(
            name: "IX_SyncOutbox_Org_Table_Pending_Id",
            table: "SyncOutboxMessages",
            columns: new[] { "OrganizationId", "TableName", "ProcessedUtc", "SyncOutboxMessageId" });

        // Same column layout as the outbox index, with ResolvedUtc and SyncConflictId in the third
        // and fourth positions.
        migrationBuilder.CreateIndex(
            name: "IX_SyncConflicts_Org_Table_Unresolved_Id",
            table: "SyncConflicts",
            columns: new[] { "OrganizationId", "TableName", "ResolvedUtc", "SyncConflictId" });
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropIndex(
            name: "IX_SyncOutbox_Org_Table_Pending_Id",
            table: "SyncOutboxMessages");

        migrationBuilder.DropIndex(
            name: "IX_SyncConflicts_Org_Table_Unresolved_Id",
            table: "SyncConflicts");
    }
}
