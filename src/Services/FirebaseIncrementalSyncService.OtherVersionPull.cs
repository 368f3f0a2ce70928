/*
 * Runs one sync cycle against the Firebase backend. It checks that sync is configured and that a
 * token can be obtained, pushes the local outbox, and uploads organization bootstrap data. When an
 * execution organization is confirmed, it also processes and confirms financial-group command
 * results. It then pulls the snapshot and records conflicts. Every step works on the same
 * DbContext, and the cycle ends with one SaveChangesAsync and an invalidation of
 * OrganizationExecutionClock.
 */
using System.Buffers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using CharitySync.Data;
using CharitySync.Data.Entities;

namespace CharitySync.Services
{
    public sealed partial class FirebaseIncrementalSyncService : IFirebaseIncrementalSyncService
    {
        /// <summary>
        /// Returns the number of snapshot conflicts, or zero on any early exit.
        /// </summary>
        public async Task<PullResult> PullAsync(CharitySyncDbContext db, CancellationToken cancellationToken)
        {
            // With no base URL, sync is treated as unconfigured, so the method returns zero
            // without touching the database.
            if (string.IsNullOrWhiteSpace(CharitySync.Services.FirebaseRestClient.BaseUrl)) return new PullResult(0);

            string? token;
            // Any exception while getting the token is swallowed and reported as zero conflicts,
            // so a token failure never escapes PullAsync.
            try { token = await PublicApiSession.GetSyncTokenAsync().ConfigureAwait(false); }
            catch { return new PullResult(0); }
            if (string.IsNullOrWhiteSpace(token)) return new PullResult(0);

            var scope = await FirebaseSyncScope.CreateAsync(db).ConfigureAwait(false);
            var executionOrganizationId = await ResolveConfirmedExecutionOrganizationIdAsync(db).ConfigureAwait(false);
            // The readable organization is resolved only when one of the three conditions holds;
            // otherwise activeOrganizationId stays null.
            var activeOrganizationId = scope.GlobalOnly || scope.ShouldConstrainToActiveOrganization || executionOrganizationId.Length > 0
                ? await scope.GetReadableOrganizationIdAsync(db).ConfigureAwait(false)
                : null;
            // Global data is included only when an organization is readable and the scope does not
            // force the active organization.
            var includeGlobal = activeOrganizationId is not null && !scope.ShouldConstrainToActiveOrganization;

            // When there is nothing to push or pull, the outbox processor still runs once without
            // submitted commands. The method then returns zero and skips the final save.
            if (activeOrganizationId is null && !includeGlobal && executionOrganizationId.Length == 0)
            {
                _ = await FinancialGroupOutboxProcessor.ProcessOnceAsync(db, cancellationToken).ConfigureAwait(false);
                return new PullResult(0);
            }
            // The push runs before the snapshot pull, and its submitted commands drive both
            // execution processing and the refresh tasks below.
            var submittedCommands = await PushOutboxAsync(
                db,
                token!,
                scope,
                activeOrganizationId,
                includeGlobal,
                cancellationToken).ConfigureAwait(false);
            // With no active organization, the bootstrap counts as ready without any upload.
            var activeOrganizationBootstrapReady = activeOrganizationId is null
                || await UploadActiveOrganizationBootstrapAsync(
                    db,
                    token!,
                    activeOrganizationId,
                    cancellationToken).ConfigureAwait(false);
            // Keys are compared case-insensitively and passed to conflict-row creation.
            var processedExecutionKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var hasExecutionMessages = executionOrganizationId.Length > 0;
            if (hasExecutionMessages)
            {
                var confirmedExecutionStates = new List<FinancialGroupOutboxProcessResult>();
                // Every result's key is recorded whatever its outcome, but only Succeeded results
                // go on to eligibility and CID confirmation.
                foreach (var result in await FinancialGroupOutboxProcessor.ProcessOnceAsync(
                    db,
                    submittedCommands,
                    cancellationToken).ConfigureAwait(false))
                {
                    processedExecutionKeys.Add(result.ExecutionKey);
                    if (result.Outcome == FinancialGroupOutboxOutcome.Succeeded)
                        confirmedExecutionStates.Add(result);
                }
                // Only these four command names trigger the eligibility snapshot confirmation.
                var hasEligibilityChanges = confirmedExecutionStates.Any(result =>
                    result.CommandName
                        is "createOpeningFundGroupUnit"
                        or "applyFundGroupUnitCorrection"
                        or "replaceOpeningFundGroupUnitAllocations"
                        or "backfillLegacyFundGroupUnitAllocations");
                if (hasEligibilityChanges)
                    await ConfirmFundGroupEligibilitySnapshotAsync(
                        db,
                        token!,
                        cancellationToken).ConfigureAwait(false);
                await ConfirmExecutionCidsAsync(
                    db,
                    token!,
                    confirmedExecutionStates,
                    cancellationToken).ConfigureAwait(false);
                await ReconcileLegacyMemberRoleOutboxAsync(db, cancellationToken).ConfigureAwait(false);
                await RetireAutomaticMemberRoleOutboxAsync(db, cancellationToken).ConfigureAwait(false);
            }
            if (submittedCommands.Count > 0)
                await CreatePostCommandRefreshTasksAsync(db, submittedCommands, cancellationToken).ConfigureAwait(false);
            // Unconfirmed CIDs are collected only in global system settings scope, from
            // unprocessed messages that have both an organization and a CID. Other scopes pass an
            // empty set.
            var pendingExecutionCids = scope.IsGlobalSystemSettings
                ? await db.FinancialGroupOutboxMessages
                    .AsNoTracking()
                    .Where(message => message.ProcessedUtc == null
                        && message.OrganizationId.Length > 0
                        && message.Cid.Length > 0)
                    .Select(message => message.Cid)
                    .ToHashSetAsync(StringComparer.OrdinalIgnoreCase, cancellationToken)
                    .ConfigureAwait(false)
                : [];

            // The member role is read before the pull. Its role id is kept only when the role
            // exists and is not deleted, for comparison during the backfill.
            var localMemberRole = scope.IsGlobalSystemSettings
                ? null
                : await db.OrganizationMemberRoles
                    .IgnoreQueryFilters()
                    .Include(assignment => assignment.Role)
                    .Where(assignment => assignment.OrgId == scope.OrganizationId)
                    .FirstOrDefaultAsync(cancellationToken)
                    .ConfigureAwait(false);
            var localMemberRoleSnapshot = localMemberRole?.Role is null || localMemberRole.Role.IsDeleted
                ? null
                : localMemberRole?.RoleId;

            var conflicts = await PullSnapshotAsync(db, token!, scope, activeOrganizationId, pendingExecutionCids, cancellationToken).ConfigureAwait(false);
            await CreateLocalConflictRowsAsync(
                db,
                conflicts ?? [],
                scope,
                processedExecutionKeys,
                activeOrganizationBootstrapReady,
                cancellationToken).ConfigureAwait(false);
            // The backfill uses the same condition that produced a non-null snapshot, so it is
            // skipped in global scope or when the role is missing or deleted.
            if (!scope.IsGlobalSystemSettings && localMemberRole?.Role is not null && !localMemberRole.Role.IsDeleted)
            {
                await BackfillRemovedMemberRoleAssignmentsAsync(
                    db,
                    localMemberRole,
                    localMemberRoleSnapshot,
                    cancellationToken).ConfigureAwait(false);
            }
            // This one save persists whatever the earlier steps left tracked on the context.
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            OrganizationExecutionClock.Invalidate();
            return new PullResult(conflicts?.Count ?? 0);
        }

