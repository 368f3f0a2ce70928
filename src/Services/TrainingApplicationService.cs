/*
 * Reads and saves training data for one organization through short-lived contexts from the
 * injected factory, with each method creating and disposing its own. Reads use no-tracking
 * queries. Member and attendance reads are limited to approved memberships or to sessions owned by
 * the organization. SaveAsync writes a session and its full attendance list in one transaction: it
 * upserts the session, deletes attendances no longer listed, then upserts the rest. Any rejected
 * attendee or cross-organization record throws before the commit, so no part of that save is kept.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed class TrainingApplicationService(IDbContextFactory<CharitySyncDbContext> factory) : ITrainingApplicationService
{
    /// <summary>
    /// With a blank organizationId no filter is applied and every member is returned.
    /// </summary>
    public async Task<IReadOnlyList<MemberEntity>> LoadMembersAsync(string organizationId, CancellationToken cancellationToken = default)
    {
        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var query = db.Members.AsNoTracking();

        if (!string.IsNullOrWhiteSpace(organizationId))
        {
            // Left as an IQueryable rather than materialized, so the membership lookup becomes a
            // subquery in the single member query.
            var approvedIds = db.OrganizationMemberships
                .AsNoTracking()
                .Where(membership =>
                    membership.OrganizationId == organizationId &&
                    membership.Status == OrganizationMembershipStatus.Approved)
                .Select(membership => membership.MemberId);

            query = query.Where(member => approvedIds.Contains(member.MemberId));
        }

        return await query
            .OrderBy(member => member.LastName)
            .ThenBy(member => member.FirstName)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns at most the 50 newest sessions by Date; a blank organizationId spans all
    /// organizations.
    /// </summary>
    public async Task<IReadOnlyList<TrainingSessionEntity>> LoadRecentSessionsAsync(string organizationId, CancellationToken cancellationToken = default)
    {
        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var query = db.TrainingSessions.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(organizationId))
        {
            query = query.Where(session => session.OrganizationId == organizationId);
        }

        return await query
            .OrderByDescending(session => session.Date)
            .Take(50)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<MemberEntity?> FindMemberAsync(string memberId, CancellationToken cancellationToken = default)
    {
        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // IgnoreQueryFilters bypasses any global filters on Members, so the lookup is by id alone;
        // null when no row matches.
        return await db.Members
            .AsNoTracking()
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(member => member.MemberId == memberId, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<TrainingAttendanceEntity>> LoadAttendancesAsync(string sessionId, string organizationId, CancellationToken cancellationToken = default)
    {
        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Unlike the other loads, a blank organization yields an empty list rather than an
        // unfiltered one.
        if (string.IsNullOrWhiteSpace(organizationId)) return Array.Empty<TrainingAttendanceEntity>();

        // The session must belong to the organization before its attendances are read, so a
        // session id from another organization returns nothing.
        var belongsToOrganization = await db.TrainingSessions
            .AsNoTracking()
            .AnyAsync(session => session.TrainingSessionId == sessionId && session.OrganizationId == organizationId, cancellationToken)
            .ConfigureAwait(false);
        if (!belongsToOrganization) return Array.Empty<TrainingAttendanceEntity>();

        return await db.TrainingAttendances
            .AsNoTracking()
            .Where(attendance => attendance.TrainingSessionId == sessionId)
            .OrderBy(attendance => attendance.TrainingAttendanceId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task SaveAsync(TrainingSessionEntity session, IEnumerable<TrainingAttendanceEntity> attendances, string organizationId, CancellationToken cancellationToken = default)
    {
        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        // Only a null organizationId keeps the session's own value; an empty string replaces it
        // and then fails the check below.
        session.OrganizationId = organizationId ?? session.OrganizationId;
        if (string.IsNullOrWhiteSpace(session.OrganizationId))
        {
            throw new InvalidOperationException("An organization is required to save a training session.");
        }
        // Nulls in these text fields are replaced with empty strings before saving.
        session.Course ??= string.Empty;
        session.Instructor ??= string.Empty;
        session.Location ??= string.Empty;
        if (string.IsNullOrWhiteSpace(session.CertIssued)) session.CertIssued = string.Empty;

        var existingSession = await db.TrainingSessions.FindAsync([session.TrainingSessionId], cancellationToken).ConfigureAwait(false);
        // Ordinal comparison, so ids differing only in case count as different organizations.
        if (existingSession != null && !string.Equals(existingSession.OrganizationId, session.OrganizationId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("This training session belongs to a different organization.");
        }

        if (existingSession == null) db.TrainingSessions.Add(session);
        else db.Entry(existingSession).CurrentValues.SetValues(session);
        // Saved inside the open transaction, so a later throw still leaves this uncommitted.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // Rows without a MemberId are dropped, so they are neither saved nor kept from the
        // deletion below.
        var requestedAttendances = attendances.Where(item => !string.IsNullOrWhiteSpace(item.MemberId)).ToList();
        var requestedIds = requestedAttendances
            .Select(item => item.TrainingAttendanceId)
            .ToHashSet(StringComparer.Ordinal);
        var existingAttendances = await db.TrainingAttendances
            .Where(item => item.TrainingSessionId == session.TrainingSessionId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Deletes, for example, stored rows A and B when only B and C are requested; B is updated
        // and C added in the loop.
        db.TrainingAttendances.RemoveRange(existingAttendances.Where(item => !requestedIds.Contains(item.TrainingAttendanceId)));

        var approvedMemberIds = await db.OrganizationMemberships
            .AsNoTracking()
            .Where(membership =>
                membership.OrganizationId == session.OrganizationId &&
                membership.Status == OrganizationMembershipStatus.Approved)
            .Select(membership => membership.MemberId)
            .ToHashSetAsync(cancellationToken)
            .ConfigureAwait(false);

        foreach (var attendance in requestedAttendances)
        {
            // One unapproved attendee throws before the commit, discarding the session save and
            // all attendance changes.
            if (!approvedMemberIds.Contains(attendance.MemberId))
            {
                throw new InvalidOperationException("Every selected attendee must be an approved member of the current organization.");
            }

            attendance.TrainingSessionId = session.TrainingSessionId;
            attendance.Agency ??= string.Empty;
            attendance.County ??= string.Empty;
            // FindAsync checks the change tracker first, so rows loaded above for this session are
            // returned without another query.
            var existing = await db.TrainingAttendances.FindAsync([attendance.TrainingAttendanceId], cancellationToken).ConfigureAwait(false);
            var existingSessionId = existing?.TrainingSessionId;
            // An attendance id already stored under another session may move here only if that
            // session belongs to the same organization.
            if (existing != null && !string.Equals(existingSessionId, session.TrainingSessionId, StringComparison.Ordinal)
                && !await db.TrainingSessions.AnyAsync(item => item.TrainingSessionId == existingSessionId && item.OrganizationId == session.OrganizationId, cancellationToken).ConfigureAwait(false))
            {
                throw new InvalidOperationException("This training attendance belongs to a different organization.");
            }
            if (existing == null) db.TrainingAttendances.Add(attendance);
            else db.Entry(existing).CurrentValues.SetValues(attendance);
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
