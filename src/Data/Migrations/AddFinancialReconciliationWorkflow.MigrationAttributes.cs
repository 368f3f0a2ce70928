using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace CharitySync.Data.Migrations
{
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20260818032932_AddFinancialReconciliationWorkflow")]
    public partial class AddFinancialReconciliationWorkflow : Migration
    {
    }
}
