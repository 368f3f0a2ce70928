/*
 * Loads the rows of one EF Core entity type that a sync scope may see and returns them keyed by
 * their primary-key text. BuildAsync asks BuildScopedQuery for an untracked query that ignores
 * model query filters. BuildScopedQuery then narrows it with Where clauses chosen from the table
 * name, the registry's scope kind and the entity's columns, and a table that matches no rule gets
 * a filter returning nothing. Because the CLR type is known only at runtime, the generic EF and
 * LINQ methods are looked up once by reflection into static fields and made concrete for the
 * entity type on each call.
 */
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using CharitySync.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace CharitySync.Services;

public sealed class FirebaseScopedPayloadBuilder : IFirebaseScopedPayloadBuilder
{
    /// <summary>
    /// Picks the parameterless generic Set&lt;T&gt;() overload; Single throws during type
    /// initialization if the lookup finds none or more than one.
    /// </summary>
    private static readonly MethodInfo SetMethod = typeof(DbContext)
        .GetMethods(BindingFlags.Instance | BindingFlags.Public)
        .Single(method =>
            method.Name == nameof(DbContext.Set) &&
            method.IsGenericMethodDefinition &&
            method.GetParameters().Length == 0);

    /// <summary>
    /// Chooses the generic overload whose single parameter is IQueryable&lt;T&gt;.
    /// </summary>
    private static readonly MethodInfo AsNoTrackingMethod = typeof(EntityFrameworkQueryableExtensions)
        .GetMethods(BindingFlags.Static | BindingFlags.Public)
        .Single(method =>
            method.Name == nameof(EntityFrameworkQueryableExtensions.AsNoTracking) &&
            method.IsGenericMethodDefinition &&
            method.GetParameters().Length == 1 &&
            IsQueryableParameter(method.GetParameters()[0].ParameterType));

    /// <summary>
    /// Uses the same overload rule as AsNoTrackingMethod: exactly one IQueryable&lt;T&gt;
    /// parameter.
    /// </summary>
    private static readonly MethodInfo IgnoreQueryFiltersMethod = typeof(EntityFrameworkQueryableExtensions)
        .GetMethods(BindingFlags.Static | BindingFlags.Public)
        .Single(method =>
            method.Name == nameof(EntityFrameworkQueryableExtensions.IgnoreQueryFilters) &&
            method.IsGenericMethodDefinition &&
            method.GetParameters().Length == 1 &&
            IsQueryableParameter(method.GetParameters()[0].ParameterType));

    /// <summary>
    /// IsPredicateExpression keeps Where(source, Expression&lt;Func&lt;T, bool&gt;&gt;) and
    /// excludes the index-taking Func&lt;T, int, bool&gt; overload.
    /// </summary>
    private static readonly MethodInfo QueryableWhereMethod = typeof(Queryable)
        .GetMethods(BindingFlags.Static | BindingFlags.Public)
        .Single(method =>
            method.Name == nameof(Queryable.Where) &&
            method.IsGenericMethodDefinition &&
            method.GetParameters().Length == 2 &&
            IsPredicateExpression(method.GetParameters()[1].ParameterType));

    private readonly SyncTableDomainRegistry _domainRegistry;

    public FirebaseScopedPayloadBuilder(SyncTableDomainRegistry domainRegistry)
    {
        _domainRegistry = domainRegistry;
    }

    public async Task<Dictionary<string, object>> BuildAsync(
        CharitySyncDbContext db,
        IEntityType entityType,
        FirebaseSyncScope scope,
        CancellationToken cancellationToken = default)
    {
        var primaryKey = entityType.FindPrimaryKey();
        // An entity without a CLR type or without a primary key yields an empty result, and no
        // query is run.
        if (entityType.ClrType is null || primaryKey is null)
            return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        var entities = await BuildScopedQuery(db, entityType, scope)
            .Cast<object>()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Keys compare ignoring case. Rows whose key text is blank are skipped, and rows whose
        // keys collide ignoring case overwrite earlier ones, so the last row read wins.
        var result = new Dictionary<string, object>(entities.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var entity in entities)
        {
            var key = BuildPrimaryKey(primaryKey, entity);
            if (!string.IsNullOrWhiteSpace(key))
                result[key] = entity;
        }

        return result;
    }

