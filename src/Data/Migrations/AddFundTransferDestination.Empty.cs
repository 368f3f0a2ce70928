using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CharitySync.Data.Migrations
{
    public partial class AddFundTransferDestination : Migration
    {
    }
}
