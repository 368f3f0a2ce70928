/*
 * Adds a required integer AccessLevel column to the RoleToViewXref table, and drops it again when
 * the migration is rolled back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20260725040351_AddViewAccessLevel")]
    public partial class AddViewAccessLevel : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Rows already in the table get 2, because a non-nullable column needs a value for
            // every existing row.
            migrationBuilder.AddColumn<int>(
                name: "AccessLevel",
                table: "RoleToViewXref",
                type: "INTEGER",
                nullable: false,
                defaultValue: 2);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every stored AccessLevel value, and reapplying Up sets all
            // rows back to 2.
            migrationBuilder.DropColumn(
                name: "AccessLevel",
                table: "RoleToViewXref");
        }
    }
}
