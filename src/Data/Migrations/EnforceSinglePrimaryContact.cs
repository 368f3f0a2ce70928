/*
 * Migration that limits each member to one live primary phone and one live primary email. Up first
 * demotes surplus primary rows with raw SQL and then adds filtered unique indexes on MemberId;
 * Down swaps those indexes back for plain ones.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20260721221625_EnforceSinglePrimaryContact")]
    public partial class EnforceSinglePrimaryContact : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The plain MemberId indexes are dropped here and recreated only by Down.
            migrationBuilder.DropIndex(
                name: "IX_PhoneNumbers_MemberId",
                table: "PhoneNumbers");

            migrationBuilder.DropIndex(
                name: "IX_EmailAddresses_MemberId",
                table: "EmailAddresses");

            // Among a member's non-deleted primary phones, rank 1 goes to a phone equal to
            // Members.PhoneNumber, then the latest UpdatedAtUtc (null counts as 0, so oldest),
            // then the highest id. Every other row loses its primary flag; with three primaries
            // where one matches the member's number, two are demoted. The LEFT JOIN gives a null
            // number for a missing member, so no row in that group wins the first tiebreak.
            migrationBuilder.Sql(@"WITH RankedPhones AS (
    SELECT p.PhoneNumberId,
           ROW_NUMBER() OVER (
               PARTITION BY p.MemberId
               ORDER BY CASE WHEN p.PhoneNumber = m.PhoneNumber THEN 0 ELSE 1 END,
                        COALESCE(p.UpdatedAtUtc, 0) DESC,
                        p.PhoneNumberId DESC) AS PrimaryRank
    FROM PhoneNumbers p
    LEFT JOIN Members m ON m.MemberId = p.MemberId
    WHERE p.IsPrimaryPhone = 1 AND p.IsDeleted = 0
)
UPDATE PhoneNumbers
SET IsPrimaryPhone = 0
WHERE PhoneNumberId IN (
    SELECT PhoneNumberId FROM RankedPhones WHERE PrimaryRank > 1);");

            // Emails have no member-level tiebreak: the most recently updated row wins, then the
            // highest id.
            migrationBuilder.Sql(@"WITH RankedEmails AS (
    SELECT EmailAddressId,
           ROW_NUMBER() OVER (
               PARTITION BY MemberId
               ORDER BY COALESCE(UpdatedAtUtc, 0) DESC,
                        EmailAddressId DESC) AS PrimaryRank
    FROM EmailAddresses
    WHERE IsPrimaryEmail = 1 AND IsDeleted = 0
)
UPDATE EmailAddresses
SET IsPrimaryEmail = 0
WHERE EmailAddressId IN (
    SELECT EmailAddressId FROM RankedEmails WHERE PrimaryRank > 1);");

            // Must run after both updates, or existing duplicates would make the unique index
            // creation fail. Deleted rows fall outside the filter and may stay primary.
            migrationBuilder.CreateIndex(
                name: "UX_PhoneNumbers_OnePrimaryPerMember",
                table: "PhoneNumbers",
                column: "MemberId",
                unique: true,
                filter: "\"IsPrimaryPhone\" = 1 AND \"IsDeleted\" = 0");

            migrationBuilder.CreateIndex(
                name: "UX_EmailAddresses_OnePrimaryPerMember",
                table: "EmailAddresses",
                column: "MemberId",
                unique: true,
                filter: "\"IsPrimaryEmail\" = 1 AND \"IsDeleted\" = 0");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down does not restore primary flags cleared by Up.
            migrationBuilder.DropIndex(
                name: "UX_PhoneNumbers_OnePrimaryPerMember",
                table: "PhoneNumbers");

            migrationBuilder.DropIndex(
                name: "UX_EmailAddresses_OnePrimaryPerMember",
                table: "EmailAddresses");

            migrationBuilder.CreateIndex(
                name: "IX_PhoneNumbers_MemberId",
                table: "PhoneNumbers",
                column: "MemberId");

            migrationBuilder.CreateIndex(
                name: "IX_EmailAddresses_MemberId",
                table: "EmailAddresses",
                column: "MemberId");
        }
    }
}
