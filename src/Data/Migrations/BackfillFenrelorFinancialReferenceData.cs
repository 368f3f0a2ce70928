/*
 * An EF Core migration whose Up runs one raw SQLite batch for the single organization matched by
 * its trimmed, lowercased name. The batch gives that organization its own copies of the donor
 * types, income types and payment methods its live income rows reference, then ensures a live
 * financial defaults row with each default filled where possible. Income rows are not re-pointed
 * at the copies; they keep the ids they already had. Down reverses the work using only the id
 * prefixes that Up writes: it clears defaults that point at copies, removes the defaults row Up
 * created, and then deletes the copies. Both directions are plain SQL strings, and functions such
 * as julianday, randomblob and hex are SQLite functions, so the batch depends on that database.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CharitySync.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CharitySyncDbContext))]
    [Migration("20260719184329_BackfillFenrelorFinancialReferenceData")]
    public partial class BackfillFenrelorFinancialReferenceData : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // This is SQL text, not a C# value: interpolation splices it into each statement, and
            // SQLite evaluates it at every use. julianday('now') counts days from the Julian
            // epoch, and 2440587.5 is the Julian day of 1970-01-01 00:00 UTC, so the difference is
            // days since the Unix epoch. Multiplying by 86400000 turns that into milliseconds, and
            // CAST drops the fraction. For example, a Julian day of 2440588.75 gives 1.25 days, or
            // 108000000 ms. Changing this expression changes every CreatedAtUtc and UpdatedAtUtc
            // that Up writes.
            const string timestamp = "CAST((julianday('now') - 2440587.5) * 86400000 AS INTEGER)";

            // Copies every live donor type, income type and payment method that the organization's
            // live income rows point at, even when that category belongs to another organization,
            // into the organization's own lists. Names are matched after trimming and lowercasing,
            // so the GROUP BY keeps one copy per name, and NOT EXISTS skips names the organization
            // already has. Running this again adds nothing new. New ids carry an
            // 'fenrelor-backfill-' prefix plus 20 random hex characters, and Down relies on that
            // prefix to find its rows. The defaults insert and update must come after the copies
            // so the lookups can see them. Each default prefers a named category ('individual',
            // 'check', or 'donation(s) unrestricted') and otherwise falls back to the first by
            // Name. The insert runs only when the organization has no live defaults row. The
            // update fills only null columns and never replaces a chosen default, though it still
            // refreshes UpdatedAtUtc. If the organization has no category of a kind, that default
            // stays null.
            migrationBuilder.Sql($@"
INSERT INTO ""DonorTypes""
    (""DonorTypeId"", ""Name"", ""Description"", ""OrganizationId"", ""CreatedAtUtc"", ""UpdatedAtUtc"", ""Version"", ""Lamport"", ""IsDeleted"")
SELECT
    'fenrelor-backfill-donor-' || lower(hex(randomblob(10))),
    source.""Name"",
    max(source.""Description""),
    organization.""OrganizationId"",
    {timestamp},
    {timestamp},
    1,
    1,
    0
FROM ""Organizations"" organization
JOIN ""Income"" income
    ON income.""OrganizationId"" = organization.""OrganizationId""
   AND income.""IsDeleted"" = 0
JOIN ""DonorTypes"" source
    ON source.""DonorTypeId"" = income.""DonorTypeId""
   AND source.""IsDeleted"" = 0
WHERE lower(trim(organization.""Name"")) = 'fenrelor ucc zalteria'
  AND NOT EXISTS
  (
      SELECT 1
      FROM ""DonorTypes"" existing
      WHERE existing.""OrganizationId"" = organization.""OrganizationId""
        AND existing.""IsDeleted"" = 0
        AND lower(trim(existing.""Name"")) = lower(trim(source.""Name""))
  )
GROUP BY organization.""OrganizationId"", lower(trim(source.""Name""));

INSERT INTO ""IncomeTypes""
    (""IncomeTypeId"", ""Name"", ""Description"", ""OrganizationId"", ""CreatedAtUtc"", ""UpdatedAtUtc"", ""Version"", ""Lamport"", ""IsDeleted"")
SELECT
    'fenrelor-backfill-income-' || lower(hex(randomblob(10))),
    source.""Name"",
    max(source.""Description""),
    organization.""OrganizationId"",
    {timestamp},
    {timestamp},
    1,
    1,
    0
FROM ""Organizations"" organization
JOIN ""Income"" income
    ON income.""OrganizationId"" = organization.""OrganizationId""
   AND income.""IsDeleted"" = 0
JOIN ""IncomeTypes"" source
    ON source.""IncomeTypeId"" = income.""IncomeTypeId""
   AND source.""IsDeleted"" = 0
WHERE lower(trim(organization.""Name"")) = 'fenrelor ucc zalteria'
  AND NOT EXISTS
  (
      SELECT 1
      FROM ""IncomeTypes"" existing
      WHERE existing.""OrganizationId"" = organization.""OrganizationId""
        AND existing.""IsDeleted"" = 0
        AND lower(trim(existing.""Name"")) = lower(trim(source.""Name""))
  )
GROUP BY organization.""OrganizationId"", lower(trim(source.""Name""));

INSERT INTO ""PaymentMethods""
    (""PaymentMethodId"", ""Name"", ""Description"", ""OrganizationId"", ""CreatedAtUtc"", ""UpdatedAtUtc"", ""Version"", ""Lamport"", ""IsDeleted"")
SELECT
    'fenrelor-backfill-payment-' || lower(hex(randomblob(10))),
    source.""Name"",
    max(source.""Description""),
    organization.""OrganizationId"",
    {timestamp},
    {timestamp},
    1,
    1,
    0
FROM ""Organizations"" organization
JOIN ""Income"" income
    ON income.""OrganizationId"" = organization.""OrganizationId""
   AND income.""IsDeleted"" = 0
JOIN ""PaymentMethods"" source
    ON source.""PaymentMethodId"" = income.""PaymentMethodId""
   AND source.""IsDeleted"" = 0
WHERE lower(trim(organization.""Name"")) = 'fenrelor ucc zalteria'
  AND NOT EXISTS
  (
      SELECT 1
      FROM ""PaymentMethods"" existing
      WHERE existing.""OrganizationId"" = organization.""OrganizationId""
        AND existing.""IsDeleted"" = 0
        AND lower(trim(existing.""Name"")) = lower(trim(source.""Name""))
  )
GROUP BY organization.""OrganizationId"", lower(trim(source.""Name""));

INSERT INTO ""OrganizationFinancialDefaults""
    (""OrganizationFinancialDefaultsId"", ""OrganizationId"", ""DefaultDonorTypeId"", ""DefaultPaymentMethodId"", ""DefaultIncomeTypeId"", ""CreatedAtUtc"", ""UpdatedAtUtc"", ""Version"", ""Lamport"", ""IsDeleted"")
SELECT
    'fenrelor-backfill-defaults-' || lower(hex(randomblob(10))),
    organization.""OrganizationId"",
    COALESCE(
        (SELECT value.""DonorTypeId"" FROM ""DonorTypes"" value WHERE value.""OrganizationId"" = organization.""OrganizationId"" AND value.""IsDeleted"" = 0 AND lower(trim(value.""Name"")) = 'individual' LIMIT 1),
        (SELECT value.""DonorTypeId"" FROM ""DonorTypes"" value WHERE value.""OrganizationId"" = organization.""OrganizationId"" AND value.""IsDeleted"" = 0 ORDER BY value.""Name"" LIMIT 1)),
    COALESCE(
        (SELECT value.""PaymentMethodId"" FROM ""PaymentMethods"" value WHERE value.""OrganizationId"" = organization.""OrganizationId"" AND value.""IsDeleted"" = 0 AND lower(trim(value.""Name"")) = 'check' LIMIT 1),
        (SELECT value.""PaymentMethodId"" FROM ""PaymentMethods"" value WHERE value.""OrganizationId"" = organization.""OrganizationId"" AND value.""IsDeleted"" = 0 ORDER BY value.""Name"" LIMIT 1)),
    COALESCE(
        (SELECT value.""IncomeTypeId"" FROM ""IncomeTypes"" value WHERE value.""OrganizationId"" = organization.""OrganizationId"" AND value.""IsDeleted"" = 0 AND lower(trim(value.""Name"")) IN ('donation unrestricted', 'donations unrestricted') LIMIT 1),
        (SELECT value.""IncomeTypeId"" FROM ""IncomeTypes"" value WHERE value.""OrganizationId"" = organization.""OrganizationId"" AND value.""IsDeleted"" = 0 ORDER BY value.""Name"" LIMIT 1)),
    {timestamp},
    {timestamp},
    1,
    1,
    0
FROM ""Organizations"" organization
WHERE lower(trim(organization.""Name"")) = 'fenrelor ucc zalteria'
  AND organization.""IsDeleted"" = 0
  AND NOT EXISTS
  (
      SELECT 1
      FROM ""OrganizationFinancialDefaults"" defaults
      WHERE defaults.""OrganizationId"" = organization.""OrganizationId""
        AND defaults.""IsDeleted"" = 0
  );

UPDATE ""OrganizationFinancialDefaults""
SET ""DefaultDonorTypeId"" = COALESCE(
        ""DefaultDonorTypeId"",
        (SELECT value.""DonorTypeId"" FROM ""DonorTypes"" value WHERE value.""OrganizationId"" = ""OrganizationFinancialDefaults"".""OrganizationId"" AND value.""IsDeleted"" = 0 AND lower(trim(value.""Name"")) = 'individual' LIMIT 1),
        (SELECT value.""DonorTypeId"" FROM ""DonorTypes"" value WHERE value.""OrganizationId"" = ""OrganizationFinancialDefaults"".""OrganizationId"" AND value.""IsDeleted"" = 0 ORDER BY value.""Name"" LIMIT 1)),
    ""DefaultPaymentMethodId"" = COALESCE(
        ""DefaultPaymentMethodId"",
        (SELECT value.""PaymentMethodId"" FROM ""PaymentMethods"" value WHERE value.""OrganizationId"" = ""OrganizationFinancialDefaults"".""OrganizationId"" AND value.""IsDeleted"" = 0 AND lower(trim(value.""Name"")) = 'check' LIMIT 1),
        (SELECT value.""PaymentMethodId"" FROM ""PaymentMethods"" value WHERE value.""OrganizationId"" = ""OrganizationFinancialDefaults"".""OrganizationId"" AND value.""IsDeleted"" = 0 ORDER BY value.""Name"" LIMIT 1)),
    ""DefaultIncomeTypeId"" = COALESCE(
        ""DefaultIncomeTypeId"",
        (SELECT value.""IncomeTypeId"" FROM ""IncomeTypes"" value WHERE value.""OrganizationId"" = ""OrganizationFinancialDefaults"".""OrganizationId"" AND value.""IsDeleted"" = 0 AND lower(trim(value.""Name"")) IN ('donation unrestricted', 'donations unrestricted') LIMIT 1),
        (SELECT value.""IncomeTypeId"" FROM ""IncomeTypes"" value WHERE value.""OrganizationId"" = ""OrganizationFinancialDefaults"".""OrganizationId"" AND value.""IsDeleted"" = 0 ORDER BY value.""Name"" LIMIT 1)),
    ""UpdatedAtUtc"" = {timestamp}
WHERE ""IsDeleted"" = 0
  AND ""OrganizationId"" IN
  (
      SELECT ""OrganizationId""
      FROM ""Organizations""
      WHERE lower(trim(""Name"")) = 'fenrelor ucc zalteria'
        AND ""IsDeleted"" = 0
  );
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Order matters: defaults columns that hold a copied id are set to NULL first, so no
            // surviving defaults row keeps an id whose row is about to be deleted. Next the
            // defaults rows Up created are deleted, and only then the copied categories. Unlike
            // Up, this UPDATE does not filter on IsDeleted, so soft-deleted rows are cleared too,
            // and the deletes remove rows rather than setting IsDeleted. A default Up filled with
            // a category the organization already owned has no prefix and stays, and UpdatedAtUtc
            // values that Up refreshed are not restored. The deletes match on prefix alone, with
            // no organization filter.
            migrationBuilder.Sql(@"
UPDATE ""OrganizationFinancialDefaults""
SET ""DefaultDonorTypeId"" = CASE WHEN ""DefaultDonorTypeId"" LIKE 'fenrelor-backfill-donor-%' THEN NULL ELSE ""DefaultDonorTypeId"" END,
    ""DefaultPaymentMethodId"" = CASE WHEN ""DefaultPaymentMethodId"" LIKE 'fenrelor-backfill-payment-%' THEN NULL ELSE ""DefaultPaymentMethodId"" END,
    ""DefaultIncomeTypeId"" = CASE WHEN ""DefaultIncomeTypeId"" LIKE 'fenrelor-backfill-income-%' THEN NULL ELSE ""DefaultIncomeTypeId"" END
WHERE ""OrganizationId"" IN
(
    SELECT ""OrganizationId""
    FROM ""Organizations""
    WHERE lower(trim(""Name"")) = 'fenrelor ucc zalteria'
);

DELETE FROM ""OrganizationFinancialDefaults""
WHERE ""OrganizationFinancialDefaultsId"" LIKE 'fenrelor-backfill-defaults-%';

DELETE FROM ""DonorTypes"" WHERE ""DonorTypeId"" LIKE 'fenrelor-backfill-donor-%';
DELETE FROM ""IncomeTypes"" WHERE ""IncomeTypeId"" LIKE 'fenrelor-backfill-income-%';
DELETE FROM ""PaymentMethods"" WHERE ""PaymentMethodId"" LIKE 'fenrelor-backfill-payment-%';
");
        }
    }
}
