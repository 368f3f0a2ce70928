/*
 * Maps a table name to the sync scope kind that owns its rows. The registry asks each registered
 * handler in turn whether it lists the table, and the first handler that does supplies the scope
 * kind. Each concrete handler is a fixed, case-insensitive set of table names paired with one
 * scope kind, both set in its constructor.
 */
namespace CharitySync.Services;

/// <summary>Deterministic ownership dispatch that never reflects over mutable handler state.</summary>
public sealed class SyncTableDomainRegistry
{
    /// <summary>
    /// Copied once with ToList, so later changes to the source sequence do not alter dispatch, and
    /// registration order is preserved.
    /// </summary>
    private readonly IReadOnlyList<ISyncTableDomainHandler> _handlers;

    public SyncTableDomainRegistry(IEnumerable<ISyncTableDomainHandler> handlers) =>
        _handlers = handlers.ToList();

    /// <summary>
    /// Returns null when no handler lists the table. If two handlers listed the same name, the one
    /// registered first would win.
    /// </summary>
    public SyncScopeKind? Resolve(string tableName) =>
        _handlers.FirstOrDefault(handler => handler.Handles(tableName))?.ScopeKind;
}

public abstract class NamedSyncTableDomainHandler : ISyncTableDomainHandler
{
    private readonly HashSet<string> _tables;

    /// <summary>
    /// The params list is the whole ownership list for a subclass; there is no way to add tables
    /// after construction.
    /// </summary>
    protected NamedSyncTableDomainHandler(SyncScopeKind scopeKind, params string[] tables)
    {
        // OrdinalIgnoreCase makes "members" resolve the same as "Members", and repeated names
        // collapse into one entry.
        _tables = new HashSet<string>(tables, StringComparer.OrdinalIgnoreCase);
        ScopeKind = scopeKind;
    }

    public SyncScopeKind ScopeKind { get; }

    /// <summary>
    /// Exact membership test on the constructor's names, with no prefix or pattern matching.
    /// </summary>
    public bool Handles(string tableName) => _tables.Contains(tableName);
}

public sealed class GlobalSyncTableDomainHandler : NamedSyncTableDomainHandler
{
    public GlobalSyncTableDomainHandler()
        : base(SyncScopeKind.Global,
            "BooleanResponses", "PhoneCarriers", "TypesOfPhoneLines", "ViewNames") { }
}

public sealed class OrganizationSyncTableDomainHandler : NamedSyncTableDomainHandler
{
    public OrganizationSyncTableDomainHandler()
        : base(SyncScopeKind.Organization,
            "AttendanceRecords", "BankAccounts", "BankStatementCycles",
            "BankStatementImportSessions", "BankStatementIncomeXrefs", "DepositBatches",
            "DepositBatchAllocations", "BudgetCategories", "BudgetExpenses", "ExpenseTransactions",
            "ExpenseVendors", "FinancialAdjustments", "FinancialPeriodCloses",
            "BudgetItems", "EventDefinitions", "EventInstances",
            "FundAllocationPercentages", "Funds", "GroupPhoneNumbers", "Groups",
            "Households", "Income", "IncomeSplitFundAllocation",
            "MaintenanceAreas", "MaintenanceTasks", "MaintenanceTypes", "MeetingGroups",
            "MeetingMinutesTemplates", "Meetings", "Members", "MembershipDefinitions",
            "MessageLogs",
            "OrganizationFinancialDefaults",
            "OrganizationMemberships", "OrganizationMemberRoles", "Organizations",
            "Roles", "TrainingSessions", "RoleToViewXref",
            "IncomeTypes", "DonorTypes", "PaymentMethods") { }
}

/// <summary>
/// These tables resolve to MemberAndOrganization rather than Organization.
/// </summary>
public sealed class MemberOrganizationSyncTableDomainHandler : NamedSyncTableDomainHandler
{
    public MemberOrganizationSyncTableDomainHandler()
        : base(SyncScopeKind.MemberAndOrganization,
            "GroupMemberRoles", "GroupToMemberXrefs", "EmailAddresses",
            "PhoneNumbers", "MaintenanceTaskAssignments", "RoleToMemberXref",
            "MemberEntityRoleEntity") { }
}

public sealed class MeetingSyncTableDomainHandler : NamedSyncTableDomainHandler
{
    public MeetingSyncTableDomainHandler()
        : base(SyncScopeKind.MeetingAndOrganization,
            "MeetingHeadcounts", "MeetingMinutesRevisions") { }
}

public sealed class TrainingSyncTableDomainHandler : NamedSyncTableDomainHandler
{
    public TrainingSyncTableDomainHandler()
        : base(SyncScopeKind.TrainingAndOrganization, "TrainingAttendances") { }
}
