using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20260801231328_AddEventRecurrenceEndDate")]
    public partial class AddEventRecurrenceEndDate : Migration
    {
    }
}
