/*
 * Retires pending outbox writes for members whose organization scope could not be resolved, when
 * another member record sharing one of their emails has an active membership. It reads the
 * affected member ids from the outbox, skips members that now have a live membership, and
 * normalizes each remaining member's emails. It then finds another member with a status-1
 * membership using one of those emails, and marks the candidate's member, email and phone messages
 * as processed. Edits are tracked across the loop and saved once at the end.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed partial class FirebaseIncrementalSyncService : IFirebaseIncrementalSyncService
{
    public async Task ReconcilePendingMemberOutboxOrganizationScopesAsync(
        CharitySyncDbContext db,
        CancellationToken cancellationToken = default)
    {
        // Only unprocessed member messages with no organization that failed with the
        // scope-resolution error qualify. Distinct gives one pass per member even when several
        // messages exist for it.
        var unresolvedMemberIds = await db.SyncOutboxMessages
            .AsNoTracking()
            .Where(message =>
                message.ProcessedUtc == null &&
                message.OrganizationId == null &&
                message.TableName == nameof(CharitySyncDbContext.Members) &&
                message.RecordId != null &&
                message.LastError == OrganizationScopeResolutionError)
            .Select(message => message.RecordId!)
            .Distinct()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Returning here skips the save and the audit-suppression toggle entirely.
        if (unresolvedMemberIds.Count == 0)
        {
            return;
        }

        foreach (var candidateMemberId in unresolvedMemberIds)
        {
            // Query filters are bypassed and soft deletion is checked explicitly. Any live
            // membership means the member can still be scoped normally, so its messages stay
            // pending.
            var hasMembershipScope = await db.OrganizationMemberships
                .AsNoTracking()
                .IgnoreQueryFilters()
                .AnyAsync(
                    item => item.MemberId == candidateMemberId && !item.IsDeleted,
                    cancellationToken)
                .ConfigureAwait(false);

            if (hasMembershipScope)
            {
                continue;
            }

            var candidateEmails = await db.EmailAddresses
                .AsNoTracking()
                .IgnoreQueryFilters()
                .Where(item => item.MemberId == candidateMemberId && !item.IsDeleted && item.Email != null)
                .Select(item => item.Email!.Trim().ToLower())
                .Where(email => email != string.Empty)
                .Distinct()
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            if (candidateEmails.Count == 0)
            {
                continue;
            }

            // The candidate itself is excluded. If several members match, the first returned is
            // used, and its id appears only in the error text.
            var emailScopedMemberId = await db.EmailAddresses
                .AsNoTracking()
                .IgnoreQueryFilters()
                .Join(
                    db.OrganizationMemberships.AsNoTracking().IgnoreQueryFilters(),
                    email => email.MemberId,
                    membership => membership.MemberId,
                    (email, membership) => new { email, membership })
                .Where(item =>
                    item.email.MemberId != candidateMemberId &&
                    !item.email.IsDeleted &&
                    !item.membership.IsDeleted &&
                    (int)item.membership.Status == 1 &&
                    item.email.Email != null &&
                    candidateEmails.Contains(item.email.Email.Trim().ToLower()))
                .Select(item => item.email.MemberId)
                .FirstOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false);

            // Without a match, the messages stay pending for a later run.
            if (string.IsNullOrWhiteSpace(emailScopedMemberId))
            {
                continue;
            }

            // No IsDeleted filter is applied here, so outbox messages for soft-deleted emails and
            // phones are cleared too.
            var candidateContactDetailIds = await db.EmailAddresses
                .AsNoTracking()
                .IgnoreQueryFilters()
                .Where(item => item.MemberId == candidateMemberId)
                .Select(item => item.EmailAddressId)
                .Concat(db.PhoneNumbers
                    .AsNoTracking()
                    .IgnoreQueryFilters()
                    .Where(item => item.MemberId == candidateMemberId)
                    .Select(item => item.PhoneNumberId))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            // This query is tracked, unlike the others, so the edits below persist through the
            // final SaveChangesAsync. It matches every unprocessed message for these records,
            // whatever its error.
            var unresolvedCandidateWrites = await db.SyncOutboxMessages
                .Where(message =>
                    message.ProcessedUtc == null &&
                    ((message.TableName == nameof(CharitySyncDbContext.Members) &&
                      message.RecordId == candidateMemberId) ||
                     ((message.TableName == nameof(CharitySyncDbContext.EmailAddresses) ||
                       message.TableName == nameof(CharitySyncDbContext.PhoneNumbers)) &&
                      message.RecordId != null &&
                      candidateContactDetailIds.Contains(message.RecordId))))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            if (unresolvedCandidateWrites.Count > 0)
            {
                // Each message in the batch gets the same Unix-seconds timestamp.
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                foreach (var message in unresolvedCandidateWrites)
                {
                    message.ProcessedUtc = now;
                    message.AttemptCount = 0;
                    message.LastError = $"Superseded by the scoped member record {emailScopedMemberId}.";
                }
            }
        }

        // Changes for all candidates are saved together. The finally block restores the earlier
        // suppression flag even if the save throws.
        var previousAuditSuppression = db.SuppressAuditInfo;
        db.SuppressAuditInfo = true;
        try
        {
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            db.SuppressAuditInfo = previousAuditSuppression;
        }
    }
}
