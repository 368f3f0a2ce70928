/*
 * Removes locally cached rows flagged as candidates, unless a cache grant still covers the record
 * or an unprocessed outbox message refers to it. Candidate tables are ordered through
 * OrderTablesByDependencies and walked in reverse. Each table's entity mapping supplies the table
 * name and the single primary-key column that DeleteCachedRecordAsync uses.
 * RemoveUnauthorizedBaselineCopiesAsync runs for every candidate before the keep checks, and the
 * result counts the delete calls issued.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CharitySync.Services;

public sealed partial class FirebaseIncrementalSyncService : IFirebaseIncrementalSyncService
{
    private static async Task<int> DeleteUnconfirmedCachedCandidatesAsync(
        CharitySyncDbContext db,
        IEnumerable<(string TableName, string RecordId)> candidates,
        CancellationToken cancellationToken)
    {
        // Duplicates are removed by exact tuple equality here; record ids are merged
        // case-insensitively per table below, so ("T","a") and ("T","A") both survive this step
        // but yield one delete.
        var uniqueCandidates = candidates.Distinct().ToList();
        if (uniqueCandidates.Count == 0)
        {
            return 0;
        }

        var deleteOrder = OrderTablesByDependencies(
            db.Model,
            uniqueCandidates.Select(candidate => candidate.TableName)).Reverse().ToArray();
        var deleted = 0;

        foreach (var tableName in deleteOrder)
        {
            var entityType = ResolveEntityTypeForTable(db.Model, tableName);
            var primaryKey = entityType?.FindPrimaryKey();
            var schema = entityType?.GetTableName();
            // Entities with a composite or missing key, or with no mapped table, are skipped, so
            // their candidates are neither cleaned nor counted.
            if (entityType is null || primaryKey?.Properties.Count != 1 ||
                string.IsNullOrWhiteSpace(schema))
            {
                continue;
            }

            var primaryKeyProperty = primaryKey.Properties[0];
            // The variable named schema holds the mapped table name, while GetSchema supplies the
            // real schema; together they resolve the key's column name as stored in that table.
            var identifier = StoreObjectIdentifier.Table(schema, entityType.GetSchema());
            var primaryKeyColumn = primaryKeyProperty.GetColumnName(identifier);
            if (string.IsNullOrWhiteSpace(primaryKeyColumn))
            {
                continue;
            }

            foreach (var recordId in uniqueCandidates
                .Where(candidate => string.Equals(candidate.TableName, tableName, StringComparison.OrdinalIgnoreCase))
                .Select(candidate => candidate.RecordId)
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // This runs for every candidate, including those that are later kept because of a
                // grant or a pending outbox message.
                await RemoveUnauthorizedBaselineCopiesAsync(
                    db,
                    tableName,
                    recordId,
                    cancellationToken).ConfigureAwait(false);

                var hasGrant = await db.SyncCacheGrants.AsNoTracking()
                    .AnyAsync(grant =>
                        grant.TableName == tableName &&
                        grant.RecordId == recordId,
                        cancellationToken).ConfigureAwait(false);
                if (hasGrant)
                {
                    continue;
                }

                var hasPendingOutbox = await db.SyncOutboxMessages.AsNoTracking()
                    .AnyAsync(message =>
                        message.ProcessedUtc == null &&
                        message.TableName == tableName &&
                        message.RecordId == recordId,
                        cancellationToken).ConfigureAwait(false);
                if (hasPendingOutbox)
                {
                    continue;
                }

                // Embedded double quotes are doubled, as required for identifiers placed inside
                // double-quoted SQL names.
                await DeleteCachedRecordAsync(
                    db,
                    schema.Replace("\"", "\"\""),
                    primaryKeyColumn.Replace("\"", "\"\""),
                    recordId,
                    cancellationToken).ConfigureAwait(false);
                // This counts issued deletes, not the number of rows the database reports as
                // affected.
                deleted++;
            }
        }

        return deleted;
    }
}
