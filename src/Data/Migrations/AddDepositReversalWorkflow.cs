using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using CharitySync.Data;

#nullable disable

namespace CharitySync.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20260818114736_AddDepositReversalWorkflow")]
    public partial class AddDepositReversalWorkflow : Migration
    {
    }
}