    private IQueryable BuildScopedQuery(
        CharitySyncDbContext db,
        IEntityType entityType,
        FirebaseSyncScope scope)
    {
        var tableName = entityType.GetTableName();
        var clrType = entityType.ClrType!;
        var noTrackingQuery = BuildNoTrackingQuery(db, clrType);
        var domain = string.IsNullOrWhiteSpace(tableName) ? null : _domainRegistry.Resolve(tableName);

        // Rules are tried in order and the first match wins. An unnamed table or a Global domain
        // returns every row; otherwise, a scope without a member returns none.
        if (string.IsNullOrWhiteSpace(tableName) || domain == SyncScopeKind.Global)
            return noTrackingQuery;
        if (!scope.HasMember)
            return ApplyFalseFilter(noTrackingQuery, clrType);

        // Named tables are checked before the domain rules, so Organizations, Members and
        // OrganizationMemberRoles use these columns whatever non-global kind the registry reports.
        if (tableName.Equals("Organizations", StringComparison.OrdinalIgnoreCase))
            return ApplyContainsFilter(noTrackingQuery, clrType, "OrganizationId", scope.OrganizationIds);
        if (tableName.Equals("Members", StringComparison.OrdinalIgnoreCase))
            return ApplyContainsFilter(noTrackingQuery, clrType, "MemberId", scope.MemberIds);
        if (tableName.Equals("OrganizationMemberRoles", StringComparison.OrdinalIgnoreCase))
            return ApplyContainsFilter(noTrackingQuery, clrType, "OrganizationMembershipId", scope.OrganizationMembershipIds);

        // Member-domain tables filter by MemberIdOnly rather than by the wider MemberIds set.
        if (domain == SyncScopeKind.Member)
            return ApplyContainsFilter(noTrackingQuery, clrType, "MemberId", scope.MemberIdOnly);
        if (domain == SyncScopeKind.MeetingAndOrganization)
            return ApplyContainsFilter(noTrackingQuery, clrType, "MeetingId", scope.MeetingIds);
        if (domain == SyncScopeKind.TrainingAndOrganization)
            return ApplyContainsFilter(noTrackingQuery, clrType, "TrainingSessionId", scope.TrainingSessionIds);
        // Nested filters combine with AND: a row must match both a scoped group and a scoped
        // member, and an empty set on either side returns no rows.
        if (tableName.Equals("GroupToMemberXrefs", StringComparison.OrdinalIgnoreCase) ||
            tableName.Equals("GroupMemberRoles", StringComparison.OrdinalIgnoreCase))
        {
            return ApplyContainsFilter(
                ApplyContainsFilter(noTrackingQuery, clrType, "GroupId", scope.GroupIds),
                clrType,
                "MemberId",
                scope.MemberIds);
        }
        if (tableName.Equals("MaintenanceTaskAssignments", StringComparison.OrdinalIgnoreCase))
        {
            return ApplyContainsFilter(
                ApplyContainsFilter(noTrackingQuery, clrType, "MaintenanceTaskEntityId", scope.MaintenanceTaskIds),
                clrType,
                "MemberId",
                scope.MemberIds);
        }
        if (tableName.Equals("RoleToMemberXref", StringComparison.OrdinalIgnoreCase))
        {
            return ApplyContainsFilter(
                ApplyContainsFilter(noTrackingQuery, clrType, "MemberId", scope.MemberIds),
                clrType,
                "RoleId",
                scope.RoleIds);
        }
        if (tableName.Equals("RoleToViewXref", StringComparison.OrdinalIgnoreCase))
            return ApplyContainsFilter(noTrackingQuery, clrType, "RoleId", scope.RoleIds);
        // If this table has none of the member columns that ResolveMemberProperty checks, no rows
        // are returned.
        if (tableName.Equals("MemberEntityRoleEntity", StringComparison.OrdinalIgnoreCase))
        {
            var memberProperty = ResolveMemberProperty(entityType);
            return memberProperty is null
                ? ApplyFalseFilter(noTrackingQuery, clrType)
                : ApplyContainsFilter(noTrackingQuery, clrType, memberProperty, scope.MemberIds);
        }

        // An Organization domain, or any entity with an OrganizationId property, is filtered by
        // organization before member columns are considered, so a table with both columns is
        // filtered only by organization.
        if (domain == SyncScopeKind.Organization || entityType.FindProperty("OrganizationId") is not null)
            return ApplyContainsFilter(noTrackingQuery, clrType, "OrganizationId", scope.OrganizationIds);

        var resolvedMemberProperty = ResolveMemberProperty(entityType);
        // For a MemberAndOrganization table without a known member column, "MemberId" is still
        // used as the property name.
        if (domain == SyncScopeKind.MemberAndOrganization || resolvedMemberProperty is not null)
            return ApplyContainsFilter(noTrackingQuery, clrType, resolvedMemberProperty ?? "MemberId", scope.MemberIds);

        // Anything left unmatched, including a table with no resolved domain and no matching
        // column, returns no rows.
        return ApplyFalseFilter(noTrackingQuery, clrType);
    }

