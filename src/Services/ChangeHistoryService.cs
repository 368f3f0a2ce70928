/*
 * Builds an administrator-only change-history view for an organization and restores a recorded row
 * to the values saved before a change. GetRecentAsync reads local history rows, optionally filters
 * them by a search term, and merges in rows from the optional backend audit source. Mirrored rows
 * that match a local change are dropped, and actor display names are then attached. RestoreAsync
 * loads one history row, checks the caller against that row's organization, and writes the
 * before-change JSON back onto the live entity through reflection. The row is marked restored in
 * the same save.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

/// <summary>
/// Lists recent change history for an organization and restores one
/// recorded row to its earlier values.
/// </summary>
public sealed class ChangeHistoryService : IChangeHistoryService
{
    /// <summary>
    /// Factory for short-lived database contexts; each public method and the permission check opens
    /// its own.
    /// </summary>
    private readonly IApplicationDataSessionFactory _sessions;
    /// <summary>
    /// Used here only to ask whether a member is an application administrator.
    /// </summary>
    private readonly DatabaseContext _database;
    /// <summary>
    /// Optional source of server-side audit rows; when null, GetRecentAsync returns local history
    /// only.
    /// </summary>
    private readonly IBackendAuditActivityService? _backendAudit;

    public ChangeHistoryService(
        IApplicationDataSessionFactory sessions,
        DatabaseContext database,
        IBackendAuditActivityService? backendAudit = null)
    {
        _sessions = sessions;
        _database = database;
        _backendAudit = backendAudit;
    }

    public async Task<IReadOnlyList<ChangeHistoryEntity>> GetRecentAsync(
        string organizationId,
        string? actorMemberId,
        string? search,
        CancellationToken cancellationToken = default)
    {
        // Looked up once and reused twice: passed to the permission check so it skips a second
        // lookup, and used in the filter below so application administrators also see rows that
        // have no organization.
        bool isApplicationAdmin =
            await _database.IsApplicationAdminAsync(actorMemberId);
        await EnsureAdministratorAsync(
            organizationId,
            actorMemberId,
            cancellationToken,
            isApplicationAdmin);
        await using CharitySyncDbContext db =
            await _sessions.OpenAsync(cancellationToken);

        IQueryable<ChangeHistoryEntity> query = db.ChangeHistory
            .AsNoTracking()
            .Where(history => history.OrganizationId == organizationId ||
                (isApplicationAdmin && history.OrganizationId == null));

        if (!string.IsNullOrWhiteSpace(search))
        {
            string term = search.Trim();
            // Actor names are matched in the database before the history filter is built, so a
            // search such as "Ann Lee" can find rows whose ChangedByMemberId belongs to that
            // member. IgnoreQueryFilters lets members hidden by global filters still match.
            List<string> matchingActorIds = await db.Members
                .IgnoreQueryFilters()
                .Where(member =>
                    member.FirstName.Contains(term) ||
                    member.LastName.Contains(term) ||
                    (member.FirstName + " " + member.LastName).Contains(term))
                .Select(member => member.MemberId)
                .ToListAsync(cancellationToken);

            // A row matches if the term appears in its summary, entity type or action, or in its
            // actor id, or if its actor is one of the members found above.
            query = query.Where(history =>
                history.Summary.Contains(term) ||
                history.EntityType.Contains(term) ||
                history.Action.Contains(term) ||
                (history.ChangedByMemberId != null &&
                 (history.ChangedByMemberId.Contains(term) ||
                  matchingActorIds.Contains(history.ChangedByMemberId))));
        }

        // Newest first, capped at HistoryQueryLimit before any audit rows are merged.
        List<ChangeHistoryEntity> records = await query
            .OrderByDescending(history => history.ChangedAtUtc)
            .Take(HistoryQueryLimit)
            .ToListAsync(cancellationToken);

        if (_backendAudit is not null)
        {
            // Mirrored rows are converted to the local shape first, so the same search fields and
            // merge rules apply to them. Their search is done in memory and ignores case.
            IEnumerable<ChangeHistoryEntity> operationsRecords =
                (await _backendAudit.GetRecentAsync(
                    organizationId,
                    BackendAuditQueryLimit,
                    cancellationToken).ConfigureAwait(false))
                .Select(ToHistoryEntity);
            if (!string.IsNullOrWhiteSpace(search))
            {
                string term = search.Trim();
                operationsRecords = operationsRecords.Where(history =>
                    history.Summary.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                    history.EntityType.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                    history.Action.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                    (history.ChangedByMemberId?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false));
            }

            // A mirrored row is dropped only when some row already in the list has the same entity
            // id, normalized type and actor, with timestamps at most 10 apart. For example, local
            // 1000 and remote 1008 merge, but 1000 and 1011 do not. Rows added in earlier
            // iterations also count.
            foreach (ChangeHistoryEntity remote in operationsRecords)
            {
                // Only combine rows that are unmistakably the same change;
                // otherwise the mirror must not hide local audit history.
                bool alreadyLocal = records.Any(local =>
                    local.EntityId == remote.EntityId &&
                    NormalizeEntityType(local.EntityType) ==
                        NormalizeEntityType(remote.EntityType) &&
                    local.ChangedByMemberId == remote.ChangedByMemberId &&
                    Math.Abs(local.ChangedAtUtc - remote.ChangedAtUtc) <= 10L);
                if (!alreadyLocal)
                    records.Add(remote);
            }
            // Sorting and capping again keeps the merged result newest first and no larger than
            // the local-only result could be.
            records = records
                .OrderByDescending(history => history.ChangedAtUtc)
                .Take(HistoryQueryLimit)
                .ToList();
        }

        // Names are resolved after the merge, so mirrored rows get display names as well; blank
        // actor ids are skipped.
        List<string> actorIds = records
            .Select(history => history.ChangedByMemberId)
            .Where(memberId => !string.IsNullOrWhiteSpace(memberId))
            .Distinct()
            .ToList();
        Dictionary<string, string> memberNames = await db.Members
            .IgnoreQueryFilters()
            .Where(member => actorIds.Contains(member.MemberId))
            .Select(member => new
            {
                member.MemberId,
                member.FirstName,
                member.LastName
            })
            .ToDictionaryAsync(
                member => member.MemberId,
                member => (member.FirstName + " " + member.LastName).Trim(),
                cancellationToken);
        // Rows whose actor has no member record keep whatever ChangedByDisplayName they already
        // had.
        foreach (ChangeHistoryEntity history in records)
        {
            if (history.ChangedByMemberId is not null &&
                memberNames.TryGetValue(history.ChangedByMemberId, out var name))
                history.ChangedByDisplayName = name;
        }
        return records;
    }

    /// <summary>
    /// Maps a backend audit activity to a history row. Operation "Delete" gives "Deleted", a
    /// Version of 1 or less gives "Created", and any other version gives "Updated". The id gets a
    /// "server:" prefix, ChangedAtUtc is divided by 1000, and IsRestorable is false, so
    /// RestoreAsync refuses these rows.
    /// </summary>
    private static ChangeHistoryEntity ToHistoryEntity(BackendAuditActivity activity)
    {
        string action = activity.Operation == "Delete" ? "Deleted"
            : activity.Version <= 1 ? "Created" : "Updated";
        return new ChangeHistoryEntity
        {
            ChangeHistoryId = "server:" + activity.AuditId,
            OrganizationId = activity.OrganizationId,
            EntityType = activity.TableName,
            EntityId = activity.RecordId,
            Action = action,
            Summary = action + " " + activity.TableName,
            ChangedAtUtc = activity.ChangedAtUtc / 1000,
            ChangedByMemberId = activity.ChangedByMemberId,
            IsRestorable = false
        };
    }

    /// <summary>
    /// Cap on rows returned, applied both before and after the merge.
    /// </summary>
    private const int HistoryQueryLimit = 500;
    /// <summary>
    /// Number of rows requested from the backend audit source.
    /// </summary>
    private const int BackendAuditQueryLimit = 200;
    /// <summary>
    /// Lets a class name and a table name compare equal. It removes "Entity" in any case, trims,
    /// lowercases and drops one trailing 's'. For example, "MemberEntity" and "Members" both become
    /// "member".
    /// </summary>
    private static string NormalizeEntityType(string value)
    {
        string normalized = value.Replace("Entity", string.Empty,
            StringComparison.OrdinalIgnoreCase).Trim().ToLowerInvariant();
        return normalized.EndsWith('s') ? normalized[..^1] : normalized;
    }

    public async Task RestoreAsync(
        string changeHistoryId,
        string actorMemberId,
        CancellationToken cancellationToken = default)
    {
        // The entity change and the restored marker are tracked by this one context and saved
        // together at the end.
        await using CharitySyncDbContext db =
            await _sessions.OpenAsync(cancellationToken);
        ChangeHistoryEntity history = await db.ChangeHistory
            .SingleOrDefaultAsync(item => item.ChangeHistoryId == changeHistoryId, cancellationToken)
            ?? throw new InvalidOperationException(
                "The selected history record no longer exists.");
        // Authorization uses the organization stored on the history row, not one supplied by the
        // caller.
        await EnsureAdministratorAsync(
            history.OrganizationId,
            actorMemberId,
            cancellationToken);

        // A row restores only if it is flagged restorable, has before-values, and has not been
        // restored already.
        if (!history.IsRestorable || string.IsNullOrWhiteSpace(history.BeforeJson))
            throw new InvalidOperationException("This history record cannot be restored.");
        if (history.RestoredAtUtc is not null)
            throw new InvalidOperationException("This history record has already been restored.");

        // The stored EntityType must equal one of these class names exactly; any other value
        // yields false and the error below.
        bool restored = history.EntityType switch
        {
            nameof(MemberEntity) => await RestoreEntityAsync<MemberEntity>(
                db, history, cancellationToken),
            nameof(EmailAddressEntity) => await RestoreEntityAsync<EmailAddressEntity>(
                db, history, cancellationToken),
            nameof(PhoneNumberEntity) => await RestoreEntityAsync<PhoneNumberEntity>(
                db, history, cancellationToken),
            nameof(OrganizationMembershipEntity) =>
                await RestoreEntityAsync<OrganizationMembershipEntity>(
                    db, history, cancellationToken),
            nameof(IncomeEntity) => await RestoreEntityAsync<IncomeEntity>(
                db, history, cancellationToken),
            nameof(IncomeSplitFundAllocationEntity) =>
                await RestoreEntityAsync<IncomeSplitFundAllocationEntity>(
                    db, history, cancellationToken),
            nameof(BudgetExpenseEntity) => await RestoreEntityAsync<BudgetExpenseEntity>(
                db, history, cancellationToken),
            nameof(BudgetItemEntity) => await RestoreEntityAsync<BudgetItemEntity>(
                db, history, cancellationToken),
            nameof(BankAccountEntity) => await RestoreEntityAsync<BankAccountEntity>(
                db, history, cancellationToken),
            nameof(BankStatementCycleEntity) =>
                await RestoreEntityAsync<BankStatementCycleEntity>(
                    db, history, cancellationToken),
            _ => false
        };
        if (!restored)
            throw new InvalidOperationException(
                "The original record is unavailable or its type is not restorable.");

        // Stored as Unix seconds; once set, the check above blocks a second restore.
        history.RestoredAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        history.RestoredByMemberId = actorMemberId;
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Throws unless the actor is an application administrator or an organization administrator. A
    /// blank actor id always throws. Passing knownApplicationAdmin avoids repeating that lookup.
    /// </summary>
    private async Task EnsureAdministratorAsync(
        string organizationId,
        string? actorMemberId,
        CancellationToken cancellationToken,
        bool? knownApplicationAdmin = null)
    {
        if (string.IsNullOrWhiteSpace(actorMemberId))
            throw new InvalidOperationException(
                "History can be viewed or restored only by an eligible administrator.");
        bool isApplicationAdmin = knownApplicationAdmin
            ?? await _database.IsApplicationAdminAsync(actorMemberId);
        if (isApplicationAdmin)
            return;

        // A fresh context is opened here, separate from any the caller holds.
        await using CharitySyncDbContext db =
            await _sessions.OpenAsync(cancellationToken);
        // Access is granted by an approved, undeleted membership in this organization that holds
        // the Admin role.
        bool allowed = await db.OrganizationMemberships
            .AnyAsync(membership =>
                membership.MemberId == actorMemberId &&
                membership.OrganizationId == organizationId &&
                membership.Status == OrganizationMembershipStatus.Approved &&
                !membership.IsDeleted &&
                db.OrganizationMemberRoles.Any(memberRole =>
                    memberRole.OrganizationMembershipId == membership.OrganizationMembershipId &&
                    !memberRole.IsDeleted &&
                    db.Roles.Any(role => role.RoleId == memberRole.RoleId && role.RoleName == "Admin")),
                cancellationToken);
        if (!allowed)
            throw new InvalidOperationException(
                "Only application administrators or organization administrators can do this.");
    }

    /// <summary>
    /// Returns false when no row with the recorded id exists; otherwise it applies the
    /// before-values and returns true. Changes are left unsaved for the caller's SaveChangesAsync.
    /// </summary>
    private static async Task<bool> RestoreEntityAsync<TEntity>(
        CharitySyncDbContext db,
        ChangeHistoryEntity history,
        CancellationToken cancellationToken)
        where TEntity : class
    {
        // The key column is derived from the class name: BankStatementCycleEntity becomes
        // "BankStatementCycleId".
        string keyName = typeof(TEntity).Name.Replace("Entity", string.Empty) + "Id";
        // The entity is loaded with tracking so the property changes below are saved.
        // IgnoreQueryFilters lets rows hidden by global filters still be found.
        TEntity? entity = await db.Set<TEntity>()
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(
                item => EF.Property<string>(item, keyName) == history.EntityId,
                cancellationToken);
        if (entity is null)
            return false;

        // BeforeJson maps property names to values. Names with no matching property on the entity,
        // and read-only properties, are skipped.
        foreach (var field in System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(history.BeforeJson!)!)
        {
            var property = typeof(TEntity).GetProperty(field.Key);
            if (property is null || !property.CanWrite)
                continue;
            // Each value is read back as the property's own type; a null value clears the
            // property.
            property.SetValue(entity, System.Text.Json.JsonSerializer.Deserialize(field.Value, property.PropertyType));
        }
        // True even when none of the JSON fields matched a writable property.
        return true;
    }
}
