/*
 * Merges remote Firebase table snapshots into the local EF Core database after trimming them to
 * the rows the current member's scope may see. Filter and MatchesScope decide which rows are in
 * scope. ApplyAsync then walks each remote record in turn: it skips records with pending local
 * outbox messages, deserializes the rest into the table's CLR type, and re-keys duplicates onto
 * canonical local rows. It also guards financial tables by version and checks foreign keys before
 * applying records that win the conflict rule. Raw SQL helpers see rows that query filters hide,
 * and all changes plus the table's sync state are saved once at the end with audit info
 * suppressed.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CharitySync.Services;

public sealed class FirebaseRemoteSnapshotService : IFirebaseRemoteSnapshotService
{
    /// <summary>
    /// Keeps JSON property names exactly as declared, matches them case-insensitively when reading,
    /// and never omits values on write; every remote record is deserialized with these options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = null,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };
    private readonly SyncTableDomainRegistry _domainRegistry;
    private readonly ISyncConflictPolicy _conflictPolicy;
    private readonly ILogger<FirebaseRemoteSnapshotService> _logger;

    public FirebaseRemoteSnapshotService(SyncTableDomainRegistry domainRegistry, ISyncConflictPolicy conflictPolicy, ILogger<FirebaseRemoteSnapshotService> logger)
    {
        _domainRegistry = domainRegistry;
        _conflictPolicy = conflictPolicy;
        _logger = logger;
    }

    /// <summary>
    /// Returns the same snapshot instance, unfiltered, when it is null or the table resolves as
    /// Global. A scope without a member yields an empty dictionary. Otherwise the result is a new
    /// case-insensitive dictionary holding only the rows MatchesScope accepts.
    /// </summary>
    public Dictionary<string, JsonElement> Filter(string tableName, Dictionary<string, JsonElement> snapshot, FirebaseSyncScope scope, IEntityType entityType)
    {
        if (snapshot is null || _domainRegistry.Resolve(tableName) == SyncScopeKind.Global)
            return snapshot;
        if (!scope.HasMember)
            return new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        return snapshot.Where(item => MatchesScope(tableName, item.Value, scope, entityType)).ToDictionary(item => item.Key, item => item.Value, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the number of remote records written into the context, and localPayload is updated
    /// in place for each one. Returns 0 without saving when the type has no CLR type, the snapshot
    /// is empty, or nothing changed.
    /// </summary>
    public async Task<int> ApplyAsync(CharitySyncDbContext db, IEntityType entityType, IKey primaryKey, Dictionary<string, object?> localPayload, Dictionary<string, JsonElement> remoteSnapshot, CancellationToken cancellationToken = default)
    {
        var clrType = entityType.ClrType;
        if (clrType is null || remoteSnapshot.Count == 0) return 0;
        var tableName = entityType.GetTableName();
        // Financial tables get extra protection below: server baselines are recorded, and versions
        // must never go backwards.
        var financial = tableName is not null && FinancialSyncConflictPolicy.RequiresReview(tableName);
        // Record ids with unprocessed outbox messages for this table, taken both from the database
        // and from messages only added to the change tracker. Remote copies of these records are
        // skipped so pending local edits are not overwritten. The set compares ordinally, so id
        // case matters here.
        var pendingIds = (await db.SyncOutboxMessages.AsNoTracking()
                .Where(message => message.ProcessedUtc == null && message.TableName == tableName && message.RecordId != null)
                .Select(message => message.RecordId!)
                .ToListAsync(cancellationToken).ConfigureAwait(false)
              ).Concat(db.SyncOutboxMessages.Local
                .Where(message => !message.ProcessedUtc.HasValue && message.TableName == tableName)
                .Select(message => message.RecordId))
               .ToHashSet(StringComparer.Ordinal);
        var hasChanges = false;
        var appliedCount = 0;
        // Newest UpdatedAtUtc among applied records; it feeds the SyncTableStates row after the
        // loop.
        long? maxRemoteTimestamp = null;
        foreach (var (key, value) in remoteSnapshot)
        {
            // The baseline is recorded before the pending-id check, so even records skipped below
            // still update the confirmed server ledger.
            if (financial)
            {
                await SyncServerBaselineStore
                    .RecordAsync(db, tableName!, key, value, cancellationToken)
                    .ConfigureAwait(false);
            }
            if (pendingIds.Contains(key))
                continue;

            // Read from the raw JSON before deserialization, so a missing or unparsable value
            // leaves this null.
            var remoteUpdatedUtc = TryGetUpdatedUtc(value);
            // A record that deserializes to null throws, which aborts the whole batch before
            // anything is saved.
            var remoteEntity = JsonSerializer.Deserialize(value.GetRawText(), clrType, JsonOptions)
                ?? throw new InvalidDataException($"Firebase record '{key}' in table '{tableName}' could not be deserialized.");
            // Overwrites any embedded id with the document key, so the lookups below use the key
            // the snapshot is indexed by.
            SetCanonicalStringKey(primaryKey, remoteEntity, key);
            var keyValues = GetPrimaryKeyValues(primaryKey, remoteEntity)
                ?? throw new InvalidDataException($"Firebase record '{key}' in table '{tableName}' has no valid primary key.");

            object? existing = null;
            // Role assignments are unique per (OrganizationMembershipId, RoleId). The tracker is
            // checked first, then the database with query filters off. If a row exists under
            // another id, the remote entity takes that id and updates that row instead of
            // inserting a second one. Ids that differ only by case count as the same.
            if (remoteEntity is OrganizationMemberRoleEntity remoteAssignment)
            {
                var tracked = db.OrganizationMemberRoles.Local.FirstOrDefault(item =>
                    item.OrganizationMembershipId == remoteAssignment.OrganizationMembershipId
                    && item.RoleId == remoteAssignment.RoleId);
                var canonical = tracked ?? await db.OrganizationMemberRoles.IgnoreQueryFilters().FirstOrDefaultAsync(item =>
                    item.OrganizationMembershipId == remoteAssignment.OrganizationMembershipId
                    && item.RoleId == remoteAssignment.RoleId, cancellationToken).ConfigureAwait(false);
                if (canonical is not null && !string.Equals(canonical.OrganizationMemberRoleId, remoteAssignment.OrganizationMemberRoleId, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogInformation("Reused canonical organization role assignment {CanonicalId} for duplicate remote record {RemoteId}.", canonical.OrganizationMemberRoleId, remoteAssignment.OrganizationMemberRoleId);
                    remoteAssignment.OrganizationMemberRoleId = canonical.OrganizationMemberRoleId;
                    keyValues = GetPrimaryKeyValues(primaryKey, remoteEntity)
                        ?? throw new InvalidDataException($"Firebase record '{key}' in table '{tableName}' has no valid canonical key.");
                    existing = canonical;
                }
            }
            // Financial defaults are one row per OrganizationId, so the same canonical re-keying
            // applies as for role assignments.
            if (remoteEntity is OrganizationFinancialDefaultsEntity remoteDefaults)
            {
                var tracked = db.OrganizationFinancialDefaults.Local.FirstOrDefault(item =>
                    item.OrganizationId == remoteDefaults.OrganizationId);
                var canonical = tracked ?? await db.OrganizationFinancialDefaults.IgnoreQueryFilters().FirstOrDefaultAsync(item =>
                    item.OrganizationId == remoteDefaults.OrganizationId, cancellationToken).ConfigureAwait(false);
                if (canonical is not null && !string.Equals(canonical.OrganizationFinancialDefaultsId, remoteDefaults.OrganizationFinancialDefaultsId, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogInformation("Reused canonical financial-defaults row {CanonicalId} for duplicate remote record {RemoteId} in organization {OrganizationId}.", canonical.OrganizationFinancialDefaultsId, remoteDefaults.OrganizationFinancialDefaultsId, remoteDefaults.OrganizationId);
                    remoteDefaults.OrganizationFinancialDefaultsId = canonical.OrganizationFinancialDefaultsId;
                    keyValues = GetPrimaryKeyValues(primaryKey, remoteEntity)
                        ?? throw new InvalidDataException($"Firebase record '{key}' in table '{tableName}' has no valid canonical key.");
                    existing = canonical;
                }
            }
            // Falls back to a key lookup only when no canonical row was found above.
            existing ??= db.Find(clrType, keyValues);
            // When no entity comes back, a raw SQL probe checks whether the row is still in the
            // table, for example behind a query filter. In that case it is updated later instead
            // of inserted with a clashing key.
            var existsBehindQueryFilter = existing is null
                && await ExistsIgnoringQueryFiltersAsync(db, entityType, primaryKey, keyValues, cancellationToken).ConfigureAwait(false);
            localPayload.TryGetValue(key, out var localEntity);
            // Takes the higher of the loaded row's version and the pending payload's version;
            // missing or non-positive versions count as 0. Example: existing 3, payload 5 gives 5.
            var canonicalLocalVersion = Math.Max(TryGetVersion(existing) ?? 0, TryGetVersion(localEntity) ?? 0);
            var remoteVersion = TryGetVersion(remoteEntity) ?? 0;
            if (financial)
            {
                // A row hidden by a query filter has no loaded entity, so its stored version is
                // read through SQL.
                if (existing is null && existsBehindQueryFilter)
                {
                    canonicalLocalVersion = Math.Max(
                        canonicalLocalVersion,
                        await StoredVersionIgnoringQueryFiltersAsync(
                            db,
                            entityType,
                            primaryKey,
                            keyValues,
                            cancellationToken).ConfigureAwait(false) ?? 0);
                }
                // The baseline is found by organization, table and record id. The tracker's local
                // view is checked first because RecordAsync may have just added or changed it in
                // this batch.
                var organizationId = GetString(value, "OrganizationId");
                var baseline = db.SyncServerBaselines.Local.FirstOrDefault(row =>
                    row.OrganizationId == organizationId
                    && row.TableName == tableName
                    && row.RecordId == key)
                    ?? await db.SyncServerBaselines.AsNoTracking().SingleOrDefaultAsync(row =>
                        row.OrganizationId == organizationId
                        && row.TableName == tableName
                        && row.RecordId == key, cancellationToken)
                        .ConfigureAwait(false);
                // Example: local version 2, baseline 4, remote 3 gives a protected version of 4,
                // so the record is skipped. When neither side has a version (both 0), nothing is
                // quarantined.
                var protectedVersion = Math.Max(canonicalLocalVersion, baseline?.Version ?? 0);
                if (protectedVersion > 0 && remoteVersion < protectedVersion)
                {
                    // Monotonic quarantine: a stale cloud document can never
                    // downgrade a newer local document nor a newer confirmed
                    // server contract.
                    continue;
                }
            }
            // This may also clear blank nullable foreign key strings on remoteEntity. Records
            // whose parent cannot be found are skipped, not failed.
            if (!await NormalizeAndValidateForeignKeysAsync(db, entityType, remoteEntity, cancellationToken).ConfigureAwait(false))
            {
                _logger.LogWarning("Skipped Firebase record {RecordId} in table {TableName} because an authorized parent record is missing.", key, tableName);
                continue;
            }
            var canonicalLocal = existing ?? localEntity;
            // Applies only when the remote differs from the local copy, or there is no local copy,
            // and one of these holds: the table is financial and the remote version is higher; the
            // remote has no timestamp; or the conflict policy picks the remote. Example: a
            // financial remote at version 6 over local version 5 applies whatever the timestamps
            // say.
            if ((canonicalLocal is null || !MappedValuesMatch(entityType, canonicalLocal, remoteEntity))
                && ((financial && remoteVersion > canonicalLocalVersion)
                    || !remoteUpdatedUtc.HasValue
                    || _conflictPolicy.Resolve(TryGetUpdatedUtc(canonicalLocal), remoteUpdatedUtc, false) == SyncConflictDecision.UseRemote))
            {
                if (remoteUpdatedUtc.HasValue)
                    maxRemoteTimestamp = maxRemoteTimestamp.HasValue ? Math.Max(maxRemoteTimestamp.Value, remoteUpdatedUtc.Value) : remoteUpdatedUtc.Value;
                // New rows are added. Rows hidden behind a filter are attached and marked Modified
                // so all columns are updated. Loaded rows get the remote values copied onto the
                // tracked instance, which avoids tracking two instances with one key.
                if (existing is null && !existsBehindQueryFilter)
                {
                    db.Add(remoteEntity);
                }
                else if (existing is null)
                {
                    db.Attach(remoteEntity);
                    db.Entry(remoteEntity).State = EntityState.Modified;
                }
                else
                {
                    db.Entry(existing).CurrentValues.SetValues(remoteEntity);
                    db.Entry(existing).State = EntityState.Modified;
                }
                // Later records and the caller see the applied remote entity as the current local
                // version of this key.
                localPayload[key] = remoteEntity;
                hasChanges = true;
                appliedCount++;
                existing = null;
                localEntity = null;
            }
        }
        // A quarantined change can update its version ledger without
        // changing the mapped local projection. Persist that confirmed
        // ledger even when the projection itself lost LWW.
        var financialLedgerChanged = db.ChangeTracker.Entries<SyncServerBaselineEntity>()
            .Any(entry => entry.State is EntityState.Added or EntityState.Modified);
        // Baseline rows changed by financial records are still saved even when no record was
        // applied; appliedCount then stays 0.
        if (!hasChanges && !financialLedgerChanged) return 0;
        // The previous flag is restored in the finally block, so audit suppression lasts only for
        // this save, even if saving throws.
        var priorSuppressAuditInfo = db.SuppressAuditInfo;
        db.SuppressAuditInfo = true;
        try
        {
            // Table sync state moves only when an applied record carried a timestamp. A new row,
            // or one whose CreatedUtc is 0, starts at the batch maximum. UpdatedUtc never
            // decreases: a stored 100 with a batch maximum of 80 stays 100.
            if (!string.IsNullOrWhiteSpace(tableName) && maxRemoteTimestamp.HasValue)
            {
                var state = await db.SyncTableStates.FirstOrDefaultAsync(item => item.TableName == tableName, cancellationToken).ConfigureAwait(false);
                if (state is null)
                {
                    state = new SyncTableStateEntity { TableName = tableName, CreatedUtc = maxRemoteTimestamp.Value };
                    db.SyncTableStates.Add(state);
                }
                if (state.CreatedUtc == 0)
                    state.CreatedUtc = maxRemoteTimestamp.Value;
                state.UpdatedUtc = Math.Max(state.UpdatedUtc, maxRemoteTimestamp.Value);
            }
            // One save for the whole batch: entity changes, baselines and table state are written
            // together.
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return appliedCount;
        }
        finally { db.SuppressAuditInfo = priorSuppressAuditInfo; }
    }

    /// <summary>
    /// Order matters. Specific table names are checked before scope kinds. After that, any table
    /// with an OrganizationId property is organization-scoped, then member-keyed tables are
    /// member-scoped, and anything left is rejected.
    /// </summary>
    private bool MatchesScope(string tableName, JsonElement row, FirebaseSyncScope scope, IEntityType entityType)
    {
        if (_domainRegistry.Resolve(tableName) == SyncScopeKind.Global) return true;
        if (!scope.HasMember) return false;
        if (tableName.Equals("Organizations", StringComparison.OrdinalIgnoreCase))
            return scope.OrganizationIds.Contains(GetString(row, "OrganizationId"));
        if (tableName.Equals("Members", StringComparison.OrdinalIgnoreCase))
            return scope.MemberIds.Contains(GetString(row, "MemberId"));
        if (tableName.Equals("OrganizationMemberRoles", StringComparison.OrdinalIgnoreCase))
            return scope.OrganizationMembershipIds.Contains(GetString(row, "OrganizationMembershipId"));
        // Resolved again here; this is the same value as the Global check above.
        var kind = _domainRegistry.Resolve(tableName);
        if (kind == SyncScopeKind.Member) return string.Equals(GetString(row, "MemberId"), scope.MemberId, StringComparison.OrdinalIgnoreCase);
        if (kind == SyncScopeKind.MeetingAndOrganization) return scope.MeetingIds.Contains(GetString(row, "MeetingId"));
        if (kind == SyncScopeKind.TrainingAndOrganization) return scope.TrainingSessionIds.Contains(GetString(row, "TrainingSessionId"));
        if (tableName.Equals("GroupToMemberXrefs", StringComparison.OrdinalIgnoreCase) || tableName.Equals("GroupMemberRoles", StringComparison.OrdinalIgnoreCase))
            return scope.GroupIds.Contains(GetString(row, "GroupId")) && scope.MemberIds.Contains(GetString(row, "MemberId"));
        if (tableName.Equals("MaintenanceTaskAssignments", StringComparison.OrdinalIgnoreCase))
            return scope.MaintenanceTaskIds.Contains(GetString(row, "MaintenanceTaskEntityId")) && scope.MemberIds.Contains(GetString(row, "MemberId"));
        if (tableName.Equals("RoleToMemberXref", StringComparison.OrdinalIgnoreCase))
            return scope.MemberIds.Contains(GetString(row, "MemberId")) && scope.RoleIds.Contains(GetString(row, "RoleId"));
        if (tableName.Equals("RoleToViewXref", StringComparison.OrdinalIgnoreCase))
            return scope.RoleIds.Contains(GetString(row, "RoleId"));
        var memberProperty = ResolveMemberProperty(entityType);
        // This table is accepted only when its entity has one of the member id properties
        // ResolveMemberProperty knows.
        if (tableName.Equals("MemberEntityRoleEntity", StringComparison.OrdinalIgnoreCase))
            return memberProperty is not null && scope.MemberIds.Contains(GetString(row, memberProperty));
        // This runs after the Member, Meeting and Training kinds, so those kinds win even for
        // entities that also carry an OrganizationId.
        if (kind == SyncScopeKind.Organization || entityType.FindProperty("OrganizationId") is not null)
            return scope.OrganizationIds.Contains(GetString(row, "OrganizationId"));
        if (kind == SyncScopeKind.MemberAndOrganization || memberProperty is not null)
            return scope.MemberIds.Contains(GetString(row, memberProperty ?? "MemberId"));
        return false;
    }

    /// <summary>
    /// A missing property gives an empty string. A string gives its value, and other JSON kinds
    /// give the element's text, so the number 42 becomes "42".
    /// </summary>
    private static string GetString(JsonElement row, string propertyName)
        => TryGetPropertyIgnoreCase(row, propertyName, out var value)
            ? value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.ToString()
            : string.Empty;

    /// <summary>
    /// Checked in this order, so an entity with both MemberId and MembersMemberId resolves to
    /// MemberId.
    /// </summary>
    private static string? ResolveMemberProperty(IEntityType entityType)
    {
        if (entityType.FindProperty("MemberId") is not null)
            return "MemberId";
        if (entityType.FindProperty("MembersMemberId") is not null)
            return "MembersMemberId";
        if (entityType.FindProperty("MemberEntityMemberId") is not null)
            return "MemberEntityMemberId";
        return null;
    }

    /// <summary>
    /// Reads UpdatedAtUtc from any object by reflection, ignoring case. A long is returned
    /// directly, and any other value is parsed as an invariant integer string. A missing property
    /// or unparsable value gives null.
    /// </summary>
    private static long? TryGetUpdatedUtc(object? instance)
    {
        if (instance is null) return null;
        var value = instance.GetType().GetProperty("UpdatedAtUtc", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.IgnoreCase)?.GetValue(instance);
        return value is long ticks ? ticks : long.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
    }

    /// <summary>
    /// Only an int above 0 counts. Zero, negatives, a missing property or a non-int value give
    /// null, which callers treat as 0.
    /// </summary>
    private static int? TryGetVersion(object? instance)
    {
        if (instance is null)
            return null;

        var value = instance.GetType()
            .GetProperty("Version", System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.IgnoreCase)
            ?.GetValue(instance);
        return value is int version && version > 0 ? version : null;
    }

    /// <summary>
    /// Accepts a JSON number that fits in Int64 or a string holding an integer. A fraction such as
    /// 1.5, or any other kind, gives null.
    /// </summary>
    private static long? TryGetUpdatedUtc(JsonElement row) => TryGetPropertyIgnoreCase(row, "UpdatedAtUtc", out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var ticks)
        ? ticks : TryGetPropertyIgnoreCase(row, "UpdatedAtUtc", out value) && value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : null;

    /// <summary>
    /// Compares every EF-mapped property. Properties with no CLR property on the local object, such
    /// as shadow properties, are skipped. Byte arrays are compared by content and everything else
    /// with Equals, so two boxed equal values match.
    /// </summary>
    private static bool MappedValuesMatch(IEntityType entityType, object local, object remote)
    {
        foreach (var property in entityType.GetProperties())
        {
            var localProperty = property.PropertyInfo ?? local.GetType().GetProperty(property.Name);
            if (localProperty is null) continue;
            var localValue = localProperty.GetValue(local);
            var remoteProperty = property.PropertyInfo ?? remote.GetType().GetProperty(property.Name);
            var remoteValue = remoteProperty?.GetValue(remote);
            if (localValue is byte[] localBytes && remoteValue is byte[] remoteBytes)
            {
                if (!localBytes.AsSpan().SequenceEqual(remoteBytes))
                    return false;
            }
            else if (!Equals(localValue, remoteValue)) return false;
        }
        return true;
    }

    /// <summary>
    /// The exact-name lookup runs first, and a linear case-insensitive scan only runs when it
    /// fails. Non-object elements always return false with a default value.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(JsonElement row, string propertyName, out JsonElement value)
    {
        if (row.ValueKind == JsonValueKind.Object)
        {
            if (row.TryGetProperty(propertyName, out value)) return true;
            foreach (var item in row.EnumerateObject())
                if (item.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase)) { value = item.Value; return true; }
        }
        value = default; return false;
    }

    /// <summary>
    /// Values come in key-property order, as Find expects. Any null part makes the whole result
    /// null.
    /// </summary>
    private static object?[]? GetPrimaryKeyValues(IKey primaryKey, object entity)
    {
        var values = new object?[primaryKey.Properties.Count];
        for (var i = 0; i < primaryKey.Properties.Count; i++)
        {
            values[i] = primaryKey.Properties[i].PropertyInfo?.GetValue(entity) ?? entity.GetType().GetProperty(primaryKey.Properties[i].Name)?.GetValue(entity);
            if (values[i] is null) return null;
        }
        return values;
    }

    /// <summary>
    /// Does nothing for composite or non-string keys, a blank record id, or a key with no reachable
    /// property.
    /// </summary>
    private static void SetCanonicalStringKey(IKey primaryKey, object entity, string recordId)
    {
        // Document ids are authoritative for single-column string primary keys;
        // embedded duplicate aliases must never create a second local identity.
        if (primaryKey.Properties.Count != 1 || string.IsNullOrWhiteSpace(recordId))
            return;
        var property = primaryKey.Properties[0];
        if (property.ClrType != typeof(string))
            return;
        var setter = property.PropertyInfo ?? entity.GetType().GetProperty(property.Name);
        if (setter is null)
            return;
        setter.SetValue(entity, recordId);
    }

    /// <summary>
    /// Checks for a row by key with raw SQL, so query filters do not apply. Table and column names
    /// are quoted with embedded quotes doubled, key values go in as parameters, and the command
    /// joins the context's current transaction. Entities without a table always report false.
    /// </summary>
    private static async Task<bool> ExistsIgnoringQueryFiltersAsync(CharitySyncDbContext db, IEntityType entityType, IKey primaryKey, IReadOnlyList<object?> keyValues, CancellationToken cancellationToken)
    {
        var table = entityType.GetTableName();
        if (string.IsNullOrWhiteSpace(table)) return false;
        var store = StoreObjectIdentifier.Table(table, entityType.GetSchema());
        var connection = db.Database.GetDbConnection();
        // The connection is closed afterwards only if this method opened it, so a connection the
        // context already holds open stays open.
        var openedHere = connection.State != System.Data.ConnectionState.Open; if (openedHere) await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        Exception? pending = null;
        var exists = false;
        try
        {
            await using var command = connection.CreateCommand();
            var clauses = new List<string>(primaryKey.Properties.Count);
            for (var i = 0; i < primaryKey.Properties.Count; i++)
            {
                var column = primaryKey.Properties[i].GetColumnName(store) ?? primaryKey.Properties[i].Name;
                var parameter = command.CreateParameter();
                parameter.ParameterName = $"$key{i}";
                parameter.Value = keyValues[i] ?? DBNull.Value;
                command.Parameters.Add(parameter);
                clauses.Add($"\"{column.Replace("\"", "\"\"")}\" = {parameter.ParameterName}");
            }
            command.CommandText = $"SELECT 1 FROM \"{table.Replace("\"", "\"\"")}\" WHERE {string.Join(" AND ", clauses)} LIMIT 1";
            command.Transaction = db.Database.CurrentTransaction?.GetDbTransaction();
            exists = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not null;
        }
        catch (Exception ex) { pending = ex; }
        finally { if (openedHere) await connection.CloseAsync().ConfigureAwait(false); }
        // Rethrows only after the connection cleanup, keeping the original stack trace.
        if (pending is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(pending).Throw();
        return exists;
    }

    /// <summary>
    /// Reads the stored Version column by key through the same filter-free SQL pattern. Returns
    /// null when there is no table, no Version property or no row.
    /// </summary>
    private static async Task<int?> StoredVersionIgnoringQueryFiltersAsync(
        CharitySyncDbContext db,
        IEntityType entityType,
        IKey primaryKey,
        IReadOnlyList<object?> keyValues,
        CancellationToken cancellationToken)
    {
        var table = entityType.GetTableName();
        var versionProperty = entityType.FindProperty("Version");
        if (string.IsNullOrWhiteSpace(table) || versionProperty is null)
            return null;
        var store = StoreObjectIdentifier.Table(table, entityType.GetSchema());
        var versionColumn = versionProperty.GetColumnName(store) ?? versionProperty.Name;
        var connection = db.Database.GetDbConnection();
        var openedHere = connection.State != System.Data.ConnectionState.Open;
        if (openedHere) await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        Exception? pending = null;
        int? version = null;
        try
        {
            await using var command = connection.CreateCommand();
            command.Transaction = db.Database.CurrentTransaction?.GetDbTransaction();
            var clauses = new List<string>(primaryKey.Properties.Count);
            for (var i = 0; i < primaryKey.Properties.Count; i++)
            {
                var column = primaryKey.Properties[i].GetColumnName(store) ?? primaryKey.Properties[i].Name;
                var parameter = command.CreateParameter();
                parameter.ParameterName = $"$key{i}";
                parameter.Value = keyValues[i] ?? DBNull.Value;
                command.Parameters.Add(parameter);
                clauses.Add($"\"{column.Replace("\"", "\"\"")}\" = {parameter.ParameterName}");
            }
            command.CommandText = $"SELECT \"{versionColumn.Replace("\"", "\"\"")}\" FROM \"{table.Replace("\"", "\"\"")}\" WHERE {string.Join(" AND ", clauses)} LIMIT 1";
            var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            // Only a boxed long from 1 to int.MaxValue is taken as a version; any other scalar
            // gives null.
            version = value is long raw && raw > 0 && raw <= int.MaxValue ? (int)raw : null;
        }
        catch (Exception ex) { pending = ex; }
        finally { if (openedHere) await connection.CloseAsync().ConfigureAwait(false); }
        if (pending is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(pending).Throw();
        return version;
    }

    /// <summary>
    /// Checks every foreign key of the entity and returns false as soon as one cannot be satisfied.
    /// Along the way, blank strings on nullable key properties are set to null on the entity
    /// itself.
    /// </summary>
    private static async Task<bool> NormalizeAndValidateForeignKeysAsync(CharitySyncDbContext db, IEntityType entityType, object entity, CancellationToken cancellationToken)
    {
        foreach (var foreignKey in entityType.GetForeignKeys())
        {
            var values = new object?[foreignKey.Properties.Count];
            var empty = true;
            for (var i = 0; i < foreignKey.Properties.Count; i++)
            {
                var property = foreignKey.Properties[i];
                var setter = property.PropertyInfo ?? entity.GetType().GetProperty(property.Name);
                var value = setter?.GetValue(entity);
                if (value is string text && string.IsNullOrWhiteSpace(text) && property.IsNullable)
                {
                    setter?.SetValue(entity, null);
                    value = null;
                }
                values[i] = value;
                empty &= value is null;
            }

            // A fully null key whose properties are all nullable is an absent optional parent and
            // passes. Example: a nullable parent id of "  " becomes null and this key is skipped.
            if (empty && foreignKey.Properties.All(property => property.IsNullable)) continue;
            // A partly filled key, or a required key left null or blank, cannot reference a
            // parent.
            if (values.Any(value => value is null || value is string text && string.IsNullOrWhiteSpace(text))) return false;
            // For a self-referencing key, a parent tracked earlier in this batch is accepted.
            // Otherwise the parent row must exist in the database, whatever query filters would
            // hide.
            if (!(foreignKey.PrincipalEntityType == entityType && IsTrackedPrincipal(db, foreignKey.PrincipalEntityType, foreignKey.PrincipalKey, values))
                && !await ExistsIgnoringQueryFiltersAsync(db, foreignKey.PrincipalEntityType, foreignKey.PrincipalKey, values, cancellationToken).ConfigureAwait(false)) return false;
        }
        return true;
    }

    /// <summary>
    /// A parent added earlier in the same batch of a self-referencing table is not yet saved and
    /// so is invisible to the raw query, so the change tracker is checked for it first.
    /// </summary>
    private static bool IsTrackedPrincipal(CharitySyncDbContext db, IEntityType principalType, IKey principalKey, object?[] values)
        => db.ChangeTracker.Entries().Any(entry =>
            entry.State != EntityState.Deleted
            && principalType.ClrType.IsAssignableFrom(entry.Metadata.ClrType)
            && principalKey.Properties.Select((property, i) => Equals(entry.Property(property.Name).CurrentValue, values[i])).All(match => match));
}
