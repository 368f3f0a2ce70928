using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20260720173551_AddAuthorizedCacheGrants")]
    public partial class AddAuthorizedCacheGrants : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
