/*
 * Adds three nullable recurrence-end columns to the EventDefinitions table and removes them again
 * on rollback. Up and Down touch the same three columns, so reverting restores the table's earlier
 * shape, but any values written to these columns are lost.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CharitySync.Data.Migrations;

/// <inheritdoc />
[DbContext(typeof(CharitySyncDbContext))]
[Migration("20260801231328_AddEventRecurrenceEndDate")]
public partial class AddEventRecurrenceEndDate : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Because the column is nullable, existing rows get NULL and need no default value. The
        // DateTime is stored in a TEXT column.
        migrationBuilder.AddColumn<DateTime>(
            name: "RecurrenceEndDate",
            table: "EventDefinitions",
            type: "TEXT",
            nullable: true);

        // The end mode is stored as a string rather than a number.
        migrationBuilder.AddColumn<string>(
            name: "RecurrenceEndMode",
            table: "EventDefinitions",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<int>(
            name: "RecurrenceOccurrenceCount",
            table: "EventDefinitions",
            type: "INTEGER",
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column deletes every stored end date for good.
        migrationBuilder.DropColumn(
            name: "RecurrenceEndDate",
            table: "EventDefinitions");

        migrationBuilder.DropColumn(
            name: "RecurrenceEndMode",
            table: "EventDefinitions");

        migrationBuilder.DropColumn(
            name: "RecurrenceOccurrenceCount",
            table: "EventDefinitions");
    }
}
