/*
 * Moves each role row in OrganizationMemberRoles from separate organization and member columns to
 * a single reference to a row in OrganizationMemberships. Up fills that reference from the old
 * column pair and removes duplicate active role rows. It then drops the old foreign keys, indexes
 * and columns and adds a unique index over membership and role for active rows. Down restores the
 * schema and rebuilds the organization, member and status values by looking up each row's
 * membership. The SQL in each direction runs while the columns it reads or writes exist.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20260719114408_RemoveLegacyOrganizationRoleFields")]
    public partial class RemoveLegacyOrganizationRoleFields : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // This runs before any column is dropped, because the backfill reads OrganizationId
            // and MemberId. Only rows with no membership id are updated: each takes the first
            // membership whose organization and member both match, and a row with no match keeps
            // NULL. The delete then keeps, for each active pair of membership and role, the row
            // with the lowest rowid. For example, active rows at rowid 5 and 9 with the same pair
            // leave only 5. Soft-deleted rows are never removed.
            migrationBuilder.Sql("""
                UPDATE OrganizationMemberRoles
                SET OrganizationMembershipId = (
                    SELECT membership.OrganizationMembershipId
                    FROM OrganizationMemberships AS membership
                    WHERE membership.OrganizationId = OrganizationMemberRoles.OrganizationId
                      AND membership.MemberId = OrganizationMemberRoles.MemberId
                    LIMIT 1)
                WHERE OrganizationMembershipId IS NULL;

                DELETE FROM OrganizationMemberRoles
                WHERE IsDeleted = 0
                  AND rowid NOT IN (
                      SELECT MIN(rowid)
                      FROM OrganizationMemberRoles
                      WHERE IsDeleted = 0
                      GROUP BY OrganizationMembershipId, RoleId);
                """);
            // The foreign keys are removed before the indexes and columns they use are dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_OrganizationMemberRoles_Members_MemberId",
                table: "OrganizationMemberRoles");

            migrationBuilder.DropForeignKey(
                name: "FK_OrganizationMemberRoles_Organizations_OrganizationId",
                table: "OrganizationMemberRoles");

            migrationBuilder.DropIndex(
                name: "IX_OrganizationMemberRoles_MemberId",
                table: "OrganizationMemberRoles");

            migrationBuilder.DropIndex(
                name: "IX_OrganizationMemberRoles_OrganizationId",
                table: "OrganizationMemberRoles");

            // The composite unique index created at the end also starts with this column, so
            // lookups by membership id alone still have an index.
            migrationBuilder.DropIndex(
                name: "IX_OrganizationMemberRoles_OrganizationMembershipId",
                table: "OrganizationMemberRoles");

            migrationBuilder.DropColumn(
                name: "MemberId",
                table: "OrganizationMemberRoles");

            migrationBuilder.DropColumn(
                name: "OrganizationId",
                table: "OrganizationMemberRoles");

            // Status is dropped without being copied anywhere; Down reads it back from
            // OrganizationMemberships.
            migrationBuilder.DropColumn(
                name: "Status",
                table: "OrganizationMemberRoles");

            // The membership reference becomes required once the backfill above has filled it,
            // with the empty string as the column default.
            migrationBuilder.AlterColumn<string>(
                name: "OrganizationMembershipId",
                table: "OrganizationMemberRoles",
                type: "TEXT",
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true);

            // The IsDeleted = 0 filter allows one active row per membership and role while any
            // number of soft-deleted copies may remain. The duplicate delete above must run first,
            // or creating this unique index would fail on existing duplicates.
            migrationBuilder.CreateIndex(
                name: "IX_OrganizationMemberRoles_OrganizationMembershipId_RoleId",
                table: "OrganizationMemberRoles",
                columns: ["OrganizationMembershipId", "RoleId"],
                unique: true,
                filter: "IsDeleted = 0");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The unique index is dropped first, so the table again allows duplicate role rows;
            // rows deleted by Up are not brought back.
            migrationBuilder.DropIndex(
                name: "IX_OrganizationMemberRoles_OrganizationMembershipId_RoleId",
                table: "OrganizationMemberRoles");

            migrationBuilder.AlterColumn<string>(
                name: "OrganizationMembershipId",
                table: "OrganizationMemberRoles",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT");

            // The restored columns start as the empty string or zero, so they can be non-null
            // before the SQL below fills them.
            migrationBuilder.AddColumn<string>(
                name: "MemberId",
                table: "OrganizationMemberRoles",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "OrganizationId",
                table: "OrganizationMemberRoles",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<int>(
                name: "Status",
                table: "OrganizationMemberRoles",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Each row gets its organization, member and status from the membership it points at.
            // When no membership matches, COALESCE leaves the empty string or 0 in place of the
            // NULL the subquery returns.
            migrationBuilder.Sql("""
                UPDATE OrganizationMemberRoles
                SET OrganizationId = COALESCE((
                        SELECT membership.OrganizationId
                        FROM OrganizationMemberships AS membership
                        WHERE membership.OrganizationMembershipId = OrganizationMemberRoles.OrganizationMembershipId), ''),
                    MemberId = COALESCE((
                        SELECT membership.MemberId
                        FROM OrganizationMemberships AS membership
                        WHERE membership.OrganizationMembershipId = OrganizationMemberRoles.OrganizationMembershipId), ''),
                    Status = COALESCE((
                        SELECT membership.Status
                        FROM OrganizationMemberships AS membership
                        WHERE membership.OrganizationMembershipId = OrganizationMemberRoles.OrganizationMembershipId), 0);
                """);

            // The indexes and foreign keys are added only after the values above are filled in.
            migrationBuilder.CreateIndex(
                name: "IX_OrganizationMemberRoles_MemberId",
                table: "OrganizationMemberRoles",
                column: "MemberId");

            migrationBuilder.CreateIndex(
                name: "IX_OrganizationMemberRoles_OrganizationId",
                table: "OrganizationMemberRoles",
                column: "OrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_OrganizationMemberRoles_OrganizationMembershipId",
                table: "OrganizationMemberRoles",
                column: "OrganizationMembershipId");

            migrationBuilder.AddForeignKey(
                name: "FK_OrganizationMemberRoles_Members_MemberId",
                table: "OrganizationMemberRoles",
                column: "MemberId",
                principalTable: "Members",
                principalColumn: "MemberId",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_OrganizationMemberRoles_Organizations_OrganizationId",
                table: "OrganizationMemberRoles",
                column: "OrganizationId",
                principalTable: "Organizations",
                principalColumn: "OrganizationId",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
