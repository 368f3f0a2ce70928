/*
 * Adds a nullable FundId text column to BudgetExpenses, with an index on it, and on rollback
 * removes that column by rebuilding the table. Up makes two plain schema changes. Down runs one
 * raw SQL batch that creates a replacement table with the other columns, copies all rows across,
 * drops the original, renames the copy into place and recreates the remaining indexes. Any FundId
 * values are lost on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations;

[DbContext(typeof(CharitySyncDbContext))]
[Migration("20260817220000_SeparateExpenseFundFromCategory")]
public class SeparateExpenseFundFromCategory : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable with no default, so existing rows get null and need no backfill.
        migrationBuilder.AddColumn<string>(
            name: "FundId",
            table: "BudgetExpenses",
            type: "TEXT",
            nullable: true);

        migrationBuilder.CreateIndex(
            name: "IX_BudgetExpenses_FundId",
            table: "BudgetExpenses",
            column: "FundId");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // These steps must run in this order: the copy reads from the old table before it is
        // dropped, and the rename succeeds only once the old name is free. Columns are matched by
        // position between the INSERT and SELECT lists, so both lists must keep the same order;
        // FundId appears in neither, which is how it is discarded. Dropping the old table also
        // drops its indexes, including IX_BudgetExpenses_FundId, so only the two listed indexes
        // are rebuilt afterwards.
        migrationBuilder.Sql(@"CREATE TABLE ""BudgetExpenses_rollback"" (
    ""BudgetExpenseId"" TEXT NOT NULL CONSTRAINT ""PK_BudgetExpenses"" PRIMARY KEY,
    ""OrganizationId"" TEXT NOT NULL DEFAULT '01J8Y0Z1A2B3C4D5E6F7G8H9JK',
    ""BudgetCategoryId"" TEXT NULL,
    ""BudgetItemId"" TEXT NULL,
    ""Vendor"" TEXT NULL,
    ""Amount"" TEXT NOT NULL,
    ""Description"" TEXT NULL,
    ""Memo"" TEXT NULL,
    ""DateOccurred"" TEXT NOT NULL,
    ""IsDesignated"" INTEGER NOT NULL,
    ""Cleared"" INTEGER NOT NULL DEFAULT 0,
    ""BankAccountId"" TEXT NULL,
    ""CreatedAtUtc"" INTEGER NULL,
    ""UpdatedAtUtc"" INTEGER NULL,
    ""ServerUpdatedAtUtc"" INTEGER NULL,
    ""Version"" INTEGER NULL,
    ""Lamport"" INTEGER NULL,
    ""IsDeleted"" INTEGER NOT NULL,
    ""DeletedAtUtc"" INTEGER NULL,
    ""LastModifiedByDeviceId"" TEXT NULL,
    ""LastModifiedByUserId"" TEXT NULL,
    CONSTRAINT ""FK_BudgetExpenses_BankAccounts_BankAccountId""
        FOREIGN KEY (""BankAccountId"") REFERENCES ""BankAccounts"" (""BankAccountId"") ON DELETE SET NULL,
    CONSTRAINT ""FK_BudgetExpenses_Organizations_OrganizationId""
        FOREIGN KEY (""OrganizationId"") REFERENCES ""Organizations"" (""OrganizationId"") ON DELETE CASCADE
);

INSERT INTO ""BudgetExpenses_rollback"" (
    ""BudgetExpenseId"", ""OrganizationId"", ""BudgetCategoryId"", ""BudgetItemId"", ""Vendor"",
    ""Amount"", ""Description"", ""Memo"", ""DateOccurred"", ""IsDesignated"", ""Cleared"",
    ""BankAccountId"", ""CreatedAtUtc"", ""UpdatedAtUtc"", ""ServerUpdatedAtUtc"", ""Version"",
    ""Lamport"", ""IsDeleted"", ""DeletedAtUtc"", ""LastModifiedByDeviceId"", ""LastModifiedByUserId"")
SELECT
    ""BudgetExpenseId"", ""OrganizationId"", ""BudgetCategoryId"", ""BudgetItemId"", ""Vendor"",
    ""Amount"", ""Description"", ""Memo"", ""DateOccurred"", ""IsDesignated"", ""Cleared"",
    ""BankAccountId"", ""CreatedAtUtc"", ""UpdatedAtUtc"", ""ServerUpdatedAtUtc"", ""Version"",
    ""Lamport"", ""IsDeleted"", ""DeletedAtUtc"", ""LastModifiedByDeviceId"", ""LastModifiedByUserId""
FROM ""BudgetExpenses"";

DROP TABLE ""BudgetExpenses"";
ALTER TABLE ""BudgetExpenses_rollback"" RENAME TO ""BudgetExpenses"";
CREATE INDEX ""IX_BudgetExpenses_BankAccountId"" ON ""BudgetExpenses"" (""BankAccountId"");
CREATE INDEX ""IX_BudgetExpenses_OrganizationId_DateOccurred""
    ON ""BudgetExpenses"" (""OrganizationId"", ""DateOccurred"");");
    }
}
