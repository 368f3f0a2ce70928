#pragma warning disable CS0105,SA1598
namespace CharitySync.Data.Migrations;

using CharitySync.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

[DbContext(typeof(CharitySyncDbContext))]
[Migration("20260818213416_AddHouseholdPrivacyControls")]
public partial class AddHouseholdPrivacyControls : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<bool>(name: "CanCheckInHouseholdMembers", table: "OrganizationMemberships", type: "INTEGER", nullable: false, defaultValue: false);

        migrationBuilder.AddColumn<DateTime>(name: "DateOfBirth", table: "OrganizationMemberships", type: "TEXT", nullable: true);

        migrationBuilder.AddColumn<int>(name: "HouseholdGivingAccess", table: "OrganizationMemberships", type: "INTEGER", nullable: false, defaultValue: 0);

        migrationBuilder.AddColumn<int>(name: "HouseholdRelationship", table: "OrganizationMemberships", type: "INTEGER", nullable: false, defaultValue: 0);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(name: "CanCheckInHouseholdMembers", table: "OrganizationMemberships");

        migrationBuilder.DropColumn(name: "DateOfBirth", table: "OrganizationMemberships");

        migrationBuilder.DropColumn(name: "HouseholdGivingAccess", table: "OrganizationMemberships");

        migrationBuilder.DropColumn(name: "HouseholdRelationship", table: "OrganizationMemberships");
    }
}
