#nullable disable

namespace CharitySync.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddEmailMessaging : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
