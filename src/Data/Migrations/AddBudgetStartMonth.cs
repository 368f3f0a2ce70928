/*
 * Adds an integer StartMonth column to BudgetItems and backfills it from the month amount columns
 * for items not paid monthly or twice a month; reverting drops the column again.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations
{
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20260819150000_AddBudgetStartMonth")]
    public class AddBudgetStartMonth : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable with default 1, so every existing row holds a value before the backfill
            // runs.
            migrationBuilder.AddColumn<int>(
                name: "StartMonth",
                table: "BudgetItems",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);

            // Picks the first month whose amount cast to REAL is nonzero, e.g. Jan 0, Feb 0, Mar
            // 50 gives 3; all-zero rows, null frequencies and monthly or twice-a-month items
            // (case-insensitive) keep 1.
            migrationBuilder.Sql(@"UPDATE BudgetItems
SET StartMonth = CASE
    WHEN CAST(Jan AS REAL) <> 0 THEN 1
    WHEN CAST(Feb AS REAL) <> 0 THEN 2
    WHEN CAST(Mar AS REAL) <> 0 THEN 3
    WHEN CAST(Apr AS REAL) <> 0 THEN 4
    WHEN CAST(May AS REAL) <> 0 THEN 5
    WHEN CAST(Jun AS REAL) <> 0 THEN 6
    WHEN CAST(Jul AS REAL) <> 0 THEN 7
    WHEN CAST(Aug AS REAL) <> 0 THEN 8
    WHEN CAST(Sep AS REAL) <> 0 THEN 9
    WHEN CAST(Oct AS REAL) <> 0 THEN 10
    WHEN CAST(Nov AS REAL) <> 0 THEN 11
    WHEN CAST(Dec AS REAL) <> 0 THEN 12
    ELSE 1
END
WHERE FrequencyPaid IS NOT NULL
  AND lower(FrequencyPaid) NOT IN ('monthly', 'twice a month');");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Discards the backfilled values; rerunning Up recomputes them.
            migrationBuilder.DropColumn(
                name: "StartMonth",
                table: "BudgetItems");
        }
    }
}
