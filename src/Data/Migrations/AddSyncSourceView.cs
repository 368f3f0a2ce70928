/*
 * An Entity Framework Core migration that adds an optional text column, SourceView, to the
 * SyncOutboxMessages table and removes it on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations
{
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20260725041343_AddSyncSourceView")]
    public partial class AddSyncSourceView : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing outbox rows simply get null and need no
            // default value.
            migrationBuilder.AddColumn<string>(
                name: "SourceView",
                table: "SyncOutboxMessages",
                type: "TEXT",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops the column, so any SourceView values already stored are lost.
            migrationBuilder.DropColumn(
                name: "SourceView",
                table: "SyncOutboxMessages");
        }
    }
}
