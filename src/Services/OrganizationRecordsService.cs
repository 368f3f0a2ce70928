/*
 * Lists and pages through organization-scoped database tables for a data-explorer view, returning
 * each row as name and value text pairs. Every public call first passes RequireWorkspaceAsync and
 * then a table-level grant check. After later awaits, RequireCurrent re-checks that the captured
 * access scope is still current. ReadPageAsync resolves the table's EF Core entity type through
 * Definition, then calls the generic QueryAsync by reflection, so one expression-built projection
 * works for any entity class. Paging is keyset-based: a cursor holds the last primary key returned
 * plus the organization, table and actor it was issued for, and the next call rejects it if any of
 * those differ.
 */
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace CharitySync.Services;

public sealed record OrganizationRecordField(string Name, string Value);
public sealed record OrganizationRecordRow(string RecordId,
    IReadOnlyList<OrganizationRecordField> Fields);
public sealed record OrganizationRecordCursor(string OrganizationId, string TableName,
    AuthAccessScope Actor, string AfterId);
public sealed record OrganizationRecordsPage(IReadOnlyList<OrganizationRecordRow> Rows,
    OrganizationRecordCursor? Next);

public sealed class OrganizationRecordsService(IDbContextFactory<CharitySyncDbContext> factory,
    AuthService auth) : IOrganizationRecordsService
{
    /// <summary>
    /// One row beyond this is fetched to tell whether a next page exists.
    /// </summary>
    public const int PageSize = 25;
    /// <summary>
    /// Format cuts longer cell text to this length and marks it with a trailing ellipsis.
    /// </summary>
    public const int MaximumCellCharacters = 256;
    private const int MaximumFields = 48;
    /// <summary>
    /// Caps the summed name and value lengths of a page. With 25 rows of 48 fields each holding a
    /// 257-character value, the values alone total 308,400 and exceed it, so wide tables of long
    /// text are refused rather than returned.
    /// </summary>
    private const int MaximumPageCharacters = 196_608;
    /// <summary>
    /// Keys are database table names and values are display titles. Only tables listed here can be
    /// listed or read, whatever else the model maps.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Catalog = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["Income"] = "Income allocations",
        ["Funds"] = "Funds",
        ["IncomeTypes"] = "Income types",
        ["PaymentMethods"] = "Payment methods",
        ["DonorTypes"] = "Donor types",
        ["OrganizationFinancialDefaults"] = "Finance defaults",
        ["BudgetExpenses"] = "Payment allocations",
        ["ExpenseTransactions"] = "Payments",
        ["ExpenseVendors"] = "Vendors",
        ["BankAccounts"] = "Bank accounts",
        ["BankStatementCycles"] = "Statements",
        ["DepositBatches"] = "Deposits",
        ["FinancialAdjustments"] = "Financial adjustments",
        ["FinancialPeriodCloses"] = "Accounting periods",
        ["BudgetItems"] = "Budget items",
        ["BudgetCategories"] = "Budget categories",
        ["FundAllocationPercentages"] = "Fund split rules",
        ["Households"] = "Households",
        ["Groups"] = "Groups",
        ["OrganizationMemberships"] = "Organization memberships",
        ["MaintenanceTypes"] = "Maintenance types",
        ["MaintenanceAreas"] = "Maintenance areas",
        ["MaintenanceTasks"] = "Maintenance tasks",
        ["TrainingSessions"] = "Training sessions"
    };

    public async Task<IReadOnlyList<OrganizationRecordTable>> GetTablesAsync(
        string organizationId, CancellationToken token = default)
    {
        var actor = await RequireWorkspaceAsync(organizationId, token).ConfigureAwait(false);
        var grants = await auth.GetTableAccessLevelsForCurrentUserAsync(Catalog.Keys,
            organizationId, token).ConfigureAwait(false);
        // Re-checked after the grant lookup's await, so a scope change in between ends the call
        // before the model is consulted.
        RequireCurrent(actor);
        var db = await factory.CreateDbContextAsync(token).ConfigureAwait(false);
        try
        {
            // Tables missing from the grants get the enum's default level. A table also drops out
            // when Definition finds no suitable entity mapping, so listed tables are ones
            // ReadPageAsync can open.
            var result = Catalog.Where(pair => grants.GetValueOrDefault(pair.Key) >= ViewAccessLevel.Read
                && Definition(db, pair.Key) is not null)
                .Select(pair => new OrganizationRecordTable(pair.Key, pair.Value))
                .OrderBy(table => table.Title, StringComparer.Ordinal).ToArray();
            RequireCurrent(actor);
            return result;
        }
        finally { await db.DisposeAsync(); }
    }

    public async Task<OrganizationRecordsPage> ReadPageAsync(string organizationId,
        string tableName, OrganizationRecordCursor? after = null, CancellationToken token = default)
    {
        var actor = await RequireWorkspaceAsync(organizationId, token).ConfigureAwait(false);
        // Rejects tables outside Catalog and any cursor whose organization, table or actor differs
        // from this request, or whose key fails the identity format check.
        if (!Catalog.ContainsKey(tableName) || after is not null && (after.OrganizationId != organizationId
            || after.TableName != tableName || after.Actor != actor
            || !OrganizationLicensingGateway.ValidIdentity(after.AfterId))) throw Denied();
        if (await auth.GetTableAccessLevelForCurrentUserAsync(tableName, organizationId, token)
            .ConfigureAwait(false) < ViewAccessLevel.Read) throw Denied();
        RequireCurrent(actor);
        var db = await factory.CreateDbContextAsync(token).ConfigureAwait(false);
        try
        {
            RequireCurrent(actor);
            var definition = Definition(db, tableName) ?? throw Denied();
            // QueryAsync is generic over the entity class, which is known only at runtime from the
            // model, so it is bound with MakeGenericMethod.
            var query = typeof(OrganizationRecordsService).GetMethod(nameof(QueryAsync),
                BindingFlags.Instance | BindingFlags.NonPublic)!
                .MakeGenericMethod(definition.ClrType);
            Task<OrganizationRecordsPage> task;
            // A TargetInvocationException from the reflective call is rethrown as
            // InvalidOperationException, with the inner exception kept as the cause.
            try { task = (Task<OrganizationRecordsPage>)query.Invoke(this,
                [db, definition, organizationId, after?.AfterId, actor, token])!; }
            catch (TargetInvocationException exception)
            { throw new InvalidOperationException(
                "These organization records could not be loaded.", exception.InnerException); }
            var page = await task.ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            RequireCurrent(actor);
            // After the query, the cached view and table levels are checked again at Read. If
            // either falls below Read, the already-loaded page is withheld.
            if (auth.LimitCachedViewAccess("AdminDataExplorerView", organizationId,
                ViewAccessLevel.Read) < ViewAccessLevel.Read
                || auth.LimitCachedTableAccess(tableName, organizationId,
                    ViewAccessLevel.Read) < ViewAccessLevel.Read) throw Denied();
            return page;
        }
        finally { await db.DisposeAsync(); }
    }

    private async Task<AuthAccessScope> RequireWorkspaceAsync(string organizationId, CancellationToken token)
    {
        // Licensing and id format are checked before the scope is captured. The scope is captured
        // before the awaited view check so that RequireCurrent can detect a change across that
        // await.
        if (!auth.LicensedAccessEnabled || !OrganizationLicensingGateway.ValidIdentity(organizationId))
            throw Denied();
        var actor = auth.CaptureAccessScope() ?? throw Denied();
        if (await auth.GetViewAccessLevelForCurrentUserAsync("AdminDataExplorerView", organizationId)
            .ConfigureAwait(false) < ViewAccessLevel.Read) throw Denied();
        token.ThrowIfCancellationRequested();
        RequireCurrent(actor);
        return actor;
    }

    private void RequireCurrent(AuthAccessScope actor)
    {
        // Any mismatch surfaces as the same Denied message as every other refusal.
        if (!auth.IsCurrentAccessScope(actor)) throw Denied();
    }

    /// <summary>
    /// Accepts a table only if one non-owned entity maps to it with a string OrganizationId
    /// property and a single-column string primary key. SingleOrDefault throws if two non-owned
    /// entities share the table name.
    /// </summary>
    private static IEntityType? Definition(CharitySyncDbContext db, string tableName)
    {
        var type = db.Model.GetEntityTypes().SingleOrDefault(type => !type.IsOwned()
            && type.GetTableName() == tableName);
        return type?.FindProperty("OrganizationId")?.ClrType == typeof(string)
            && type.FindPrimaryKey()?.Properties is [var only] && only.ClrType == typeof(string) ? type : null;
    }

    private async Task<OrganizationRecordsPage> QueryAsync<T>(CharitySyncDbContext db,
        IEntityType definition, string organizationId, string? afterId, AuthAccessScope actor,
        CancellationToken token) where T : class
    {
        // Definition allowed only a single key column, so index 0 is its only property.
        var key = definition.FindPrimaryKey()!.Properties[0].Name;
        // Keeps mapped CLR properties plus the shadow OrganizationId, limited to strings and value
        // or nullable value types. Orders the key first, OrganizationId second and the rest by
        // ordinal name, capped at 48. When the key is present, values[0] holds it.
        var properties = definition.GetProperties().Where(property => !property.IsShadowProperty()
                || property.Name == "OrganizationId")
            .Where(property => property.ClrType == typeof(string)
                || (Nullable.GetUnderlyingType(property.ClrType) ?? property.ClrType).IsValueType)
            .OrderBy(property => property.Name == key ? 0
                : property.Name == "OrganizationId" ? 1 : 2)
            .ThenBy(property => property.Name, StringComparer.Ordinal)
            .Take(MaximumFields).ToArray();
        var parameter = Expression.Parameter(typeof(T));
        var selection = Expression.NewArrayInit(typeof(object), properties.Select(property =>
        {
            // EF.Property builds the projection by property name, with no typed member access on
            // T.
            Expression value = Expression.Call(typeof(EF), nameof(EF.Property), [property.ClrType],
                parameter, Expression.Constant(property.Name));
            // Non-null strings are shortened inside the query, to 129 characters for the key and
            // 257 for others. 257 is one past MaximumCellCharacters, so Format still sees the
            // overflow, cuts to 256 and adds the ellipsis.
            if (property.ClrType == typeof(string))
                value = Expression.Condition(
                    Expression.Equal(value, Expression.Constant(null, typeof(string))), value,
                    Expression.Call(value, nameof(string.Substring), null,
                        Expression.Constant(0), Expression.Constant(property.Name == key ? 129 : 257)));
            return Expression.Convert(value, typeof(object));
        }));
        // Rows are read-only here, so they are not tracked. Every page is limited to the requested
        // organization's rows.
        var source = db.Set<T>().AsNoTracking()
            .Where(entity => EF.Property<string>(entity, "OrganizationId") == organizationId);
        // Keyset paging takes rows strictly after the cursor key, which matches the key ordering
        // applied below.
        if (!string.IsNullOrEmpty(afterId)) source = source.Where(entity => EF.Property<string>(entity, key)
            .CompareTo(afterId) > 0);
        var rows = await source.OrderBy(entity => EF.Property<string>(entity, key))
            .Select(Expression.Lambda<Func<T, object[]>>(selection, parameter))
            .Take(PageSize + 1).ToListAsync(token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        // With 26 rows fetched, the 25th row's key (index 24) becomes the cursor, so the next call
        // starts at the 26th row.
        var next = rows.Count > PageSize ? Format(rows[PageSize - 1][0]) : null;
        // RecordId repeats the first projected value, which is the key when the key is among the
        // fields.
        var records = rows.Take(PageSize).Select(values => new OrganizationRecordRow(
            Format(values[0]),
            properties.Select((property, index) => new OrganizationRecordField(property.Name,
                Format(values[index]))).ToArray())).ToArray();
        // Counted after Format's truncation, so the limit applies to the text actually returned.
        if (records.Sum(row => row.Fields.Sum(field => field.Name.Length + field.Value.Length))
            > MaximumPageCharacters) throw new InvalidOperationException(
                "This set of records is too large to open in one controlled refresh.");
        RequireCurrent(actor);
        // The cursor takes its table name from the entity mapping, which Definition matched
        // against tableName.
        return new OrganizationRecordsPage(records, next is null ? null
            : new OrganizationRecordCursor(organizationId, definition.GetTableName()!, actor, next));
    }

    private static string Format(object? value)
    {
        // Null becomes an em dash and DateTime a fixed invariant timestamp without fractions.
        // Other IFormattable values use the invariant culture, and a null ToString result also
        // becomes the dash.
        var text = (value is null ? "—" : value is DateTime date
            ? date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            : value is IFormattable formattable
                ? formattable.ToString(null, CultureInfo.InvariantCulture)
                : value.ToString()) ?? "—";
        return text.Length <= MaximumCellCharacters ? text
            : text[..MaximumCellCharacters] + "…";
    }

    /// <summary>
    /// A new exception with one user-facing message is built each call, so every kind of refusal
    /// looks the same to the caller.
    /// </summary>
    private static InvalidOperationException Denied() => new(
        "These records are unavailable for the selected organization and current access. Refresh access and try again. Saved work has been kept.");
}
