using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20260818121525_CompleteFinancialP2Controls")]
    public partial class CompleteFinancialP2Controls : Migration
    {
    }
}
