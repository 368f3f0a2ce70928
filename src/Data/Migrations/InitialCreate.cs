/*
 * Reverses this migration by dropping forty-nine tables, one DropTable call each, in the Down
 * override that Entity Framework Core runs when the migration is rolled back. No rows are copied
 * out first, so a rollback discards all data held in these tables. The calls run in the listed
 * order, and that order encodes which tables must go before others.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace CharitySync.Data.Migrations
{
    public partial class InitialCreate : Migration
    {
#pragma warning disable CA1062
        /// <summary>
        /// The builder records each drop as an operation, and those operations run against the
        /// database in the order recorded. migrationBuilder is used without a null check, and the
        /// argument-validation warning is switched off around this method.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // A table cannot be dropped while another table still references it by foreign key, so
            // tables that point at others are listed first.
            migrationBuilder.DropTable(name: "AttendanceRecords");
            migrationBuilder.DropTable(name: "BankStatementIncomeXrefs");
            migrationBuilder.DropTable(name: "BooleanResponses");
            migrationBuilder.DropTable(name: "BudgetCategories");
            migrationBuilder.DropTable(name: "BudgetExpenses");
            migrationBuilder.DropTable(name: "BudgetItems");
            migrationBuilder.DropTable(name: "DonorTypes");
            migrationBuilder.DropTable(name: "EmailAddresses");
            migrationBuilder.DropTable(name: "EventInstances");
            migrationBuilder.DropTable(name: "FundAllocationPercentages");
            migrationBuilder.DropTable(name: "GroupMemberRoles");
            migrationBuilder.DropTable(name: "GroupPhoneNumbers");
            migrationBuilder.DropTable(name: "GroupToMemberXrefs");
            migrationBuilder.DropTable(name: "IncomeSplitFundAllocation");
            migrationBuilder.DropTable(name: "IncomeTypes");
            migrationBuilder.DropTable(name: "LocalCleanupJobs");
            migrationBuilder.DropTable(name: "MaintenanceTaskAssignments");
            migrationBuilder.DropTable(name: "MeetingGroups");
            migrationBuilder.DropTable(name: "MeetingHeadcounts");
            migrationBuilder.DropTable(name: "MeetingMinutesRevisions");
            migrationBuilder.DropTable(name: "MeetingMinutesTemplates");
            migrationBuilder.DropTable(name: "Meetings");
            migrationBuilder.DropTable(name: "MemberEntityRoleEntity");
            migrationBuilder.DropTable(name: "MembershipDefinitions");
            migrationBuilder.DropTable(name: "MessageLogs");
            migrationBuilder.DropTable(name: "OrganizationMemberRoles");
            migrationBuilder.DropTable(name: "PaymentMethods");
            migrationBuilder.DropTable(name: "PhoneCarriers");
            migrationBuilder.DropTable(name: "PhoneNumbers");
            migrationBuilder.DropTable(name: "RoleToMemberXref");
            migrationBuilder.DropTable(name: "RoleToViewXref");
            migrationBuilder.DropTable(name: "SyncTableStates");
            migrationBuilder.DropTable(name: "TrainingAttendances");
            migrationBuilder.DropTable(name: "TypesOfPhoneLines");
            migrationBuilder.DropTable(name: "UserKeys");
            // From here on come tables that the ones above may reference, such as
            // BankStatementCycles and Funds; each is dropped only after the tables above are gone.
            migrationBuilder.DropTable(name: "BankStatementCycles");
            migrationBuilder.DropTable(name: "EventDefinitions");
            migrationBuilder.DropTable(name: "Funds");
            migrationBuilder.DropTable(name: "Income");
            migrationBuilder.DropTable(name: "MaintenanceTasks");
            migrationBuilder.DropTable(name: "Roles");
            migrationBuilder.DropTable(name: "ViewNames");
            migrationBuilder.DropTable(name: "TrainingSessions");
            migrationBuilder.DropTable(name: "BankAccounts");
            migrationBuilder.DropTable(name: "Groups");
            migrationBuilder.DropTable(name: "MaintenanceAreas");
            migrationBuilder.DropTable(name: "MaintenanceTypes");
            // Members and Organizations close the list, so any earlier table that may hold keys
            // into them has already been dropped.
            migrationBuilder.DropTable(name: "Members");
            migrationBuilder.DropTable(name: "Organizations");
        }
#pragma warning restore CA1062
    }
}
