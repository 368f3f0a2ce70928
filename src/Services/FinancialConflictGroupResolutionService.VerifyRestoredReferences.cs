/*
 * Checks that every reference carried by a snapshot's records still resolves inside the snapshot's
 * organization, and throws InvalidOperationException at the first record that fails. It only reads
 * the database and writes nothing. For Income records it first confirms the donor exists as a
 * member and holds a membership in that organization. It then looks up each listed reference
 * column through FindReferenceAsync. The owning organization is read from the EF model's
 * OrganizationId property. Deposit batches and statement cycles must also name the same bank
 * account as the record.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace CharitySync.Services;

public sealed partial class FinancialConflictGroupResolutionService : IFinancialConflictGroupResolutionService
{
    static async Task VerifyRestoredReferencesAsync(
        CharitySyncDbContext db,
        FinancialConflictGroupSnapshot snapshot,
        CancellationToken ct)
    {
        foreach (var record in snapshot.Records)
        {
            // Only Income records are checked for a donor. Every other table gets null here, so
            // the donor check is skipped.
            var donor = record.TableName == "Income" ? Text(record.Record, "DonorId") : null;
            // IgnoreQueryFilters makes rows hidden by global query filters count as present. Both
            // the member row and the organization membership must exist.
            if (!string.IsNullOrEmpty(donor) &&
                (!await db.Members.IgnoreQueryFilters()
                        .AnyAsync(member => member.MemberId == donor, ct)
                        .ConfigureAwait(false) ||
                    !await db.OrganizationMemberships.IgnoreQueryFilters()
                        .AnyAsync(membership => membership.OrganizationId == snapshot.OrganizationId &&
                            membership.MemberId == donor, ct)
                        .ConfigureAwait(false)))
            {
                throw new InvalidOperationException(
                    Key(record) + " needs the retained donor Members/" + donor +
                    " and its original organization membership. Restore the original scoped donor references; " +
                    "no cross-organization donor or placeholder was assigned.");
            }

            // One shared list serves every table. Columns that a record lacks or leaves empty are
            // skipped by the check below.
            var references = new (string Column, string Table)[]
            {
                ("FundId", "Funds"),
                ("EnteredFundId", "Funds"),
                ("SelectedFundId", "Funds"),
                ("OriginalFundId1", "Funds"),
                ("OriginalFundId2", "Funds"),
                ("OverrideFundId1", "Funds"),
                ("OverrideFundId2", "Funds"),
                ("BankAccountId", "BankAccounts"),
                ("IncomeTypeId", "IncomeTypes"),
                ("PaymentMethodId", "PaymentMethods"),
                ("DonorTypeId", "DonorTypes"),
                ("ExpenseVendorId", "ExpenseVendors"),
                ("BudgetCategoryId", "BudgetCategories"),
                ("BudgetItemId", "BudgetItems"),
                ("DepositBatchId", "DepositBatches"),
                ("ReconciledBankStatementCycleId", "BankStatementCycles"),
            };
            foreach (var (column, table) in references)
            {
                var id = Text(record.Record, column);
                if (string.IsNullOrEmpty(id))
                    continue;

                var reference = await FindReferenceAsync(db, table, id, ct).ConfigureAwait(false);
                // Single throws unless exactly one mapped entity type uses this table name.
                var entityType = db.Model.GetEntityTypes().Single(type => type.GetTableName() == table);
                // If the entity has no OrganizationId property, or that property has no
                // PropertyInfo, organizationId ends up null.
                var organizationId = reference is null
                    ? null
                    : ((IReadOnlyPropertyBase?)entityType.FindProperty("OrganizationId"))
                        ?.PropertyInfo?.GetValue(reference)?.ToString();
                // Only IncomeTypes, PaymentMethods and DonorTypes may have an empty organization.
                // For example, a PaymentMethods row with an empty OrganizationId passes, but a
                // Funds row with one fails, because empty never equals the snapshot's
                // organization.
                if (reference is null ||
                    (organizationId != snapshot.OrganizationId &&
                        !(string.IsNullOrEmpty(organizationId) &&
                            table is "IncomeTypes" or "PaymentMethods" or "DonorTypes")))
                {
                    throw new InvalidOperationException(
                        $"{Key(record)} needs {table}/{id}, which is missing or belongs to another organization. " +
                        "Restore the original scoped reference through synchronization; no placeholder reference was invented.");
                }

                var bankAccountId = reference switch
                {
                    DepositBatchEntity batch => batch.BankAccountId,
                    BankStatementCycleEntity cycle => cycle.BankAccountId,
                    _ => null,
                };
                // With batch account "A", a record naming "B" throws. So does a record with no
                // BankAccountId, since a missing value also differs from "A".
                if (bankAccountId != null && bankAccountId != Text(record.Record, "BankAccountId"))
                {
                    throw new InvalidOperationException(
                        $"{Key(record)} links {table}/{id} to a different bank account. " +
                        "Review the original complete deposit or statement; restoration cannot guess an account reassignment.");
                }
            }
        }
    }
}
