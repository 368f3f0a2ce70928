/*
 * Seeds standard donor types, income types and payment methods for one organization, found by its
 * trimmed, case-insensitive name, and removes them again on rollback. Up runs three INSERT …
 * SELECT statements. Each one cross-joins the matched organization with a fixed list of names and
 * skips any name the organization already has as a non-deleted row. Down finds the seeded rows by
 * the id prefixes that Up gives them.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20260719184931_CompleteFenrelorFinancialReferenceData")]
    public partial class CompleteFenrelorFinancialReferenceData : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each statement adds one row per standard name for each non-deleted organization
            // whose name matches. With zero matches it inserts nothing, and a rerun inserts only
            // the names still missing. NOT EXISTS compares trimmed, lowercased names, so an
            // existing "cash " blocks 'Cash'. Ids are a fixed prefix plus 20 lowercase hex
            // characters from 10 random bytes. Timestamps are milliseconds since the Unix epoch:
            // julianday minus 2440587.5 gives days since the epoch, times 86,400,000, so 1.5 days
            // gives 129,600,000. Version and Lamport start at 1.
            migrationBuilder.Sql(@"WITH standard(""Name"") AS
(
    VALUES ('Individual'), ('Org'), ('Anonymous')
)
INSERT INTO ""DonorTypes""
    (""DonorTypeId"", ""Name"", ""OrganizationId"", ""CreatedAtUtc"", ""UpdatedAtUtc"", ""Version"", ""Lamport"", ""IsDeleted"")
SELECT
    'fenrelor-standard-donor-' || lower(hex(randomblob(10))),
    standard.""Name"",
    organization.""OrganizationId"",
    CAST((julianday('now') - 2440587.5) * 86400000 AS INTEGER),
    CAST((julianday('now') - 2440587.5) * 86400000 AS INTEGER),
    1,
    1,
    0
FROM ""Organizations"" organization
CROSS JOIN standard
WHERE lower(trim(organization.""Name"")) = 'harbor light fellowship'
  AND organization.""IsDeleted"" = 0
  AND NOT EXISTS
  (
      SELECT 1
      FROM ""DonorTypes"" existing
      WHERE existing.""OrganizationId"" = organization.""OrganizationId""
        AND existing.""IsDeleted"" = 0
        AND lower(trim(existing.""Name"")) = lower(trim(standard.""Name""))
  );

WITH standard(""Name"") AS
(
    VALUES
        ('Donations Unrestricted'),
        ('Donations Restricted'),
        ('Donations In-Kind'),
        ('Grants'),
        ('Program Revenue'),
        ('Event Revenue'),
        ('Membership Fees'),
        ('Sponsorships'),
        ('Merchandise Sales'),
        ('Investment Income'),
        ('Rental Income'),
        ('Account Interest')
)
INSERT INTO ""IncomeTypes""
    (""IncomeTypeId"", ""Name"", ""OrganizationId"", ""CreatedAtUtc"", ""UpdatedAtUtc"", ""Version"", ""Lamport"", ""IsDeleted"")
SELECT
    'fenrelor-standard-income-' || lower(hex(randomblob(10))),
    standard.""Name"",
    organization.""OrganizationId"",
    CAST((julianday('now') - 2440587.5) * 86400000 AS INTEGER),
    CAST((julianday('now') - 2440587.5) * 86400000 AS INTEGER),
    1,
    1,
    0
FROM ""Organizations"" organization
CROSS JOIN standard
WHERE lower(trim(organization.""Name"")) = 'harbor light fellowship'
  AND organization.""IsDeleted"" = 0
  AND NOT EXISTS
  (
      SELECT 1
      FROM ""IncomeTypes"" existing
      WHERE existing.""OrganizationId"" = organization.""OrganizationId""
        AND existing.""IsDeleted"" = 0
        AND lower(trim(existing.""Name"")) = lower(trim(standard.""Name""))
  );

WITH standard(""Name"") AS
(
    VALUES ('Cash'), ('Check'), ('CC'), ('Digital'), ('ACH'), ('In-Kind')
)
INSERT INTO ""PaymentMethods""
    (""PaymentMethodId"", ""Name"", ""OrganizationId"", ""CreatedAtUtc"", ""UpdatedAtUtc"", ""Version"", ""Lamport"", ""IsDeleted"")
SELECT
    'fenrelor-standard-payment-' || lower(hex(randomblob(10))),
    standard.""Name"",
    organization.""OrganizationId"",
    CAST((julianday('now') - 2440587.5) * 86400000 AS INTEGER),
    CAST((julianday('now') - 2440587.5) * 86400000 AS INTEGER),
    1,
    1,
    0
FROM ""Organizations"" organization
CROSS JOIN standard
WHERE lower(trim(organization.""Name"")) = 'harbor light fellowship'
  AND organization.""IsDeleted"" = 0
  AND NOT EXISTS
  (
      SELECT 1
      FROM ""PaymentMethods"" existing
      WHERE existing.""OrganizationId"" = organization.""OrganizationId""
        AND existing.""IsDeleted"" = 0
        AND lower(trim(existing.""Name"")) = lower(trim(standard.""Name""))
  );");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Deletes match on the id prefix only. Rows that existed before Up were skipped by its
            // NOT EXISTS checks and keep their own ids, so they stay in place. Every row whose id
            // carries one of these prefixes is removed, whether or not it is marked deleted.
            migrationBuilder.Sql(@"DELETE FROM ""DonorTypes"" WHERE ""DonorTypeId"" LIKE 'fenrelor-standard-donor-%';
DELETE FROM ""IncomeTypes"" WHERE ""IncomeTypeId"" LIKE 'fenrelor-standard-income-%';
DELETE FROM ""PaymentMethods"" WHERE ""PaymentMethodId"" LIKE 'fenrelor-standard-payment-%';");
        }
    }
}
