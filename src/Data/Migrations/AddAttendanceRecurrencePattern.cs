/*
 * Adds a required RecurrencePattern column to Meetings, then fills in blank meeting names and
 * derives each row's pattern from the existing recurrence fields. Down drops only the column, so
 * the names filled in by Up remain.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations;

[DbContext(typeof(CharitySyncDbContext))]
[Migration("20260817203000_AddAttendanceRecurrencePattern")]
public class AddAttendanceRecurrencePattern : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<string>(
            name: "RecurrencePattern",
            table: "Meetings",
            type: "TEXT",
            nullable: false,
            defaultValue: "None");

        // Only blank or null names are rewritten, and the group's trimmed name wins when it is
        // non-empty: a name of '  ' in group 'Choir' becomes 'Choir', otherwise the fixed fallback
        // is used.
        migrationBuilder.Sql(@"UPDATE Meetings
SET MeetingName = COALESCE(
    NULLIF(TRIM(MeetingName), ''),
    (SELECT NULLIF(TRIM(Groups.GroupName), '') FROM Groups WHERE Groups.GroupId = Meetings.GroupId),
    'Attendance meeting')
WHERE MeetingName IS NULL OR TRIM(MeetingName) = '';");

        // The interval-2 test must come before the plain recurring case; for example, interval 3
        // gives 'Weekly' and non-recurring rows get 'None'.
        migrationBuilder.Sql(@"UPDATE Meetings
SET RecurrencePattern = CASE
    WHEN IsRecurring = 1 AND RecurrenceIntervalWeeks = 2 THEN 'Biweekly'
    WHEN IsRecurring = 1 THEN 'Weekly'
    ELSE 'None'
END;");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(
            name: "RecurrencePattern",
            table: "Meetings");
    }
}
