using CharitySync.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace CharitySync.Data.Migrations
{
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20260913225322_AddFinancialQueryIndexes")]
    public partial class AddFinancialQueryIndexes : Migration
    {
    }
}
