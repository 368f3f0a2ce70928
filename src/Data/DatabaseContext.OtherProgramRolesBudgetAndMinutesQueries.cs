/*
 * Each method opens its own context from _factory, runs one query, and disposes the context in a
 * finally block, so the connection is released even when the query throws. Two methods map an
 * email address to member ids, normalizing it by trimming and lowercasing and returning at most
 * two matches. The others resolve a budget category id, list revisions for one meeting within an
 * organization, and list open access requests. Calls share no state beyond the factory.
 */
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Data
{
    /// <summary>Lightweight per-call entry point for database operations</summary>
    public partial class DatabaseContext : IAsyncDisposable
    {
        /// <summary>Returns up to two distinct member identifiers linked to an email address</summary>
        public async Task<IReadOnlyList<string>> GetRolesForContactAsync(string email)
        {
            email = (email ?? string.Empty).Trim().ToLowerInvariant();
            // Blank input returns an empty list without opening a context.
            if (email.Length == 0) { return []; }

            CharitySyncDbContext db = await _factory.CreateDbContextAsync();

            try
            {
                // Distinct followed by Take(2) lets the result tell no match, one member, and
                // several members apart without loading every row.
                return
            (
                await
                (
                    from e in db.EmailAddresses.AsNoTracking()
                    join m in db.Members.AsNoTracking() on e.MemberId equals m.MemberId
                    where e.Email.ToLower() == email
                       && !e.IsDeleted
                       && !m.IsDeleted
                    select e.MemberId
                )
                .Distinct()
                .Take(2)
                .ToListAsync()
                .ConfigureAwait(false)
            );
            }

            finally { await db.DisposeAsync(); }
        }

        /// <summary>Returns up to two distinct identifiers of organization members linked to the specified email address</summary>
        public async Task<IReadOnlyList<string>> GetRolesByEmailAsync(string email, string organizationId)
        {
            email = (email ?? string.Empty).Trim().ToLowerInvariant();
            if (email.Length == 0) return [];
            // A blank organization id returns an empty list instead of running the query.
            if (string.IsNullOrWhiteSpace(organizationId)) return [];

            CharitySyncDbContext db = await _factory.CreateDbContextAsync();

            try
            {
                // Unlike GetRolesForContactAsync, this query coalesces a null stored email and
                // counts only members of the given organization.
                return
            (
                await
                (
                    from e in db.EmailAddresses.AsNoTracking()
                    join m in db.Members.AsNoTracking() on e.MemberId equals m.MemberId
                    where (e.Email ?? string.Empty).ToLower() == email
                       && !e.IsDeleted
                       && !m.IsDeleted
                       && organizationId == m.OrganizationId
                    select e.MemberId
                )
                .Distinct()
                .Take(2)
                .ToListAsync()
                .ConfigureAwait(false)
            );
            }

            finally { await db.DisposeAsync(); }
        }

        /// <summary>Retrieves budget category identifier by name, falling back to the uncategorized category</summary>
        public async Task<string?> AddBudgetCategoryAsync(string name)
        {
            CharitySyncDbContext db = await _factory.CreateDbContextAsync();

            try
            {
                // Nothing is inserted here: an exact name match returns its id at once.
                BudgetCategoryEntity? entity = await db.BudgetCategories.AsNoTracking().FirstOrDefaultAsync(e => e.Name == name);
                if (entity != null) { return entity.BudgetCategoryId; }
                // FirstAsync throws InvalidOperationException when no "Uncategorized" row exists,
                // so that row must be present for unknown names.
                entity = await db.BudgetCategories.FirstAsync(x => x.Name == "Uncategorized");
                return entity.BudgetCategoryId;
            }
            finally { await db.DisposeAsync(); }
        }

        /// <summary>Retrieves revision-history entries for a single meeting</summary>
        public async Task<List<MeetingMinutesRevisionEntity>> GetMeetingMinutesRevisionsAsync(string meetingId, string organizationId)
        {
            // Null, empty or whitespace ids throw before any context is created.
            ArgumentException.ThrowIfNullOrWhiteSpace(meetingId);
            ArgumentException.ThrowIfNullOrWhiteSpace(organizationId);

            CharitySyncDbContext db = await _factory.CreateDbContextAsync();

            try
            {
                // The Any subquery keeps only revisions whose meeting belongs to the organization,
                // so a meeting id from another organization yields an empty list. Results are
                // newest first by CreatedUtc, and the context is disposed before the caller sees
                // them.
                return await db.MeetingMinutesRevisions
                               .Where(revision => revision.MeetingId == meetingId && db.Meetings.Any(meeting => meeting.MeetingId == revision.MeetingId && meeting.OrganizationId == organizationId))
                               .OrderByDescending(revision => revision.CreatedUtc)
                               .ToListAsync();
            }
            finally { await db.DisposeAsync(); }
        }

        /// <summary>RETRIEVES ACCESS-REQUEST DATA-VIEW ENTRIES FOR AN ORGANIZATION.</summary>
        public async Task<List<AccessRequestDataViewEntity>> GetOrganizationAccessRequestDataViewsAsync(string organizationId)
        {
            // organizationId is not validated here and is compared exactly as given.
            CharitySyncDbContext db = await _factory.CreateDbContextAsync();

            try
            {
                // Only requests with a null CompletedAt are returned, ordered by contact name,
                // then oldest request first.
                List<AccessRequestDataViewEntity> entities = await db.AccessRequestDataViews
                                                                     .AsNoTracking()
                                                                     .Where(view => view.OrganizationId == organizationId && view.CompletedAt == null)
                                                                     .OrderBy(view => view.ContactName)
                                                                     .ThenBy(view => view.RequestedAt)
                                                                     .ToListAsync();
                return entities;
            }
            finally { await db.DisposeAsync(); }
        }
    }
}
