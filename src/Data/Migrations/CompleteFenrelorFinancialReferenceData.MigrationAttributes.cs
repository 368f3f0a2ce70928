using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CharitySync.Data.Migrations;

[DbContext(typeof(CharitySyncDbContext))]
[Migration("20260719184931_CompleteFenrelorFinancialReferenceData")]
public partial class CompleteFenrelorFinancialReferenceData : Migration
{
}
