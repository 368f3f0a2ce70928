using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using CharitySync.Data;

#nullable disable

namespace CharitySync.Data.Migrations
{
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20260719114408_RemoveLegacyOrganizationRoleFields")]
    /// <inheritdoc />
    public partial class RemoveLegacyOrganizationRoleFields : Migration
    {
    }
}