    /// <summary>
    /// Builds db.Set&lt;T&gt;().IgnoreQueryFilters().AsNoTracking() for a runtime type. With model
    /// query filters ignored, only the Where clauses added by BuildScopedQuery limit the rows, and
    /// the loaded entities are not tracked by db.
    /// </summary>
    private static IQueryable BuildNoTrackingQuery(DbContext db, Type clrType)
    {
        var setQuery = (IQueryable)SetMethod
            .MakeGenericMethod(clrType)
            .Invoke(db, null)!;
        var unfilteredQuery = (IQueryable)IgnoreQueryFiltersMethod
            .MakeGenericMethod(clrType)
            .Invoke(null, [setQuery])!;
        return (IQueryable)AsNoTrackingMethod
            .MakeGenericMethod(clrType)
            .Invoke(null, [unfilteredQuery])!;
    }

    private static IQueryable ApplyContainsFilter(
        IQueryable source,
        Type clrType,
        string propertyName,
        IReadOnlyCollection<string> values)
    {
        // An empty value set would match nothing, so a constant false filter is used instead of an
        // empty Contains.
        if (values.Count == 0)
            return ApplyFalseFilter(source, clrType);

        // Builds entity => values.Contains(EF.Property<string>(entity, propertyName)), which EF
        // translates into a membership test on the column; the column is read as a string.
        var parameter = Expression.Parameter(clrType, "entity");
        var property = Expression.Call(
            typeof(EF),
            nameof(EF.Property),
            [typeof(string)],
            parameter,
            Expression.Constant(propertyName));
        // The two-parameter Contains is the overload without an equality comparer; it is looked up
        // on every call rather than cached.
        var contains = Expression.Call(
            typeof(Enumerable)
                .GetMethods()
                .Single(method => method.Name == nameof(Enumerable.Contains) && method.GetParameters().Length == 2)
                .MakeGenericMethod(typeof(string)),
            Expression.Constant(values, typeof(IReadOnlyCollection<string>)),
            property);
        var predicate = Expression.Lambda(contains, parameter);
        return (IQueryable)QueryableWhereMethod
            .MakeGenericMethod(clrType)
            .Invoke(null, [source, predicate])!;
    }

    private static IQueryable ApplyFalseFilter(IQueryable source, Type clrType)
    {
        var parameter = Expression.Parameter(clrType, "entity");
        // entity => false keeps the query typed as IQueryable<T> while matching no rows.
        var predicate = Expression.Lambda(Expression.Constant(false), parameter);
        return (IQueryable)QueryableWhereMethod
            .MakeGenericMethod(clrType)
            .Invoke(null, [source, predicate])!;
    }

    private static string? ResolveMemberProperty(IEntityType entityType)
    {
        // Checked in this fixed order; the first of these properties that the model defines is
        // returned.
        if (entityType.FindProperty("MemberId") is not null)
            return "MemberId";
        if (entityType.FindProperty("MembersMemberId") is not null)
            return "MembersMemberId";
        if (entityType.FindProperty("MemberEntityMemberId") is not null)
            return "MemberEntityMemberId";
        return null;
    }

    private static string BuildPrimaryKey(IKey primaryKey, object entity)
    {
        // Each key part becomes invariant-culture text, and the parts are joined with '_': a
        // composite key (5, "ab") gives "5_ab". A null part becomes an empty string, so a single
        // null key gives "" and BuildAsync skips that row.
        var values = primaryKey.Properties.Select(property =>
            Convert.ToString(GetPropertyValue(property, entity), CultureInfo.InvariantCulture) ?? string.Empty);
        return string.Join('_', values);
    }

    private static object? GetPropertyValue(IProperty property, object entity)
    {
        // When the model maps no CLR property, a public property of the same name is looked up; if
        // none exists, the value is null and that key part is empty.
        var propertyInfo = property.PropertyInfo
            ?? entity.GetType().GetProperty(property.Name);
        return propertyInfo?.GetValue(entity);
    }

    private static bool IsQueryableParameter(Type parameterType) =>
        parameterType.IsGenericType && parameterType.GetGenericTypeDefinition() == typeof(IQueryable<>);

    private static bool IsPredicateExpression(Type parameterType)
    {
        // Accepts only Expression<Func<T, bool>>, the parameter shape of the plain Where overload.
        if (!parameterType.IsGenericType || parameterType.GetGenericTypeDefinition() != typeof(Expression<>))
            return false;

        var delegateType = parameterType.GetGenericArguments()[0];
        return delegateType.IsGenericType &&
               delegateType.GetGenericTypeDefinition() == typeof(Func<,>) &&
               delegateType.GetGenericArguments()[1] == typeof(bool);
    }
}
