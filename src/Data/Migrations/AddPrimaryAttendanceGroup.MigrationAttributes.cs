#pragma warning disable CA1814

namespace CharitySync.Data.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(CharitySyncDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260816132502_AddPrimaryAttendanceGroup")]
    public partial class AddPrimaryAttendanceGroup : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
