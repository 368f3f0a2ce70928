/*
 * Adds email-related columns to the MessageLogs table and backfills the delivery channel for
 * existing rows. Up adds a required DeliveryChannel column, derives its value from IsCall, then
 * adds three nullable text columns. Down drops all four columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20260803150115_AddEmailMessaging")]
    public partial class AddEmailMessaging : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "DeliveryChannel",
                table: "MessageLogs",
                type: "TEXT",
                nullable: false,
                defaultValue: "sms");

            // This must run after the AddColumn above because it writes the new column. Without
            // it, every existing row, calls included, would keep the default "sms". Example: a row
            // with IsCall = 1 becomes 'call', and any other value becomes 'sms'.
            migrationBuilder.Sql("UPDATE MessageLogs SET DeliveryChannel = CASE WHEN IsCall = 1 THEN 'call' ELSE 'sms' END;");

            // This column and the next two are nullable, so existing SMS and call rows, which have
            // no addresses or subject, need no value.
            migrationBuilder.AddColumn<string>(
                name: "FromAddress",
                table: "MessageLogs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Subject",
                table: "MessageLogs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ToAddress",
                table: "MessageLogs",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping this column loses the stored channel values. This migration never changes
            // IsCall, so that column still records which rows are calls.
            migrationBuilder.DropColumn(
                name: "DeliveryChannel",
                table: "MessageLogs");

            migrationBuilder.DropColumn(
                name: "FromAddress",
                table: "MessageLogs");

            migrationBuilder.DropColumn(
                name: "Subject",
                table: "MessageLogs");

            migrationBuilder.DropColumn(
                name: "ToAddress",
                table: "MessageLogs");
        }
    }
}
