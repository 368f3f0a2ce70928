/*
 * Extends the finance schema for reconciliation. Up adds nullable reconciliation markers to income
 * and budget expense rows, reconciliation state and an opening balance to bank statement cycles, a
 * new deposit batch table, and indexes on the new reference columns. Down undoes this in three
 * steps: it drops the new table, then the indexes on the existing tables, then the added columns
 * in one SQL batch. Booleans and timestamps are stored as INTEGER, and decimals and dates as TEXT.
 */
using System;
using CharitySync.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20260818032932_AddFinancialReconciliationWorkflow")]
    public partial class AddFinancialReconciliationWorkflow : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so income rows that already exist stay valid with no batch. An income row
            // belongs to a deposit batch by holding that batch's DepositBatchId value.
            migrationBuilder.AddColumn<string>(
                name: "DepositBatchId",
                table: "Income",
                type: "TEXT",
                nullable: true);

            // The Reconciled columns on Income and BudgetExpenses stay null until a row is matched
            // to a statement cycle. The cycle id column is indexed below so rows can be looked up
            // per cycle.
            migrationBuilder.AddColumn<long>(
                name: "ReconciledAtUtc",
                table: "Income",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ReconciledBankStatementCycleId",
                table: "Income",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<long>(
                name: "ReconciledAtUtc",
                table: "BudgetExpenses",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ReconciledBankStatementCycleId",
                table: "BudgetExpenses",
                type: "TEXT",
                nullable: true);

            // A non-nullable column needs a default so that rows already in the table can be
            // filled in. Every existing cycle reads IsReconciled = false, which is stored as 0 in
            // the INTEGER column.
            migrationBuilder.AddColumn<bool>(
                name: "IsReconciled",
                table: "BankStatementCycles",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Existing cycles likewise start with OpeningBalance 0m. The value is held in a TEXT
            // column, like the other decimal amounts in this migration.
            migrationBuilder.AddColumn<decimal>(
                name: "OpeningBalance",
                table: "BankStatementCycles",
                type: "TEXT",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<long>(
                name: "ReconciledAtUtc",
                table: "BankStatementCycles",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ReconciledByMemberId",
                table: "BankStatementCycles",
                type: "TEXT",
                nullable: true);

            // Creates the batch table with the string DepositBatchId as its primary key.
            // RowVersion has a fixed default string, so an insert that leaves it out still meets
            // the NOT NULL rule. Among the status columns, IsLocked and ReconciledAtUtc are
            // required, while the noted-by, locked-at and reconciled-by values may be null.
            migrationBuilder.CreateTable(
                name: "DepositBatches",
                columns: table => new
                {
                    DepositBatchId = table.Column<string>(type: "TEXT", nullable: false),
                    RowVersion = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "01J8Y0Z1A2B3C4D5E6F7G8H9JK"),
                    OrganizationId = table.Column<string>(type: "TEXT", nullable: false),
                    DepositDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Reference = table.Column<string>(type: "TEXT", nullable: true),
                    Total = table.Column<decimal>(type: "TEXT", nullable: false),
                    ReconciledAtUtc = table.Column<long>(type: "INTEGER", nullable: false),
                    ReconciledBankStatementCycleId = table.Column<string>(type: "TEXT", nullable: true),
                    ReconciledByMemberId = table.Column<long>(type: "INTEGER", nullable: true),
                    NotedByCoordinatorAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    NotedByTreasurerAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    NotedByCoordinatorId = table.Column<int>(type: "INTEGER", nullable: true),
                    NotedByTreasurerId = table.Column<int>(type: "INTEGER", nullable: true),
                    IsLocked = table.Column<bool>(type: "INTEGER", nullable: false),
                    LockedAtUtc = table.Column<long>(type: "INTEGER", nullable: true),
                    BankAccountId = table.Column<string>(type: "TEXT", nullable: true),
                    RemoteId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DepositBatches", x => x.DepositBatchId);
                });

            // Indexes on the two new reference columns of Income let queries find all income in
            // one batch, or all income reconciled in one cycle, without scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_Income_DepositBatchId",
                table: "Income",
                column: "DepositBatchId");

            migrationBuilder.CreateIndex(
                name: "IX_Income_ReconciledBankStatementCycleId",
                table: "Income",
                column: "ReconciledBankStatementCycleId");

            migrationBuilder.CreateIndex(
                name: "IX_BudgetExpenses_ReconciledBankStatementCycleId",
                table: "BudgetExpenses",
                column: "ReconciledBankStatementCycleId");

            // A composite index with BankAccountId first. It serves filters on the account alone,
            // or on the account plus a date range, such as one account's deposits between two
            // dates. It does not serve a filter on DepositDate alone. The next index follows the
            // same pattern per organization.
            migrationBuilder.CreateIndex(
                name: "IX_DepositBatches_BankAccountId_DepositDate",
                table: "DepositBatches",
                columns: new[] { "BankAccountId", "DepositDate" });

            migrationBuilder.CreateIndex(
                name: "IX_DepositBatches_OrganizationId_DepositDate",
                table: "DepositBatches",
                columns: new[] { "OrganizationId", "DepositDate" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its two indexes, so Down needs no DropIndex calls
            // for them.
            migrationBuilder.DropTable(
                name: "DepositBatches");

            // The indexes on the new Income and BudgetExpenses columns are removed before the
            // columns themselves, since an index that still covers a column can block the ALTER
            // statements below from dropping it.
            migrationBuilder.DropIndex(
                name: "IX_Income_DepositBatchId",
                table: "Income");

            migrationBuilder.DropIndex(
                name: "IX_Income_ReconciledBankStatementCycleId",
                table: "Income");

            migrationBuilder.DropIndex(
                name: "IX_BudgetExpenses_ReconciledBankStatementCycleId",
                table: "BudgetExpenses");

            // Removes all nine columns that Up added to the three existing tables, in the same
            // order, as a single SQL batch. Because suppressTransaction is false, the batch runs
            // inside the migration's transaction rather than outside it.
            migrationBuilder.Sql(
                "ALTER TABLE \"Income\" DROP COLUMN \"DepositBatchId\";\n" +
                "ALTER TABLE \"Income\" DROP COLUMN \"ReconciledAtUtc\";\n" +
                "ALTER TABLE \"Income\" DROP COLUMN \"ReconciledBankStatementCycleId\";\n" +
                "ALTER TABLE \"BudgetExpenses\" DROP COLUMN \"ReconciledAtUtc\";\n" +
                "ALTER TABLE \"BudgetExpenses\" DROP COLUMN \"ReconciledBankStatementCycleId\";\n" +
                "ALTER TABLE \"BankStatementCycles\" DROP COLUMN \"IsReconciled\";\n" +
                "ALTER TABLE \"BankStatementCycles\" DROP COLUMN \"OpeningBalance\";\n" +
                "ALTER TABLE \"BankStatementCycles\" DROP COLUMN \"ReconciledAtUtc\";\n" +
                "ALTER TABLE \"BankStatementCycles\" DROP COLUMN \"ReconciledByMemberId\";",
                suppressTransaction: false);
        }
    }
}
