using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations
{
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20260718221428_RemoveLocalPasswordStorage")]
    public partial class RemoveLocalPasswordStorage : Migration
    {
    }
}
