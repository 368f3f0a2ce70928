using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CharitySync.Data.Migrations;

[DbContext(typeof(CharitySyncDbContext))]
[Migration("20260817190234_AddRecurringAttendanceMeetings")]
public partial class AddRecurringAttendanceMeetings : Migration { }
