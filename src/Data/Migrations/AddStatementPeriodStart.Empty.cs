using Microsoft.EntityFrameworkCore.Migrations;

namespace CharitySync.Data.Migrations
{
    public partial class AddStatementPeriodStart : Migration
    {
    }
}
