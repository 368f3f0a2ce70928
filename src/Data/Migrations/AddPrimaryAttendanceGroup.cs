using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations
{
    /// <summary>
    /// Marks an organization's default attendance group (<see cref="CharitySync.Models.Group.IsPrimaryForAttendance"/>).
    ///
    /// This adds:
    ///   - an `IsPrimaryForAttendance` flag column on `Groups` (default 0/false), and
    ///   - a filtered UNIQUE index enforcing "at most one primary per organization".
    ///
    /// EXISTING ROWS: on upgrade every Group row gets `IsPrimaryForAttendance = 0` (false).
    /// </summary>
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20260816132502_AddPrimaryAttendanceGroup")]
    public partial class AddPrimaryAttendanceGroup : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The non-null default of false fills every existing row, so the index below starts
            // with no duplicates.
            migrationBuilder.AddColumn<bool>(
                name: "IsPrimaryForAttendance",
                table: "Groups",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // The filter limits uniqueness to flagged rows, so any number of groups per
            // organization may hold 0, but a second group set to 1 in the same organization fails
            // to insert or update. Rows with a null OrganizationId are excluded and never
            // conflict.
            migrationBuilder.CreateIndex(
                name: "UX_Groups_OnePrimaryAttendanceGroupPerOrganization",
                table: "Groups",
                columns: new[] { "OrganizationId", "IsPrimaryForAttendance" },
                unique: true,
                filter: "\"IsPrimaryForAttendance\" = 1 AND \"OrganizationId\" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index must go before the column it covers is dropped, so this order cannot be
            // swapped.
            migrationBuilder.DropIndex(
                name: "UX_Groups_OnePrimaryAttendanceGroupPerOrganization",
                table: "Groups");

            migrationBuilder.DropColumn(
                name: "IsPrimaryForAttendance",
                table: "Groups");
        }
    }
}
