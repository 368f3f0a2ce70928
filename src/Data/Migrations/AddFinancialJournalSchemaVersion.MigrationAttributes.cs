using CharitySync.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations
{
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20260818193932_AddFinancialJournalSchemaVersion")]
    public partial class AddFinancialJournalSchemaVersion : Migration
    {
    }
}
