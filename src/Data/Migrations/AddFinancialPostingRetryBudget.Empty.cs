using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations;

public partial class AddFinancialPostingRetryBudget : Migration
{
}
