using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20260731221709_AddOrganizationPeopleColumnsAndDonorTypeMemberSelectionDefaults")]
    public partial class AddOrganizationPeopleColumnsAndDonorTypeMemberSelectionDefaults : Migration
    {
    }
}
