/*
 * Adds a nullable TEXT column named SourceView to SyncOutboxMessages in Up and drops it in Down,
 * so applying and then reverting this migration returns the table to its earlier columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20260725041343_AddSyncSourceView")]
    public partial class AddSyncSourceView : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so outbox rows that already exist stay valid and read back with SourceView
            // null; no default value is written into them.
            migrationBuilder.AddColumn<string>(
                name: "SourceView",
                table: "SyncOutboxMessages",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column also discards every SourceView value stored since Up ran, so a
            // revert cannot be undone by running Up again.
            migrationBuilder.DropColumn(
                name: "SourceView",
                table: "SyncOutboxMessages");
        }
    }
}
