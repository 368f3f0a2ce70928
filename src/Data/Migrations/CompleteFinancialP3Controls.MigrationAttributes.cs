using Microsoft.EntityFrameworkCore.Migrations;

namespace CharitySync.Data.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(CharitySyncDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.MigrationAttribute("20260818124743_CompleteFinancialP3Controls")]
public partial class CompleteFinancialP3Controls : Migration
{
}
