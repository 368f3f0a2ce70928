/*
 * Serves a paged, read-only review of one organization's sync data for a single table. Depending
 * on the source, it reads either unprocessed outbox messages or unresolved conflicts, and access
 * is gated by licensing and by view and table permissions. Both public methods start with
 * RequireWorkspaceAsync, which captures the caller's access scope. They then call RequireCurrent
 * after each await, so a scope change or lost access while waiting makes the call throw instead of
 * returning data. Page cursors are bound to the organization, table, source and captured scope,
 * and every refusal throws the same exception from Denied.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

/// <summary>
/// Keeps no state beyond the injected context factory and auth service, and each page read opens
/// its own short-lived context.
/// </summary>
public sealed class OrganizationSyncReviewService(
    IDbContextFactory<CharitySyncDbContext> factory,
    AuthService auth) : IOrganizationSyncReviewService
{
    /// <summary>
    /// Items returned per page; the queries fetch one extra row (26) only to learn whether a
    /// further page exists.
    /// </summary>
    public const int PageSize = 25;

    public async Task<IReadOnlyList<OrganizationRecordTable>> GetTablesAsync(
        string organizationId,
        CancellationToken token = default)
    {
        AuthAccessScope actor = await RequireWorkspaceAsync(organizationId, token).ConfigureAwait(false);
        // Fetches stored grants for every known table in one call; a table absent from the result
        // counts as the enum's default level in the filter below.
        IReadOnlyDictionary<string, ViewAccessLevel> grants = await auth.GetTableAccessLevelsForCurrentUserAsync(
            OrganizationTableAccessPolicy.KnownTableNames,
            organizationId,
            token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        RequireCurrent(actor, organizationId);
        // A table is listed only when both the fetched grant and the cached limit reach Read, so a
        // table granted Read but capped lower in the cache is left out. Ordinal sorting puts
        // uppercase letters before lowercase.
        OrganizationRecordTable[] tables = OrganizationTableAccessPolicy.KnownTableNames
            .Where(table =>
                grants.GetValueOrDefault(table) >= ViewAccessLevel.Read &&
                auth.LimitCachedTableAccess(
                    table,
                    organizationId,
                    ViewAccessLevel.Read) >= ViewAccessLevel.Read)
            .Select(table => new OrganizationRecordTable(table, Title(table)))
            .OrderBy(table => table.Title, StringComparer.Ordinal)
            .ToArray();
        // Rechecked before returning so the list is withheld if the scope or cached access changed
        // after the previous check.
        token.ThrowIfCancellationRequested();
        RequireCurrent(actor, organizationId);
        return tables;
    }

    public async Task<OrganizationSyncReviewPage> ReadPageAsync(
        string organizationId,
        string tableName,
        OrganizationSyncReviewSource source,
        OrganizationSyncReviewCursor? after = null,
        CancellationToken token = default)
    {
        AuthAccessScope actor = await RequireWorkspaceAsync(organizationId, token).ConfigureAwait(false);
        // The cursor must match this request in every part, including the scope captured on this
        // call, and its id must pass the same identity check as stored ids. Any mismatch or an
        // undefined source is refused rather than ignored.
        if (!OrganizationTableAccessPolicy.IsKnown(tableName) ||
            !Enum.IsDefined(source) ||
            (after is not null && (after.OrganizationId != organizationId ||
                after.TableName != tableName ||
                after.Source != source ||
                after.Actor != actor ||
                !OrganizationLicensingGateway.ValidIdentity(after.AfterId))))
            throw Denied();
        ViewAccessLevel access = await auth.GetTableAccessLevelForCurrentUserAsync(
            tableName,
            organizationId,
            token).ConfigureAwait(false);
        if (access < ViewAccessLevel.Read) throw Denied();
        token.ThrowIfCancellationRequested();
        RequireCurrent(actor, organizationId, tableName);
        // A no-tracking context per call, disposed when the method returns; the await is followed
        // by another currency check.
        await using var db = await factory.CreateDbContextAsync(token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        RequireCurrent(actor, organizationId, tableName);
        string? afterId = after?.AfterId;
        List<Metadata> rows;
        // Since the source passed Enum.IsDefined, any defined value other than PendingChanges
        // reads conflicts.
        if (source == OrganizationSyncReviewSource.PendingChanges)
        {
            IQueryable<SyncOutboxMessageEntity> messages = db.SyncOutboxMessages
                .AsNoTracking()
                .Where(row => row.OrganizationId == organizationId &&
                    row.TableName == tableName &&
                    row.ProcessedUtc == null);
            if (afterId is not null)
                messages = messages.Where(row => row.SyncOutboxMessageId.CompareTo(afterId) > 0);
            rows = await messages
                .OrderBy(row => row.SyncOutboxMessageId)
                .Take(PageSize + 1)
                .Select(row => new Metadata(
                    row.SyncOutboxMessageId.Substring(0, 129),
                    row.OccurredUtc,
                    row.AttemptCount,
                    row.Operation == "Upsert" || row.Operation == "Delete"))
                .ToListAsync(token)
                .ConfigureAwait(false);
        }
        else
        {
            IQueryable<SyncConflictEntity> conflicts = db.SyncConflicts
                .AsNoTracking()
                .Where(row => row.OrganizationId == organizationId &&
                    row.TableName == tableName &&
                    row.ResolvedUtc == null);
            if (afterId is not null)
                conflicts = conflicts.Where(row => row.SyncConflictId.CompareTo(afterId) > 0);
            rows = await conflicts
                .OrderBy(row => row.SyncConflictId)
                .Take(PageSize + 1)
                .Select(row => new Metadata(
                    row.SyncConflictId.Substring(0, 129),
                    row.DetectedUtc,
                    null,
                    true))
                .ToListAsync(token)
                .ConfigureAwait(false);
        }
        token.ThrowIfCancellationRequested();
        RequireCurrent(actor, organizationId, tableName);
        // A single stored id failing the identity check refuses the whole page instead of skipping
        // that row.
        if (rows.Any(row => !OrganizationLicensingGateway.ValidIdentity(row.Id)))
            throw Denied();
        // The branch order sets precedence: an unsupported operation or a negative count wins over
        // the attempt thresholds. For example, an Upsert with 0 attempts is Queued, with 3 is
        // Retrying, and with 5 or more is NeedsAttention.
        OrganizationSyncReviewItem[] items = rows
            .Take(PageSize)
            .Select(row => new OrganizationSyncReviewItem(
                row.Id,
                row.OccurredUtc,
                row.Attempts,
                source == OrganizationSyncReviewSource.Conflicts
                    ? OrganizationSyncReviewStatus.Conflict
                    : !row.Supported || row.Attempts is < 0
                        ? OrganizationSyncReviewStatus.Unsupported
                        : row.Attempts is >= 5
                            ? OrganizationSyncReviewStatus.NeedsAttention
                            : row.Attempts is > 0
                                ? OrganizationSyncReviewStatus.Retrying
                                : OrganizationSyncReviewStatus.Queued))
            .ToArray();
        // With 26 rows fetched, more data exists, so the cursor takes the 25th item's id. The 26th
        // row is then read again as the first row of the next page.
        OrganizationSyncReviewCursor? next = rows.Count <= PageSize
            ? null
            : new OrganizationSyncReviewCursor(
                organizationId,
                tableName,
                source,
                actor,
                items[^1].ItemId);
        // Final check so a page built while access was revoked is not returned.
        RequireCurrent(actor, organizationId, tableName);
        return new OrganizationSyncReviewPage(items, next);
    }

    /// <summary>
    /// Checks, in order, the licensing switch, the organization id, a captured access scope and
    /// Read on the admin data explorer view. It returns the scope that cursors and later
    /// RequireCurrent calls are bound to.
    /// </summary>
    private async Task<AuthAccessScope> RequireWorkspaceAsync(string organizationId, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!auth.LicensedAccessEnabled || !OrganizationLicensingGateway.ValidIdentity(organizationId))
            throw Denied();
        AuthAccessScope actor = auth.CaptureAccessScope() ?? throw Denied();
        ViewAccessLevel access = await auth.GetViewAccessLevelForCurrentUserAsync(
            "AdminDataExplorerView",
            organizationId).ConfigureAwait(false);
        if (access < ViewAccessLevel.Read) throw Denied();
        token.ThrowIfCancellationRequested();
        RequireCurrent(actor, organizationId);
        return actor;
    }

    /// <summary>
    /// Uses only cached values, so it can run after every await cheaply. The scope must still be
    /// current and the view still readable, and when a table is given, that table must be readable
    /// too.
    /// </summary>
    private void RequireCurrent(
        AuthAccessScope actor,
        string organizationId,
        string? table = null)
    {
        if (!auth.IsCurrentAccessScope(actor) ||
            auth.LimitCachedViewAccess(
                "AdminDataExplorerView",
                organizationId,
                ViewAccessLevel.Read) < ViewAccessLevel.Read ||
            table is not null &&
            auth.LimitCachedTableAccess(table, organizationId, ViewAccessLevel.Read) < ViewAccessLevel.Read)
            throw Denied();
    }

    /// <summary>
    /// Display titles for the known tables; any other name is shown as given.
    /// </summary>
    private static string Title(string table) => table switch
    {
        "AttendanceRecords" => "Attendance records",
        "BankAccounts" => "Bank accounts",
        "BankStatementCycles" => "Bank statements",
        "BankStatementImportSessions" => "Bank statement imports",
        "BankStatementIncomeXrefs" => "Statement receipt matches",
        "DepositBatches" => "Deposits",
        "DepositBatchAllocations" => "Deposit allocations",
        "BudgetExpenses" => "Payment allocations",
        "ExpenseTransactions" => "Payments",
        "ExpenseVendors" => "Vendors",
        "FinancialAdjustments" => "Financial adjustments",
        "FinancialPeriodCloses" => "Accounting periods",
        "BudgetItems" => "Budget items",
        "BudgetCategories" => "Budget categories",
        "DonorTypes" => "Donor types",
        "EmailAddresses" => "Email addresses",
        "EventDefinitions" => "Event plans",
        "EventInstances" => "Scheduled events",
        "FundAllocationPercentages" => "Fund split rules",
        "Funds" => "Funds",
        "GroupMemberRoles" => "Group roles",
        "GroupPhoneNumbers" => "Group phone numbers",
        "Groups" => "Groups",
        "Households" => "Households",
        "GroupToMemberXrefs" => "Group memberships",
        "Income" => "Income allocations",
        "IncomeSplitFundAllocation" => "Receipt fund splits",
        "IncomeTypes" => "Income types",
        "MaintenanceAreas" => "Maintenance areas",
        "MaintenanceTaskAssignments" => "Maintenance assignments",
        "MaintenanceTasks" => "Maintenance tasks",
        "MaintenanceTypes" => "Maintenance types",
        "MeetingGroups" => "Meeting groups",
        "MeetingHeadcounts" => "Meeting attendance totals",
        "MeetingMinutesRevisions" => "Minutes and bylaws revisions",
        "MeetingMinutesTemplates" => "Minutes and bylaws templates",
        "Meetings" => "Meetings",
        "MemberEntityRoleEntity" => "Legacy member roles",
        "Members" => "People",
        "MembershipDefinitions" => "Membership types",
        "MessageLogs" => "Message history",
        "OrganizationMemberships" => "Organization memberships",
        "OrganizationMemberRoles" => "Organization member roles",
        "OrganizationFinancialDefaults" => "Finance defaults",
        "Organizations" => "Organization settings",
        "PhoneNumbers" => "Phone numbers",
        "PaymentMethods" => "Payment methods",
        "PhoneCarriers" => "Phone carriers",
        "Roles" => "Access roles",
        "RoleToMemberXref" => "User access roles",
        "RoleToViewXref" => "Role permissions",
        "TrainingAttendances" => "Training attendance",
        "TrainingSessions" => "Training sessions",
        "TypesOfPhoneLines" => "Phone types",
        _ => table,
    };

    /// <summary>
    /// Every refusal, whether from licensing, scope, view, table, cursor or an invalid id, produces
    /// this same message, so the exception does not reveal which check failed.
    /// </summary>
    private static InvalidOperationException Denied() => new(
        "Synchronization review is unavailable for the selected organization and current access. " +
        "Refresh access and try again. Saved work has been kept.");

    /// <summary>
    /// Private projection of one queried row; Attempts is null for conflicts.
    /// </summary>
    private sealed record Metadata(
        string Id,
        long OccurredUtc,
        int? Attempts,
        bool Supported);
}
