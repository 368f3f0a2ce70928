/*
 * Adds a nullable TEXT column, LastIntegrityCheckCursor, to the SyncCursors table, and removes it
 * again when the migration is rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20260721001546_AddSyncCursorIntegrityMarker")]
    public class AddSyncCursorIntegrityMarker : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing SyncCursors rows need no default and hold
            // null until something writes it.
            migrationBuilder.AddColumn<string>(
                name: "LastIntegrityCheckCursor",
                table: "SyncCursors",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards its stored values, so reapplying Up brings it back
            // empty.
            migrationBuilder.DropColumn(
                name: "LastIntegrityCheckCursor",
                table: "SyncCursors");
        }
    }
}
