using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CharitySync.Data.Migrations
{
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20260722002803_AddDefaultMessagingGroup")]
    public partial class AddDefaultMessagingGroup : Migration
    {
    }
}