        /// <summary>
        /// Retires stuck outbox upserts of member-role assignments and deletes the matching
        /// assignments. A message qualifies only when it is unprocessed, has at least five
        /// attempts, comes from MemberView, and failed with the legacy membership permission error.
        /// </summary>
        private static async Task RetireAutomaticMemberRoleOutboxAsync(CharitySyncDbContext db, CancellationToken cancellationToken)
        {
            var messages = await db.SyncOutboxMessages
                .Where(message => message.ProcessedUtc == null
                    && message.AttemptCount >= 5
                    && message.TableName == "OrganizationMemberRoles"
                    && message.Operation == "Upsert"
                    && message.SourceView == "MemberView"
                    && message.RecordId != null
                    && message.LastError == LegacyMemberMembershipPermissionError)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            // With no qualifying messages, no role query runs.
            if (messages.Count == 0) return;

            var recordIds = messages.Select(message => message.RecordId!).Distinct().ToList();
            // The join keeps only assignments whose role is named Member. Query filters are
            // ignored so that soft-deleted rows still match.
            var automaticAssignments = await (
                    from assignment in db.OrganizationMemberRoles.IgnoreQueryFilters()
                    join role in db.Roles.IgnoreQueryFilters() on assignment.RoleId equals role.RoleId
                    where recordIds.Contains(assignment.OrganizationMemberRoleId) && role.RoleName == "Member"
                    select assignment)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            if (automaticAssignments.Count == 0) return;

            var automaticIds = automaticAssignments
                .Select(assignment => assignment.OrganizationMemberRoleId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Only messages whose record id matches an automatic assignment are marked processed.
            // The others stay pending for later attempts.
            foreach (var message in messages.Where(message => automaticIds.Contains(message.RecordId!)))
            {
                message.ProcessedUtc = now;
                message.LastError = RetiredAutomaticMemberRoleMessage;
            }

            // Audit info is suppressed for the delete, and the previous setting is restored in
            // finally even if the save throws.
            var previousSuppressAuditInfo = db.SuppressAuditInfo;
            db.SuppressAuditInfo = true;
            try
            {
                db.OrganizationMemberRoles.RemoveRange(automaticAssignments);
                // Because the context is shared, this save also persists the message updates
                // above, along with any other tracked changes.
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                db.SuppressAuditInfo = previousSuppressAuditInfo;
            }
        }
    }
}
