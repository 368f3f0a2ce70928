/*
 * Reads, validates and saves an organization's reference data. This covers funds, income types,
 * payment methods, donor types, financial defaults, budget and maintenance lists, phone lists and
 * households, and each call uses its own short-lived context from the factory. With licensed
 * access on, RequireMutationAsync builds a ReferencePermission snapshot, RequireReadAsync and
 * RequireAdditionalWriteAsync widen it to any other table the change touches, and RequireCurrent
 * checks it again just before SaveChangesAsync, so access lost mid-operation stops the save. With
 * licensed access off the permission is null and the access checks do nothing, but the name,
 * existence and ownership validations still run. RepairFinancialReferenceDataAsync copies foreign
 * income types and payment methods into the organization and points open income and saved defaults
 * at the copies.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Views;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

/// <summary>
/// Leaving out the AuthService makes Licensed false, so the service then behaves exactly as it does
/// when licensed access is switched off.
/// </summary>
public sealed class OrganizationReferenceDataService(
        IDbContextFactory<CharitySyncDbContext> factory,
        AuthService? auth = null) : IOrganizationReferenceDataService
{
    /// <summary>
    /// Every public operation creates and disposes its own context from this factory, so no tracked
    /// entity carries over from one call to the next.
    /// </summary>
    private readonly IDbContextFactory<CharitySyncDbContext> _factory = factory;
    /// <summary>
    /// Code that runs only after Licensed has proved true dereferences this field with the
    /// null-forgiving operator.
    /// </summary>
    private readonly AuthService? _auth = auth;

    /// <summary>
    /// LoadAsync needs at least Read on every table in this list. If any single table falls below
    /// Read, the whole result is empty, not just that table's list. The phone tables are listed
    /// here even though RequireMutationAsync refuses all licensed writes to them.
    /// </summary>
    private static readonly string[] ReferenceTables =
    [
            nameof(CharitySyncDbContext.Funds),
            nameof(CharitySyncDbContext.IncomeTypes),
            nameof(CharitySyncDbContext.PaymentMethods),
            nameof(CharitySyncDbContext.DonorTypes),
            nameof(CharitySyncDbContext.OrganizationFinancialDefaults),
            nameof(CharitySyncDbContext.BudgetCategories),
            nameof(CharitySyncDbContext.MaintenanceTypes),
            nameof(CharitySyncDbContext.MaintenanceAreas),
            nameof(CharitySyncDbContext.TypesOfPhoneLines),
            nameof(CharitySyncDbContext.PhoneCarriers),
            nameof(CharitySyncDbContext.Households)
    ];

    /// <summary>
    /// Sets or clears a fund's default income type. It needs Edit on Funds, and Read on IncomeTypes
    /// only when a type is being chosen. The fund and the chosen type must both belong to
    /// organizationId. A blank value such as "  " skips the read check and stores null. A fundId
    /// owned by another organization fails the lookup with the "Select a fund" message.
    /// </summary>
    public async Task SaveFundIncomeTypeDefaultAsync(
            string organizationId,
            string fundId,
            string? incomeTypeId,
            CancellationToken cancellationToken = default)
    {
        // Checked before any access call, so a blank id fails with ArgumentException whether or
        // not licensed access is on.
        ArgumentException.ThrowIfNullOrWhiteSpace(organizationId);
        var permission = await RequireMutationAsync(
            nameof(CharitySyncDbContext.Funds),
            organizationId,
            cancellationToken);
        // Clearing the default needs no read capability on IncomeTypes. Only choosing a new type
        // does.
        if (!string.IsNullOrWhiteSpace(incomeTypeId))
        {
            await RequireReadAsync(
                nameof(CharitySyncDbContext.IncomeTypes),
                organizationId,
                permission,
                cancellationToken);
        }

        // The mutation scope is declared before the context, so it is disposed after the context
        // and encloses the save.
        using var _ = SyncMutationContext.Begin("OrganizationAccessView", organizationId);
        var db = await _factory.CreateDbContextAsync(cancellationToken);
        await using var __ = db;

        // Matching on both the organization and the fund id means a fund from another organization
        // is reported as missing rather than edited.
        var fund = await db.Funds.SingleOrDefaultAsync(
                           f => f.OrganizationId == organizationId &&
                                f.FundId == fundId,
                           cancellationToken)
                   ?? throw new InvalidOperationException(
                           "Select a fund in this organization.");

        // Read permission on the table has already been proved. This check also proves the
        // specific type exists in this organization.
        if (!string.IsNullOrWhiteSpace(incomeTypeId) &&
            !await db.IncomeTypes.AnyAsync(
                     t => t.OrganizationId == organizationId &&
                          t.IncomeTypeId == incomeTypeId,
                     cancellationToken))
        {
            throw new InvalidOperationException(
                    "Choose an income type belonging to this organization.");
        }

        // Whitespace is normalized to null so an empty selection never lands in the column as a
        // string.
        fund.DefaultIncomeTypeId = string.IsNullOrWhiteSpace(incomeTypeId)
                ? null
                : incomeTypeId;
        // The snapshot is checked again right before the write. A null permission passes only when
        // licensed access is off.
        RequireCurrent(permission);
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Licensed with a blank organization returns the empty result. Unlicensed with a blank
    /// organization returns rows from every organization and a blank, unsaved defaults entity. Each
    /// list comes back sorted by its display column.
    /// </summary>
    public async Task<OrganizationReferenceData> LoadAsync(
            string? organizationId,
            CancellationToken cancellationToken = default)
    {
        if (_auth?.LicensedAccessEnabled == true)
        {
            if (string.IsNullOrWhiteSpace(organizationId))
            {
                // A null id is turned into an empty string here, because the blank defaults entity
                // needs a non-null OrganizationId.
                return Empty(organizationId ?? string.Empty);
            }

            // GetValueOrDefault compares a table missing from a non-null map using the enum's
            // default value.
            var levels = await _auth.GetTableAccessLevelsForCurrentUserAsync(
                    ReferenceTables,
                    organizationId,
                    cancellationToken);

            // Signed-out versions keep the product's historical reference-data behavior.
            if (!ReferenceTables.All(table => levels is null ||
                        levels.GetValueOrDefault(table) >= ViewAccessLevel.Read))
            {
                // Example: Read on everything except DonorTypes fails the All test, so even the
                // funds list comes back empty.
                return Empty(organizationId);
            }
        }

        // One context serves every query, so the awaits below run one after another; a DbContext
        // does not accept concurrent operations.
        await using var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var fundsQuery = db.Funds.AsQueryable();
        var incomeTypesQuery = db.IncomeTypes.AsQueryable();
        var paymentMethodsQuery = db.PaymentMethods.AsQueryable();
        var donorTypesQuery = db.DonorTypes.AsQueryable();
        var financialDefaultsQuery = db.OrganizationFinancialDefaults.AsQueryable();
        var budgetCategoriesQuery = db.BudgetCategories.AsQueryable();
        var maintenanceTypesQuery = db.MaintenanceTypes.AsQueryable();
        var maintenanceAreasQuery = db.MaintenanceAreas.AsQueryable();
        var typesOfPhoneLinesQuery = db.TypesOfPhoneLines.AsQueryable();
        var phoneCarriersQuery = db.PhoneCarriers.AsQueryable();
        var householdsQuery = db.Households.AsQueryable();

        // TypesOfPhoneLines and PhoneCarriers are never filtered by organization. Every other list
        // is filtered only when an id is given.
        if (!string.IsNullOrWhiteSpace(organizationId))
        {
            fundsQuery = fundsQuery.Where(f => f.OrganizationId == organizationId);
            incomeTypesQuery = incomeTypesQuery.Where(
                    t => t.OrganizationId == organizationId);
            paymentMethodsQuery = paymentMethodsQuery.Where(
                    m => m.OrganizationId == organizationId);
            donorTypesQuery = donorTypesQuery.Where(
                    d => d.OrganizationId == organizationId);
            financialDefaultsQuery = financialDefaultsQuery.Where(
                    d => d.OrganizationId == organizationId);
            budgetCategoriesQuery = budgetCategoriesQuery.Where(
                    c => c.OrganizationId == organizationId);
            maintenanceTypesQuery = maintenanceTypesQuery.Where(
                    m => m.OrganizationId == organizationId);
            maintenanceAreasQuery = maintenanceAreasQuery.Where(
                    a => a.OrganizationId == organizationId);
            householdsQuery = householdsQuery.Where(
                    h => h.OrganizationId == organizationId);
        }

        // Each list is materialized before the next query starts, in the order the constructor
        // arguments need.
        var funds = await fundsQuery
                .OrderBy(f => f.Name)
                .ToListAsync(cancellationToken);
        var incomeTypes = await incomeTypesQuery
                .OrderBy(t => t.Name)
                .ToListAsync(cancellationToken);
        var paymentMethods = await paymentMethodsQuery
                .OrderBy(m => m.Name)
                .ToListAsync(cancellationToken);
        var donorTypes = await donorTypesQuery
                .OrderBy(d => d.Name)
                .ToListAsync(cancellationToken);
        // SingleOrDefault throws if more than one defaults row matches, so an unfiltered query is
        // not read. A missing row becomes an unsaved blank entity.
        var defaults = (string.IsNullOrWhiteSpace(organizationId)
                               ? null
                               : await financialDefaultsQuery
                                       .SingleOrDefaultAsync(cancellationToken))
                      ?? new OrganizationFinancialDefaultsEntity
                      {
                              OrganizationId = organizationId ?? string.Empty
                      };
        var budgetCategories = await budgetCategoriesQuery
                .OrderBy(c => c.Name)
                .ToListAsync(cancellationToken);
        var maintenanceTypes = await maintenanceTypesQuery
                .OrderBy(m => m.Name)
                .ToListAsync(cancellationToken);
        var maintenanceAreas = await maintenanceAreasQuery
                .OrderBy(a => a.Name)
                .ToListAsync(cancellationToken);
        // Phone line types and carriers have no Name column here, so they sort by TypeOfPhone and
        // CellCarrier.
        var typesOfPhoneLines = await typesOfPhoneLinesQuery
                .OrderBy(l => l.TypeOfPhone)
                .ToListAsync(cancellationToken);
        var phoneCarriers = await phoneCarriersQuery
                .OrderBy(c => c.CellCarrier)
                .ToListAsync(cancellationToken);
        var households = await householdsQuery
                .OrderBy(h => h.Name)
                .ToListAsync(cancellationToken);

        // Arguments are positional. Budget categories follow donor types, and defaults come last,
        // unlike the query order above.
        return new OrganizationReferenceData(
                funds,
                incomeTypes,
                paymentMethods,
                donorTypes,
                budgetCategories,
                maintenanceTypes,
                maintenanceAreas,
                typesOfPhoneLines,
                phoneCarriers,
                households,
                defaults);
    }

    /// <summary>
    /// Repairs a recoverable reference-data mapping problem. When this organization's
    /// income refers to an income type or payment method that the organization does not
    /// own, the reference is copied into that organization, and open income and the saved
    /// defaults are pointed at the copy.
    /// </summary>
    public async Task<bool> RepairFinancialReferenceDataAsync(
            string? organizationId,
            CancellationToken cancellationToken = default)
    {
        // A blank id returns false before any access check or database call.
        if (string.IsNullOrWhiteSpace(organizationId))
        {
            return false;
        }

        // Access failures in this block show up as InvalidOperationException from
        // AccessUnavailable. The catch turns them into a false result instead of an exception.
        ReferencePermission? permission;
        try
        {
            // The repair writes income types, payment methods, income rows and defaults, so it
            // needs Edit on all four tables in one snapshot.
            permission = await RequireMutationAsync(
                    nameof(CharitySyncDbContext.IncomeTypes),
                    organizationId,
                    cancellationToken);
            // Permission is null only when licensed access is off, and then the extra tables are
            // not checked.
            if (permission is not null)
            {
                await RequireAdditionalWriteAsync(
                        nameof(CharitySyncDbContext.PaymentMethods),
                        permission,
                        cancellationToken);
                await RequireAdditionalWriteAsync(
                        nameof(CharitySyncDbContext.Incomes),
                        permission,
                        cancellationToken);
                await RequireAdditionalWriteAsync(
                        nameof(CharitySyncDbContext.OrganizationFinancialDefaults),
                        permission,
                        cancellationToken);
            }
        }
        catch (InvalidOperationException)
        {
            return false;
        }

        // The flag becomes true as soon as either adoption step produces a mapping.
        var repaired = false;
        // Failures after this point, including RequireCurrent, are not caught and reach the caller
        // as exceptions.
        using (SyncMutationContext.Begin(
                       "OrganizationAccessView",
                       organizationId))
        {
            var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            await using var __ = db;

            // Query filters are bypassed here so that rows they would hide are still loaded and
            // repaired.
            var incomes = await db.Incomes
                    .IgnoreQueryFilters()
                    .Where(i => i.OrganizationId == organizationId)
                    .ToListAsync(cancellationToken)
                    .ConfigureAwait(false);
            // The null-forgiving operator only satisfies nullability; the Where drops null and
            // blank ids.
            var referencedIncomeTypeIds = incomes
                    .Select(item => item.IncomeTypeId!)
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .ToList();
            var referencedPaymentMethodIds = incomes
                    .Select(item => item.PaymentMethodId!)
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .ToList();

            var incomeTypes = await db.IncomeTypes
                    .IgnoreQueryFilters()
                    .Where(t => t.OrganizationId == organizationId)
                    .ToListAsync(cancellationToken)
                    .ConfigureAwait(false);
            // Loads every referenced income type whatever its organization.
            // AdoptReferencedIncomeTypes skips the ones this organization already owns by id.
            var referencedIncomeTypes = await db.IncomeTypes
                    .IgnoreQueryFilters()
                    .Where(t => referencedIncomeTypeIds.Contains(t.IncomeTypeId))
                    .ToListAsync(cancellationToken)
                    .ConfigureAwait(false);
            // The result maps each foreign income type id to the id of this organization's
            // matching or newly copied type.
            var incomeTypeRepairs = AdoptReferencedIncomeTypes(
                    db,
                    organizationId,
                    incomeTypes,
                    referencedIncomeTypes);
            repaired |= incomeTypeRepairs.Count > 0;

            var paymentMethods = await db.PaymentMethods
                    .IgnoreQueryFilters()
                    .Where(m => m.OrganizationId == organizationId)
                    .ToListAsync(cancellationToken)
                    .ConfigureAwait(false);
            // The referenced payment methods are queried inline as the fourth argument, just like
            // the income types above.
            var paymentMethodRepairs = AdoptReferencedPaymentMethods(
                    db,
                    organizationId,
                    paymentMethods,
                    await db.PaymentMethods
                            .IgnoreQueryFilters()
                            .Where(m => referencedPaymentMethodIds.Contains(m.PaymentMethodId))
                            .ToListAsync(cancellationToken)
                            .ConfigureAwait(false));
            repaired |= paymentMethodRepairs.Count > 0;

            // These two reads keep query filters in effect, unlike the others, and load only
            // period bounds and bank cycle keys.
            var closedPeriods = await db.FinancialPeriodCloses
                    .Where(c => !c.IsReopened)
                    .Select(c => new
                    {
                            c.PeriodStart,
                            c.PeriodEnd
                    })
                    .ToListAsync(cancellationToken)
                    .ConfigureAwait(false);
            // Only reconciled cycles are kept, as a bank account id and a cycle date, for the
            // IsCovered check below.
            var reconciledCycles = await db.BankStatementCycles
                    .Where(r => r.IsReconciled)
                    .Select(r => new
                    {
                            r.BankAccountId,
                            r.CycleDate
                    })
                    .ToListAsync(cancellationToken)
                    .ConfigureAwait(false);
            // Bounds are inclusive, and the period start and end are compared by their date part
            // against the donation date.
            bool IsPeriodClosed(DateTime date) => closedPeriods.Any(
                    period => period.PeriodStart.Date <= date &&
                              period.PeriodEnd.Date >= date);

            // Committed income in a closed period or a reconciled bank cycle keeps its
            // original reference; all other income points at the organization-owned copy.
            foreach (var income in incomes)
            {
                // Income counts as covered when the same bank account has a reconciled cycle dated
                // on or after the donation date. Income later than every reconciled cycle stays
                // repairable.
                bool IsCovered(DateTime date) => reconciledCycles.Any(
                        cycle => cycle.BankAccountId == income.BankAccountId &&
                                 cycle.CycleDate.Date >= date);
                if (IsPeriodClosed(income.DonationDate) || IsCovered(income.DonationDate))
                {
                    continue;
                }

                // Both repair dictionaries compare keys case-insensitively, so an id stored in a
                // different case still gets remapped.
                if (income.IncomeTypeId is not null &&
                    incomeTypeRepairs.TryGetValue(income.IncomeTypeId, out var incomeTypeId))
                {
                    income.IncomeTypeId = incomeTypeId;
                }

                if (income.PaymentMethodId is not null &&
                    paymentMethodRepairs.TryGetValue(income.PaymentMethodId, out var paymentMethodId))
                {
                    income.PaymentMethodId = paymentMethodId;
                }
            }

            // The defaults row is read ignoring query filters. When there is no row, there is
            // nothing to repoint.
            var defaults = await db.OrganizationFinancialDefaults
                    .IgnoreQueryFilters()
                    .SingleOrDefaultAsync(
                            d => d.OrganizationId == organizationId,
                            cancellationToken)
                    .ConfigureAwait(false);

            if (defaults is not null)
            {
                // Saved defaults follow the organization-owned copy of a repaired reference.
                if (incomeTypeRepairs.TryGetValue(defaults.DefaultIncomeTypeId ?? string.Empty, out var repairedType))
                {
                    // An empty-string lookup never matches, because repair keys come from
                    // non-blank referenced ids.
                    defaults.DefaultIncomeTypeId = repairedType;
                }

                if (paymentMethodRepairs.TryGetValue(defaults.DefaultPaymentMethodId ?? string.Empty, out var repairedMethod))
                {
                    defaults.DefaultPaymentMethodId = repairedMethod;
                }
            }

            // All changes are staged on tracked rows, so a failure here throws before anything is
            // written.
            RequireCurrent(permission);
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        // Returns true whenever any foreign reference was mapped, even if every income using it
        // was skipped as closed or reconciled.
        return repaired;
    }

    /// <summary>
    /// Maps each referenced income type from another organization to one this organization owns.
    /// The match is by normalized name; otherwise a trimmed copy is added. Example: a foreign "
    /// Grants " maps to the organization's existing "GRANTS", since both normalize to "GRANTS".
    /// With no such row, a new "Grants" is added to the context.
    /// </summary>
    private static Dictionary<string, string> AdoptReferencedIncomeTypes(
            CharitySyncDbContext db,
            string organizationId,
            ICollection<IncomeTypeEntity> scoped,
            IEnumerable<IncomeTypeEntity> referenced)
    {
        // When normalized names collide within the organization, the first row in the group
        // becomes the match.
        var scopedIds = scoped.Select(item => item.IncomeTypeId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var scopedByName = scoped
                .GroupBy(item => NormalizeReferenceName(item.Name))
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        var repairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Types the organization already owns by id need no repair and are left out of the map.
        foreach (var type in referenced.Where(item => !scopedIds.Contains(item.IncomeTypeId)))
        {
            var normalizedName = NormalizeReferenceName(type.Name);
            if (!scopedByName.TryGetValue(normalizedName, out var replacement))
            {
                // The copy keeps only the trimmed name and the description; its key is not set
                // here.
                replacement = new IncomeTypeEntity
                {
                        Name = type.Name.Trim(),
                        Description = type.Description
                };
                db.IncomeTypes.Add(replacement);
                // Called after Add so the entry is tracked and its OrganizationId property can be
                // set.
                ApplyOrganizationScope(db, replacement, organizationId);
                // Recording the copy makes later foreign types with the same normalized name, such
                // as "Grants" and "grants " from two organizations, share a single copy.
                scoped.Add(replacement);
                scopedByName[normalizedName] = replacement;
            }

            // The value is the replacement's IncomeTypeId as it stands once the entity has been
            // added to the context.
            repairs[type.IncomeTypeId] = replacement.IncomeTypeId;
        }

        return repairs;
    }

    /// <summary>
    /// Same matching and copying as AdoptReferencedIncomeTypes, applied to payment methods.
    /// </summary>
    private static Dictionary<string, string> AdoptReferencedPaymentMethods(
            CharitySyncDbContext db,
            string organizationId,
            ICollection<PaymentMethodEntity> scoped,
            IEnumerable<PaymentMethodEntity> referenced)
    {
        var scopedIds = scoped.Select(item => item.PaymentMethodId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var scopedByName = scoped
                .GroupBy(item => NormalizeReferenceName(item.Name))
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        var repairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var method in referenced.Where(item => !scopedIds.Contains(item.PaymentMethodId)))
        {
            var normalizedName = NormalizeReferenceName(method.Name);
            if (!scopedByName.TryGetValue(normalizedName, out var replacement))
            {
                replacement = new PaymentMethodEntity
                {
                        Name = method.Name.Trim(),
                        Description = method.Description
                };
                db.PaymentMethods.Add(replacement);
                ApplyOrganizationScope(db, replacement, organizationId);
                scoped.Add(replacement);
                scopedByName[normalizedName] = replacement;
            }

            repairs[method.PaymentMethodId] = replacement.PaymentMethodId;
        }

        return repairs;
    }

    /// <summary>
    /// Example: " cash " becomes "CASH", and null becomes an empty string.
    /// </summary>
    private static string NormalizeReferenceName(string? value)
            => (value ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// TableFor runs before RequireMutationAsync, so an unsupported entity type throws even when
    /// licensed access is off.
    /// </summary>
    public async Task AddAsync<T>(
            T entity,
            string? organizationId = null,
            CancellationToken cancellationToken = default) where T : class
    {
        // Signed-out local use remains unchanged. Signed-in remote reference-data
        // writes must carry an Edit capability for the selected organization/table.
        var permission = await RequireMutationAsync(TableFor<T>(), organizationId, cancellationToken);
        using var _ = SyncMutationContext.Begin("OrganizationAccessView", organizationId);

        var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var __ = db;

        // With mustExist false, a new key may be absent, but it must not already belong to another
        // organization.
        if (permission is not null)
        {
            await ValidateEntityScopeAsync(
                    db,
                    entity,
                    permission.OrganizationId,
                    mustExist: false,
                    cancellationToken);
        }
        // Uses the organizationId argument, not the permission's copy. For funds and income types
        // it requires that argument even when unlicensed.
        await ValidateFinancialReferenceNameAsync(
                db,
                entity,
                organizationId,
                cancellationToken);
        // For a new fund, any non-blank default income type counts as a change and must pass the
        // read and ownership checks.
        await ValidateFundDefaultChangeAsync(
                db,
                entity,
                permission,
                isNew: true,
                cancellationToken);

        // Added first and scoped second, so a non-blank organizationId overwrites whatever
        // OrganizationId the caller set.
        db.Set<T>().Add(entity);
        ApplyOrganizationScope(db, entity, organizationId);
        RequireCurrent(permission);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task RemoveAsync<T>(
            T entity,
            string? organizationId = null,
            CancellationToken cancellationToken = default) where T : class
    {
        // This runs before any access check, so under licensed access removing an income type is
        // always refused.
        if (_auth?.LicensedAccessEnabled == true &&
            entity is IncomeTypeEntity)
        {
            throw new InvalidOperationException(
                    "Removing an income type requires a reviewed dependency check " +
                    "to protect historical records. You can still rename it or " +
                    "change fund defaults.");
        }

        var permission = await RequireMutationAsync(TableFor<T>(), organizationId, cancellationToken);
        // Removing any of these four types can null a saved default, so Edit on the defaults table
        // is required as well.
        if (permission is not null &&
            entity is FundEntity or IncomeTypeEntity or PaymentMethodEntity or DonorTypeEntity)
        {
            await RequireAdditionalWriteAsync(
                    nameof(CharitySyncDbContext.OrganizationFinancialDefaults),
                    permission,
                    cancellationToken);
        }

        using var _ = SyncMutationContext.Begin("OrganizationAccessView", organizationId);
        var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var __ = db;

        // With mustExist true, the key must already exist and must not belong to another
        // organization.
        if (permission is not null)
        {
            await ValidateEntityScopeAsync(
                    db,
                    entity,
                    permission.OrganizationId,
                    mustExist: true,
                    cancellationToken);
        }

        // Never orphan historical income or a fund default by deleting an income
        // type that is already referenced.
        if (entity is IncomeTypeEntity type &&
            (await db.Incomes.IgnoreQueryFilters().AnyAsync(
                     i => i.IncomeTypeId == type.IncomeTypeId,
                     cancellationToken) ||
             await db.Funds.IgnoreQueryFilters().AnyAsync(
                     f => f.DefaultIncomeTypeId == type.IncomeTypeId,
                     cancellationToken)))
        {
            // The lookup ignores query filters and organization, so a reference from any income or
            // fund blocks removal. This branch is reached only when licensed access is off.
            throw new InvalidOperationException(
                    "This income type is used by existing income or fund defaults. " +
                    "It cannot be removed; historical records must keep their original reference.");
        }

        // Nulls matching defaults on tracked rows. Those changes are saved in the same
        // SaveChangesAsync as the deletion.
        await ClearDefaultReferencesAsync(db, entity, organizationId, cancellationToken)
                .ConfigureAwait(false);
        // Attach starts tracking the detached instance so that Remove can mark it deleted.
        db.Set<T>().Attach(entity);

        // Preserve historical income while making the fund's default optional.
        if (entity is IncomeTypeEntity removedType)
        {
            foreach (var fund in await db.Funds
                                   .Where(f => f.OrganizationId == organizationId &&
                                               f.DefaultIncomeTypeId == removedType.IncomeTypeId)
                                   .ToListAsync(cancellationToken))
            {
                fund.DefaultIncomeTypeId = null;
            }
        }

        // Scoping happens before Remove so the deleted entry carries the selected organization's
        // id.
        ApplyOrganizationScope(db, entity, organizationId);
        db.Set<T>().Remove(entity);
        RequireCurrent(permission);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the same checks as AddAsync, with the entity required to exist, and then saves the
    /// detached instance over the stored row.
    /// </summary>
    public async Task UpdateAsync<T>(
            T entity,
            string? organizationId = null,
            CancellationToken cancellationToken = default) where T : class
    {
        var permission = await RequireMutationAsync(TableFor<T>(), organizationId, cancellationToken);
        using var _ = SyncMutationContext.Begin("OrganizationAccessView", organizationId);

        var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var __ = db;

        if (permission is not null)
        {
            await ValidateEntityScopeAsync(
                    db,
                    entity,
                    permission.OrganizationId,
                    mustExist: true,
                    cancellationToken);
        }
        await ValidateFinancialReferenceNameAsync(
                db,
                entity,
                organizationId,
                cancellationToken);
        await ValidateFundDefaultChangeAsync(
                db,
                entity,
                permission,
                isNew: false,
                cancellationToken);

        // Update tracks the detached entity as modified; the organization id is then forced onto
        // it.
        db.Set<T>().Update(entity);
        ApplyOrganizationScope(db, entity, organizationId);
        RequireCurrent(permission);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks a fund's default income type only under licensed access, and only when the default is
    /// non-blank and differs from the stored value.
    /// </summary>
    private async Task ValidateFundDefaultChangeAsync<T>(
            CharitySyncDbContext db,
            T entity,
            ReferencePermission? permission,
            bool isNew,
            CancellationToken cancellationToken) where T : class
    {
        if (permission is null)
        {
            return;
        }

        if (entity is not FundEntity fund ||
            string.IsNullOrWhiteSpace(fund.DefaultIncomeTypeId))
        {
            return;
        }

        // For an update, only the stored default column is read. A fund missing from this
        // organization yields null, so any default counts as changed.
        var existingDefault = isNew
                ? null
                : await db.Funds.AsNoTracking()
                          .Where(row => row.OrganizationId == permission.OrganizationId &&
                                        row.FundId == fund.FundId)
                          .Select(row => row.DefaultIncomeTypeId)
                          .SingleOrDefaultAsync(cancellationToken)
                              .ConfigureAwait(false);

        // Resaving a fund must not require reference-data capability merely because
        // an older default exists. If the default itself has been changed, the actor
        // must also be allowed to read the referenced income type.
        if (!ReferenceChanged(existingDefault, fund.DefaultIncomeTypeId))
        {
            return;
        }

        // The read is recorded in the snapshot, so RequireCurrent later re-checks IncomeTypes
        // access too.
        await RequireReadAsync(
                nameof(CharitySyncDbContext.IncomeTypes),
                permission.OrganizationId,
                permission,
                cancellationToken);
        // Rejects a missing type with "does not exist" and a type owned elsewhere with the generic
        // access message.
        await ValidateReferenceAsync<IncomeTypeEntity>(
                db,
                fund.DefaultIncomeTypeId,
                permission.OrganizationId,
                "income type",
                cancellationToken);
    }

    /// <summary>
    /// Requires funds and income types to have a name that is unique within the organization after
    /// trimming and upper-casing. A record may keep a name it already has.
    /// </summary>
    private static async Task ValidateFinancialReferenceNameAsync<T>(
            CharitySyncDbContext db,
            T entity,
            string? organizationId,
            CancellationToken cancellationToken) where T : class
    {
        // Other entity types need no name check.
        if (entity is not FundEntity and not IncomeTypeEntity)
        {
            return;
        }

        // An ArgumentException here stops AddAsync or UpdateAsync for funds and income types when
        // no organization is given.
        ArgumentException.ThrowIfNullOrWhiteSpace(organizationId);
        string name = entity switch
        {
                FundEntity fund => fund.Name,
                IncomeTypeEntity type => type.Name,
                _ => string.Empty
        };
        // A whitespace-only name is rejected before any query runs.
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new InvalidOperationException("Enter a name.");
        }
        var normalized = NormalizeReferenceName(name);

        // Other rows only: the record's own id is excluded, so resaving an unchanged, unique name
        // passes.
        bool duplicate = entity switch
        {
                FundEntity fund => await db.Funds.AnyAsync(
                        f => f.OrganizationId == organizationId &&
                             f.FundId != fund.FundId &&
                             f.Name.Trim().ToUpper() == normalized,
                        cancellationToken),
                IncomeTypeEntity type => await db.IncomeTypes.AnyAsync(
                        t => t.OrganizationId == organizationId &&
                             t.IncomeTypeId != type.IncomeTypeId &&
                             t.Name.Trim().ToUpper() == normalized,
                        cancellationToken),
                _ => false
        };
        // The saved-name lookup below runs only when a clash was found.
        if (!duplicate)
        {
            return;
        }

        // A record that already carries this name may keep it; only a new or
        // changed name has to be unique within the organization.
        string? savedName = entity switch
        {
                FundEntity fund => await db.Funds
                        .Where(f => f.OrganizationId == organizationId &&
                                    f.FundId == fund.FundId)
                        .Select(f => f.Name)
                        .SingleOrDefaultAsync(cancellationToken),
                IncomeTypeEntity type => await db.IncomeTypes
                        .Where(t => t.OrganizationId == organizationId &&
                                    t.IncomeTypeId == type.IncomeTypeId)
                        .Select(t => t.Name)
                        .SingleOrDefaultAsync(cancellationToken),
                _ => null
        };
        // Example: saving a new fund "  general " when "General" exists gives a null savedName and
        // throws. Updating a record already saved as "GENERAL" while a second "General" exists
        // keeps the name and passes.
        if (savedName is null || NormalizeReferenceName(savedName) != normalized)
        {
            throw new InvalidOperationException(
                    $"A {(entity is FundEntity ? "fund" : "income type")} named '{name.Trim()}' already exists in this organization. Select the existing value instead.");
        }
    }

    /// <summary>
    /// Does nothing for a blank id or an entity type without an OrganizationId property. Otherwise
    /// it writes the property through the change tracker.
    /// </summary>
    private static void ApplyOrganizationScope<T>(
            CharitySyncDbContext db,
            T entity,
            string? organizationId) where T : class
    {
        if (!string.IsNullOrWhiteSpace(organizationId) &&
            db.Entry(entity).Metadata.FindProperty(
                    nameof(OrganizationEntity.OrganizationId)) is not null)
        {
            db.Entry(entity).Property(
                    nameof(OrganizationEntity.OrganizationId)).CurrentValue =
                    organizationId;
        }
    }

    /// <summary>
    /// Clears every defaults column pointing at a fund, income type, payment method or donor type
    /// that is about to be removed. Other entity types leave defaults alone.
    /// </summary>
    private static async Task ClearDefaultReferencesAsync<T>(
            CharitySyncDbContext db,
            T entity,
            string? organizationId,
            CancellationToken cancellationToken) where T : class
    {
        IQueryable<OrganizationFinancialDefaultsEntity>? query = entity switch
        {
                FundEntity fund => db.OrganizationFinancialDefaults.Where(
                        item => item.DefaultFundId == fund.FundId),
                IncomeTypeEntity type => db.OrganizationFinancialDefaults.Where(
                        item => item.DefaultIncomeTypeId == type.IncomeTypeId),
                PaymentMethodEntity method => db.OrganizationFinancialDefaults.Where(
                        item => item.DefaultPaymentMethodId == method.PaymentMethodId),
                DonorTypeEntity donorType => db.OrganizationFinancialDefaults.Where(
                        item => item.DefaultDonorTypeId == donorType.DonorTypeId),
                _ => null
        };
        if (query is null)
        {
            return;
        }

        // With a blank organization, defaults in every organization that point at this id are
        // cleared.
        if (!string.IsNullOrWhiteSpace(organizationId))
        {
            query = query.Where(item => item.OrganizationId == organizationId);
        }

        var defaults = await query
                               .ToListAsync(cancellationToken)
                               .ConfigureAwait(false);

        // The rows are tracked, so the nulls are saved with the caller's SaveChangesAsync.
        foreach (var item in defaults)
        {
            if (entity is FundEntity)
            {
                item.DefaultFundId = null;
            }
            else if (entity is IncomeTypeEntity)
            {
                item.DefaultIncomeTypeId = null;
            }
            else if (entity is PaymentMethodEntity)
            {
                item.DefaultPaymentMethodId = null;
            }
            else
            {
                // Only a donor type reaches this branch, because other types returned when the
                // query was null.
                item.DefaultDonorTypeId = null;
            }
        }
    }

    /// <summary>
    /// Saves the four default references for one organization. Read access and ownership are
    /// checked only for references that changed, so unchanged stored values are kept without them.
    /// </summary>
    public async Task SaveFinancialDefaultsAsync(
            OrganizationFinancialDefaultsEntity defaults,
            CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(defaults.OrganizationId);
        var permission = await RequireMutationAsync(
                nameof(CharitySyncDbContext.OrganizationFinancialDefaults),
                defaults.OrganizationId,
                cancellationToken);
        using var _ = SyncMutationContext.Begin(
                "OrganizationAccessView",
                defaults.OrganizationId);

        var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var __ = db;

        // The tracked existing row is updated in place below rather than attaching the caller's
        // instance.
        var existing = await db.OrganizationFinancialDefaults.SingleOrDefaultAsync(
                item => item.OrganizationId == defaults.OrganizationId,
                cancellationToken).ConfigureAwait(false);

        // Keeping existing defaults must not depend on reading an unchanged reference.
        // Only a changed default proves the caller is trying to choose a new reference.
        if (ReferenceChanged(existing?.DefaultDonorTypeId, defaults.DefaultDonorTypeId))
        {
            // Example: ReferenceChanged(null, "") is true, but the read check is skipped for a
            // blank value and ValidateReferenceAsync returns at once.
            if (!string.IsNullOrWhiteSpace(defaults.DefaultDonorTypeId))
            {
                await RequireReadAsync(
                        nameof(CharitySyncDbContext.DonorTypes),
                        defaults.OrganizationId,
                        permission,
                        cancellationToken);
            }
            await ValidateReferenceAsync<DonorTypeEntity>(
                    db,
                    defaults.DefaultDonorTypeId,
                    defaults.OrganizationId,
                    "donor type",
                    cancellationToken);
        }

        if (ReferenceChanged(existing?.DefaultPaymentMethodId, defaults.DefaultPaymentMethodId))
        {
            if (!string.IsNullOrWhiteSpace(defaults.DefaultPaymentMethodId))
            {
                await RequireReadAsync(
                        nameof(CharitySyncDbContext.PaymentMethods),
                        defaults.OrganizationId,
                        permission,
                        cancellationToken);
            }
            await ValidateReferenceAsync<PaymentMethodEntity>(
                    db,
                    defaults.DefaultPaymentMethodId,
                    defaults.OrganizationId,
                    "payment method",
                    cancellationToken);
        }

        if (ReferenceChanged(existing?.DefaultIncomeTypeId, defaults.DefaultIncomeTypeId))
        {
            if (!string.IsNullOrWhiteSpace(defaults.DefaultIncomeTypeId))
            {
                await RequireReadAsync(
                        nameof(CharitySyncDbContext.IncomeTypes),
                        defaults.OrganizationId,
                        permission,
                        cancellationToken);
            }
            await ValidateReferenceAsync<IncomeTypeEntity>(
                    db,
                    defaults.DefaultIncomeTypeId,
                    defaults.OrganizationId,
                    "income type",
                    cancellationToken);
        }

        // The fund reference uses its own ownership query, with a specific message, instead of
        // ValidateReferenceAsync.
        if (ReferenceChanged(existing?.DefaultFundId, defaults.DefaultFundId) &&
            !string.IsNullOrWhiteSpace(defaults.DefaultFundId))
        {
            await RequireReadAsync(
                    nameof(CharitySyncDbContext.Funds),
                    defaults.OrganizationId,
                    permission,
                    cancellationToken);
        }

        if (ReferenceChanged(existing?.DefaultFundId, defaults.DefaultFundId) &&
            !string.IsNullOrWhiteSpace(defaults.DefaultFundId) &&
            !await db.Funds.AnyAsync(
                    item => item.FundId == defaults.DefaultFundId &&
                            item.OrganizationId == defaults.OrganizationId,
                    cancellationToken).ConfigureAwait(false))
        {
            throw new InvalidOperationException(
                    "The selected default fund does not belong to this organization.");
        }

        // With no stored row, the caller's object is added as it is. Otherwise only the four ids
        // are copied onto the stored row.
        if (existing is null)
        {
            db.OrganizationFinancialDefaults.Add(defaults);
        }
        else
        {
            existing.DefaultDonorTypeId = defaults.DefaultDonorTypeId;
            existing.DefaultPaymentMethodId = defaults.DefaultPaymentMethodId;
            existing.DefaultIncomeTypeId = defaults.DefaultIncomeTypeId;
            existing.DefaultFundId = defaults.DefaultFundId;
        }

        // All validations are done; the snapshot is confirmed once more right before the write.
        RequireCurrent(permission);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Ordinal comparison, so "abc" against "ABC" counts as changed, and so does null against an
    /// empty string.
    /// </summary>
    private static bool ReferenceChanged(string? existingId, string? selectedId)
            => !string.Equals(existingId, selectedId, StringComparison.Ordinal);

    /// <summary>
    /// Blank ids pass. Otherwise the row must exist and its OrganizationId must equal
    /// organizationId.
    /// </summary>
    private static async Task ValidateReferenceAsync<T>(
            CharitySyncDbContext db,
            string? id,
            string organizationId,
            string referenceName,
            CancellationToken cancellationToken) where T : class
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return;
        }

        // FindAsync looks up the row by its single key value.
        var entity = await db.Set<T>().FindAsync(
                [id],
                cancellationToken).AsTask().ConfigureAwait(false);
        if (entity is null)
        {
            throw new InvalidOperationException(
                    $"The selected {referenceName} does not exist.");
        }

        // A row without an OrganizationId property, with a non-string value, or owned by another
        // organization gets the access message rather than the not-found one.
        if (db.Entry(entity).Metadata.FindProperty(nameof(OrganizationEntity.OrganizationId)) is null ||
            db.Entry(entity).Property(nameof(OrganizationEntity.OrganizationId)).CurrentValue is not string value ||
            value != organizationId)
        {
            throw AccessUnavailable();
        }
    }

    /// <summary>
    /// True only when an AuthService is present and reports licensed access enabled.
    /// </summary>
    private bool Licensed => _auth?.LicensedAccessEnabled == true;

    /// <summary>
    /// Stores the People list column settings on the organization row; blank input clears them to
    /// null.
    /// </summary>
    public async Task SavePeopleListColumnsAsync(
            string organizationId,
            string? columnsJson,
            CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(organizationId);
        // Up to 16,384 characters is accepted and 16,385 is refused. Null skips the check.
        if (columnsJson?.Length > 16_384)
        {
            throw new InvalidOperationException(
                    "The People field settings are too large.");
        }

        // Write access is checked on the Organizations table; TableFor is not involved.
        var permission = await RequireMutationAsync(nameof(CharitySyncDbContext.Organizations), organizationId, cancellationToken);
        using var _ = SyncMutationContext.Begin("OrganizationAccessView", organizationId);
        var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var __ = db;

        var organization = await db.Organizations.SingleOrDefaultAsync(
                row => row.OrganizationId == organizationId,
                cancellationToken)
                ?? throw new InvalidOperationException("Select an available organization.");
        organization.PeopleListColumnsJson = string.IsNullOrWhiteSpace(columnsJson)
                ? null
                : columnsJson;
        RequireCurrent(permission);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Ten empty lists in constructor order, plus a blank defaults entity carrying the given id.
    /// </summary>
    private static OrganizationReferenceData Empty(string organizationId) => new(
            [],
            [],
            [],
            [],
            [],
            [],
            [],
            [],
            [],
            [],
            new OrganizationFinancialDefaultsEntity { OrganizationId = organizationId });

    /// <summary>
    /// A snapshot of who is acting, for which organization, and which tables were checked.
    /// RequireCurrent re-checks every table it holds.
    /// </summary>
    private sealed record ReferencePermission(
            AuthAccessScope Actor,
            string OrganizationId,
            string Table)
    {
        public HashSet<string> Reads { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Writes starts with the primary table, so that table is always re-checked for Edit.
        /// </summary>
        public HashSet<string> Writes { get; } = new(StringComparer.Ordinal) { Table };
    }

    /// <summary>
    /// Matches on the simple type name. Any other type, including the defaults entity, is refused.
    /// </summary>
    private static string TableFor<T>() => typeof(T).Name switch
    {
            nameof(FundEntity) => nameof(CharitySyncDbContext.Funds),
            nameof(IncomeTypeEntity) => nameof(CharitySyncDbContext.IncomeTypes),
            nameof(PaymentMethodEntity) => nameof(CharitySyncDbContext.PaymentMethods),
            nameof(DonorTypeEntity) => nameof(CharitySyncDbContext.DonorTypes),
            nameof(BudgetCategoryEntity) => nameof(CharitySyncDbContext.BudgetCategories),
            nameof(MaintenanceTypeEntity) => nameof(CharitySyncDbContext.MaintenanceTypes),
            nameof(MaintenanceAreaEntity) => nameof(CharitySyncDbContext.MaintenanceAreas),
            nameof(HouseholdEntity) => nameof(CharitySyncDbContext.Households),
            nameof(TypeOfPhoneLineEntity) => nameof(CharitySyncDbContext.TypesOfPhoneLines),
            nameof(PhoneCarrierEntity) => nameof(CharitySyncDbContext.PhoneCarriers),
            _ => throw new InvalidOperationException(
                    "This reference type is not supported.")
    };

    /// <summary>
    /// Returns null when licensed access is off. Otherwise it requires a non-blank organization, a
    /// captured access scope, Edit on the organization view and Edit on the table, then returns a
    /// snapshot that has already been checked once.
    /// </summary>
    private async Task<ReferencePermission?> RequireMutationAsync(
            string table,
            string? organizationId,
            CancellationToken token)
    {
        if (!Licensed)
        {
            return null;
        }

        // Under licensed access, writes to these two tables are always refused.
        var isVisibleOnlyLicensedTable =
                table is nameof(CharitySyncDbContext.TypesOfPhoneLines) or
                        nameof(CharitySyncDbContext.PhoneCarriers);
        if (string.IsNullOrWhiteSpace(organizationId) || isVisibleOnlyLicensedTable)
        {
            throw AccessUnavailable();
        }

        // A missing access scope gives the same refusal as any other failed check.
        var actor = _auth!.CaptureAccessScope() ?? throw AccessUnavailable();
        var organizationAccess = await _auth.GetViewAccessLevelForCurrentUserAsync(
                "OrganizationAccessView",
                organizationId);
        if (organizationAccess < ViewAccessLevel.Edit)
        {
            throw AccessUnavailable();
        }

        var tableAccess = await _auth.GetTableAccessLevelForCurrentUserAsync(
                table,
                organizationId);
        if (tableAccess < ViewAccessLevel.Edit)
        {
            throw AccessUnavailable();
        }

        // Cancellation is checked only after the awaited access lookups, before the snapshot is
        // built.
        token.ThrowIfCancellationRequested();
        var permission = new ReferencePermission(actor, organizationId, table);
        // The fresh snapshot is checked against cached access at once, so a change between the
        // lookups and now still fails.
        RequireCurrent(permission);
        return permission;
    }

    /// <summary>
    /// Proves Read on another table and adds it to the snapshot. Under licensed access, a null
    /// permission always fails.
    /// </summary>
    private async Task RequireReadAsync(
            string table,
            string organizationId,
            ReferencePermission? permission,
            CancellationToken token)
    {
        if (!Licensed)
        {
            return;
        }

        // A save can affect a different reference table. Adding the referenced
        // capability to the same validated snapshot prevents a stale ViewModel from
        // adopting an invisible income type or payment method as safe.
        var access = permission is null
                ? ViewAccessLevel.None
                : await _auth!.GetTableAccessLevelForCurrentUserAsync(table, organizationId);
        if (permission is null || access < ViewAccessLevel.Read)
        {
            throw AccessUnavailable();
        }

        token.ThrowIfCancellationRequested();
        permission.Reads.Add(table);
        RequireCurrent(permission);
    }

    /// <summary>
    /// Called only with a non-null permission, which exists only under licensed access, so the auth
    /// service is present here.
    /// </summary>
    private async Task RequireAdditionalWriteAsync(
            string table,
            ReferencePermission permission,
            CancellationToken token)
    {
        var access = await _auth!.GetTableAccessLevelForCurrentUserAsync(
                table,
                permission.OrganizationId);
        if (access < ViewAccessLevel.Edit)
        {
            throw AccessUnavailable();
        }

        token.ThrowIfCancellationRequested();
        // Adding the table to Writes makes every later RequireCurrent re-check Edit on it.
        permission.Writes.Add(table);
        RequireCurrent(permission);
    }

    /// <summary>
    /// A null permission passes only when unlicensed. Otherwise the actor must still be current,
    /// the organization view must still allow Edit, every table in Writes must allow Edit, and
    /// every table in Reads must allow Read.
    /// </summary>
    private void RequireCurrent(ReferencePermission? permission)
    {
        if (permission is null)
        {
            if (Licensed)
            {
                throw AccessUnavailable();
            }

            return;
        }

        var access = _auth?.LimitCachedViewAccess(
                "OrganizationAccessView",
                permission.OrganizationId,
                ViewAccessLevel.Edit) ?? ViewAccessLevel.None;
        // With no auth service, the lifted comparison against a null result is false, so the
        // tables count as not permitted.
        var tablesStillPermitted = permission.Writes.All(table =>
                _auth?.LimitCachedTableAccess(table, permission.OrganizationId, ViewAccessLevel.Edit) >=
                ViewAccessLevel.Edit) &&
                permission.Reads.All(table =>
                        _auth?.LimitCachedTableAccess(
                                table,
                                permission.OrganizationId,
                                ViewAccessLevel.Read) >= ViewAccessLevel.Read);
        var sessionCanStillAct = _auth?.IsCurrentAccessScope(permission.Actor) == true;
        if (!sessionCanStillAct || access < ViewAccessLevel.Edit || !tablesStillPermitted)
        {
            throw AccessUnavailable();
        }
    }

    /// <summary>
    /// Refuses entities without a single-column key or an OrganizationId property, and keys already
    /// owned by another organization. When mustExist is true, it also refuses keys with no stored
    /// row.
    /// </summary>
    private static async Task ValidateEntityScopeAsync<T>(
            CharitySyncDbContext db,
            T entity,
            string organizationId,
            bool mustExist,
            CancellationToken token) where T : class
    {
        var entry = db.Entry(entity);
        var keyProperties = entry.Metadata.FindPrimaryKey()?.Properties;
        if (keyProperties is not { Count: 1 } ||
            entry.Metadata.FindProperty(nameof(OrganizationEntity.OrganizationId)) is null)
        {
            throw AccessUnavailable();
        }

        var keyName = keyProperties[0].Name;
        // A key value that is not a string becomes null through the as cast.
        var id = keyProperties
                .Select(property => entry.Property(property.Name).CurrentValue)
                .Single() as string;

        // A key that already belongs to another organization must never be written
        // or removed through the selected organization.
        if (await db.Set<T>().IgnoreQueryFilters().AnyAsync(
                    row => EF.Property<string>(row, keyName) == id &&
                           EF.Property<string>(row, nameof(OrganizationEntity.OrganizationId)) != organizationId,
                    token))
        {
            throw AccessUnavailable();
        }

        // Existence is checked ignoring query filters; only the mustExist case uses the result.
        var existing = await db.Set<T>()
                .AsNoTracking()
                .IgnoreQueryFilters()
                .SingleOrDefaultAsync(row => EF.Property<string>(row, keyName) == id, token)
                .ConfigureAwait(false);
        if (mustExist && existing is null)
        {
            throw AccessUnavailable();
        }
    }

    /// <summary>
    /// Every refusal shares this single message.
    /// </summary>
    private static InvalidOperationException AccessUnavailable() => new(
            "This reference change is unavailable for the current organization, role or plan. Refresh access and try again. Saved records have not been changed.");
}
