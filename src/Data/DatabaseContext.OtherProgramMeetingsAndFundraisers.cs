/*
 * Gives the app its organization, administrator, role-access, meeting-group and fundraiser
 * operations on one shared context class. Nearly every public method opens its own EF Core context
 * from _factory, does its reads and writes, and disposes that context in a finally block, so
 * tracked entities never carry over from one call to the next. Some reads bypass LINQ and run
 * parameterized SQL on the context's own SQLite connection. Writes go through SaveChangesAsync or
 * through immediate bulk statements (ExecuteDeleteAsync, ExecuteSqlRawAsync), and are audited
 * through LogChangeAsync with the actor from GetActingMemberIdForAuditAsync. Several writers then
 * call DatabaseChangeNotifier.Raise so listeners can reload.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.Storage;
using CharitySync.Data.Entities;
using CharitySync.Services;

namespace CharitySync.Data;

public partial class DatabaseContext : IAsyncDisposable
{
    /// <summary>
    /// Creates an organization with its starter donor types and financial defaults, or returns the
    /// id of one that already has the same name. The actor must be an application administrator; a
    /// missing actor or a non-administrator gets UnauthorizedAccessException rather than a return
    /// value. The new organization's id is read right after Add and before saving, so the donor
    /// types and the defaults take whatever key the entity holds at that point.
    /// </summary>
    public async Task<string?> CreateOrganizationAsync(string name, string? actingMemberId, string? city = null, string? state = null, string? description = null)
    {

        // A null name becomes empty and surrounding spaces are dropped, so " Acme " is stored and
        // compared as "Acme".
        name = (name ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            // A blank name is reported as an empty string, not as an exception, and no context is
            // opened.
            return string.Empty;
        }

        // Checked before the context is created, so an anonymous call never touches the database.
        if (string.IsNullOrWhiteSpace(actingMemberId))
        {
            throw new UnauthorizedAccessException("A signed-in application administrator is required to create an organization.");
        }

        var db = await _factory.CreateDbContextAsync();
        try
        {
            // An empty assignment list means the actor holds no application administrator role.
            var administrators = await GetApplicationAdministratorAssignmentsAsync(db, actingMemberId).ConfigureAwait(false);
            if (administrators.Count == 0)
            {
                throw new UnauthorizedAccessException("Only an application administrator can create an organization.");
            }

            // Check for duplicate organization name
            var existingOrg = await db.Organizations.FirstOrDefaultAsync(o => o.Name.ToLower() == name.ToLower()).ConfigureAwait(false);
            // Both sides are lowered, so "acme" finds an existing "Acme" and its id is returned.
            // Nothing is written then, and the city, state and description arguments are ignored.
            if (existingOrg != null)
            {
                return existingOrg.OrganizationId;
            }

            // Optional text fields are stored as trimmed strings and never as null; a null city
            // becomes "".
            var org = new OrganizationEntity { Name = name, City = (city ?? string.Empty).Trim(), State = (state ?? string.Empty).Trim(), Description = (description ?? string.Empty).Trim() };
            db.Organizations.Add(org);

            // Create standard built-in donor types for the new organization
            var anonymousDonor = new DonorTypeEntity { Name = "Anonymous", SelectMembers = false };
            // Only this type lets members be picked, and it is the one the financial defaults
            // point to below.
            var individualDonor = new DonorTypeEntity { Name = "Individual", SelectMembers = true };
            var orgDonor = new DonorTypeEntity { Name = "Org", SelectMembers = false };

            foreach (var dt in new[] { anonymousDonor, individualDonor, orgDonor })
            {
                // The foreign key is set by property name through the change-tracker entry, tying
                // each donor type to the new organization before it is added.
                db.Entry(dt).Property<string>("OrganizationId").CurrentValue = org.OrganizationId;
                db.DonorTypes.Add(dt);
            }

            // Create default financial settings for the new organization
            db.OrganizationFinancialDefaults.Add(new OrganizationFinancialDefaultsEntity
            {
                OrganizationId = org.OrganizationId,
                DefaultDonorTypeId = individualDonor.DonorTypeId
            });

            // One SaveChangesAsync writes the organization, its three donor types and its defaults
            // together, so a failure leaves none of them behind.
            await db.SaveChangesAsync().ConfigureAwait(false);
            return org.OrganizationId;
        }
        finally
        {
            await db.DisposeAsync().ConfigureAwait(false);
        }
    }




    /// <summary>
    /// Reports whether at least one global role link uses the application administrator role, whose
    /// id comes from EnsureApplicationAdministratorRoleAsync on this same context. The read is
    /// untracked because nothing is changed.
    /// </summary>
    public async Task<bool> ApplicationAdministratorExistsAsync(CancellationToken ct = default)
    {
        var db = await _factory.CreateDbContextAsync(ct);
        try
        {
            var adminRole = await EnsureApplicationAdministratorRoleAsync(db, ct).ConfigureAwait(false);
            return await db.GlobalAdministratorRoles
                .AsNoTracking()
                .AnyAsync(x => x.RoleId == adminRole.RoleId, ct)
                .ConfigureAwait(false);
        }
        finally
        {
            await db.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Opens a context only for a non-blank member id and hands it to the overload that works on an
    /// open context; a blank id yields an empty list.
    /// </summary>
    public async Task<List<ApplicationAdministratorAssignment>> GetApplicationAdministratorAssignmentsAsync(string memberId)
    {
        if (string.IsNullOrWhiteSpace(memberId))
        {
            return new List<ApplicationAdministratorAssignment>();
        }

        var db = await _factory.CreateDbContextAsync();
        try
        {
            return await GetApplicationAdministratorAssignmentsAsync(db, memberId).ConfigureAwait(false);
        }
        finally
        {
            await db.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns the ids of organizations that fall outside the inner set. That set holds every
    /// organization with a membership of the given member, plus every organization where any member
    /// holds the administrator role either globally or on that membership. The LEFT JOINs keep
    /// members without role rows, so the plain membership match on $memberId still applies to them.
    /// </summary>
    public async Task<List<string>> GetScopeOrganizationExcludeIdsAsync(string memberId)
    {
        // An empty result means nothing is to be excluded, so a blank member id excludes nothing.
        if (string.IsNullOrWhiteSpace(memberId))
            return [];
        const string sql = """
            SELECT o.OrganizationId
            FROM organization o
            WHERE o.OrganizationId NOT IN (
                SELECT om.OrganizationId
                FROM member m
                JOIN organizationMember om ON om.MemberId = m.MemberId
                LEFT JOIN member_roles mr ON mr.organizationMemberId = om.organizationMemberId
                LEFT JOIN global_roles gr ON gr.MemberId = m.MemberId
                WHERE m.MemberId = $memberId
                   OR gr.RoleId = $adminRoleId
                   OR mr.RoleId = $adminRoleId
            )

            /*
            is not a global administrator
            */
            """;

        var db = await _factory.CreateDbContextAsync();
        try
        {
            // The administrator role is resolved on the same context whose connection runs the
            // query below, and its id is bound as $adminRoleId.
            var role = await EnsureApplicationAdministratorRoleAsync(db).ConfigureAwait(false);
            // The connection belongs to the context, so it is closed when the context is disposed.
            // It is opened only when EF Core has not already opened it.
            var conn = (SqliteConnection)db!.Database.GetDbConnection();
            if (conn.State != System.Data.ConnectionState.Open)
            {
                await conn.OpenAsync().ConfigureAwait(false);
            }

            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            // Values are bound as parameters, not pasted into the SQL text.
            cmd.Parameters.AddWithValue("$memberId", memberId);
            cmd.Parameters.AddWithValue("$adminRoleId", role.RoleId);

            var results = new List<string>();
            using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                // Blank ids are dropped, so callers only ever see usable organization ids.
                var v = reader.GetString(0);
                if (!string.IsNullOrWhiteSpace(v))
                    results.Add(v);
            }

            return results;
        }
        finally
        {
            await db.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Same account lookup as below, limited to items whose DataViewId is the literal "1".
    /// </summary>
    public async Task<List<AccessRequestDataViewEntity>> GetAccessRequestDataViewAccountsAsync(string userName) =>

        await GetAccessRequestAccountsByAttributeAsync(item => item.DataViewId == "1", userName).ConfigureAwait(false);
    /// <summary>
    /// The always-true predicate keeps every account the helper returns for this user name.
    /// </summary>
    public async Task<List<AccessRequestDataViewEntity>> GetMemberManagementAccessRequestAccountsAsync(string userName) =>

        await GetAccessRequestAccountsByAttributeAsync(item => true, userName).ConfigureAwait(false);
    /// <summary>
    /// Returns three things for a member in an organization: the role ids tied to the edit view,
    /// the role ids tied to the read view, and an access-request map keyed by member id. Both role
    /// queries use the same shape. Role-to-view links are left-joined to role-to-member links and
    /// inner-joined to roles.
    /// </summary>
    public async Task<(List<string> EditRole, List<string> ViewRole, Dictionary<string, bool> AccessRequests)> GetMemberPreferencesAsync(string memberId, string organizationId)
    {
        var db = await _factory.CreateDbContextAsync();
        try
        {
            // A row survives when it has no member link, or a link to this member, and the role
            // belongs to the organization or is linked to the member. Because the group join
            // matches on RoleId, a non-null link always has the same RoleId, so any role linked to
            // this member counts whatever its organization. A role linked only to other members
            // produces no null row and is dropped even inside the organization.
            var edit = await db.RoleToViewXrefEntity
                .Where(x => x.ViewId == DataViewIdEDIT)
                .GroupJoin(
                    db.RoleToMemberXrefEntity,
                    rv => rv.RoleId,
                    rm => rm.RoleId,
                    (rv, rmGroup) => new { rv, rmGroup })
                .SelectMany(
                    x => x.rmGroup.DefaultIfEmpty(),
                    (x, rm) => new { x.rv, rm })
                .Join(
                    db.RoleEntity,
                    x => x.rv.RoleId,
                    r => r.RoleId,
                    (x, r) => new { x.rv, x.rm, r })
                .Where(x => (x.rm == null || x.rm.MemberId == memberId) && (x.r.OrganizationId == organizationId || (x.rm != null && x.rv.RoleId == x.rm.RoleId)))
                .Select(x => x.rv.RoleId)
                .ToListAsync().ConfigureAwait(false);

            Dictionary<string, bool> accessRequests = new();
            // Administrators get an entry for every member behind the listed memberships. Anyone
            // else gets only their own entry, set to false.
            if (await AppAdminRoleAsync(memberId).ConfigureAwait(false))
            {
                var organizationMemberIds = await GetOrganizationMemberIdsAsync(memberId, organizationId).ConfigureAwait(false);
                if (organizationMemberIds.Count > 0)
                {
                    // Collects the memberships that have a body row whose type name equals
                    // "AccessReqest" exactly as spelled here.
                    var requestedBecome = await db.OrganizationMemberBodies
                        .Where(item => organizationMemberIds.Contains(item.OrganizationMemberId)
                         && item.OrganizationMemberBodyType != null
                         && item.OrganizationMemberBodyType.Name == "AccessReqest")
                        .Select(item => item.OrganizationMemberId)
                        .ToHashSetAsync().ConfigureAwait(false);
                    var organizationMembers = await db.OrganizationMembers
                        .Where(item => organizationMemberIds.Contains(item.OrganizationMemberId))
                        .Select(item => new { item.OrganizationMemberId, item.MemberId })
                        .ToListAsync().ConfigureAwait(false);
                    foreach (var organizationMember in organizationMembers)
                    {
                        // A member with several memberships in the list keeps the value of the
                        // last membership processed, because each assignment overwrites the one
                        // before.
                        accessRequests[organizationMember.MemberId] = requestedBecome.Contains(organizationMember.OrganizationMemberId);
                    }
                }
            }
            else
            {
                accessRequests[memberId] = false;
            }

            // Same filter as the edit query above, run for the read view id.
            var view = await db.RoleToViewXrefEntity
                .Where(x => x.ViewId == DataViewIdVIEW)
                .GroupJoin(
                    db.RoleToMemberXrefEntity,
                    rv => rv.RoleId,
                    rm => rm.RoleId,
                    (rv, rmGroup) => new { rv, rmGroup })
                .SelectMany(
                    x => x.rmGroup.DefaultIfEmpty(),
                    (x, rm) => new { x.rv, rm })
                .Join(
                    db.RoleEntity,
                    x => x.rv.RoleId,
                    r => r.RoleId,
                    (x, r) => new { x.rv, x.rm, r })
                .Where(x => (x.rm == null || x.rm.MemberId == memberId) && (x.r.OrganizationId == organizationId || (x.rm != null && x.rv.RoleId == x.rm.RoleId)))
                .Select(x => x.rv.RoleId)
                .ToListAsync().ConfigureAwait(false);

            // The spread syntax copies each list into the returned tuple.
            return ([.. edit], [.. view], accessRequests);
        }
        finally
        {
            await db.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Builds the case-insensitive set of member ids that hold at least one role from editRoleIds,
    /// either directly through directRoles or through a role on a membership in the organization.
    /// With no edit role ids the set is always empty, since every test below is a lookup in
    /// editRoleSet. The caller owns db; this method does not dispose it.
    /// </summary>
    public async Task<HashSet<string>> GetMemberIds_WithReadAccessAsync(
        CharitySyncDbContext db,
                                                                        string organizationId,
                                                                        IEnumerable<string> membershipIds,
                                                                        IEnumerable<(string MemberId, string RoleId)> directRoles,
                                                                        IEnumerable<string> roleIds,
                                                                        IEnumerable<string>? editRoleIds = null,
                                                                        string? excludedRoleId = null,
                                                                        bool excludeRoleForAllMembers = false,
                                                                        string? excludedMemberId = null)
    {
        // A null directRoles is treated as empty.
        var directRoleList = (directRoles ?? []).ToList();
        // Blank role ids are dropped, and lookups ignore case, so "Admin" matches "ADMIN".
        var editRoleSet = new HashSet<string>(
            (editRoleIds ?? [])
            .Where(role => !string.IsNullOrWhiteSpace(role)),
            StringComparer.OrdinalIgnoreCase);
        var memberIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var directRole in directRoleList)
        {
            bool hasReadAccess = editRoleSet.Contains(directRole.RoleId);
            if (!hasReadAccess)
                continue;

            // Skips a direct role that equals excludedRoleId when the exclusion applies to
            // everyone, or when this member is excludedMemberId. With excludedRoleId "R" and
            // excludedMemberId "M1", the pair (M1, R) is skipped and (M2, R) is kept.
            if (excludedRoleId != null && !string.IsNullOrWhiteSpace(excludedRoleId)
                && string.Equals(directRole.RoleId, excludedRoleId, StringComparison.OrdinalIgnoreCase)
                && (
                    excludeRoleForAllMembers
                    || string.Equals(directRole.MemberId, excludedMemberId, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            memberIds.Add(directRole.MemberId);
        }

        // Loads every membership in the organization so role links can be matched in memory.
        var memberships = await db.OrganizationMembers
            .Where(item => item.OrganizationId == organizationId)
            .Select(item => new
            {
                item.OrganizationMemberId,
                item.MemberId
            })
            .ToListAsync().ConfigureAwait(false);

        // With no memberships only the direct-role result is left.
        if (memberships.Count == 0)
        {
            return memberIds;
        }

        var membershipIdsForOrg = memberships
            .Select(item => item.OrganizationMemberId)
            .ToArray();

        // Role links with a null RoleId are left out, so the later null-forgiving read is sound.
        var organizationRoles = await db.MemberRoleEntity
            .Where(item => membershipIdsForOrg.Contains(item.OrganizationMemberId) && item.RoleId != null)
            .Select(item => new
            {
                item.OrganizationMemberId,
                RoleId = item.RoleId!
            })
            .ToListAsync().ConfigureAwait(false);

        foreach (var membership in memberships)
        {
            // The excluded member is dropped entirely only when no excluded role is given. When an
            // excluded role is set, that member stays and loses just that role below.
            if (!string.IsNullOrWhiteSpace(excludedMemberId)
                && string.Equals(membership.MemberId, excludedMemberId, StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(excludedRoleId))
                continue;

            // Deferred filtering over the in-memory list; each membership rescans every loaded
            // role link.
            var effectiveRoles = organizationRoles
                .Where(link => link.OrganizationMemberId == membership.OrganizationMemberId)
                .Select(link => link.RoleId);

            if (excludedRoleId != null && !string.IsNullOrWhiteSpace(excludedRoleId))
            {
                // A link to the excluded role survives only when the exclusion is per member and
                // this is a different member. Example: excludedRoleId "R", excludedMemberId "M1",
                // excludeRoleForAllMembers false gives M1 no R and leaves M2 with R.
                effectiveRoles = effectiveRoles
                    .Where(role => !string.Equals(role, excludedRoleId, StringComparison.OrdinalIgnoreCase)
                        || (!excludeRoleForAllMembers
                            && !string.Equals(membership.MemberId, excludedMemberId, StringComparison.OrdinalIgnoreCase)));
            }

            if (effectiveRoles.Any(role => editRoleSet.Contains(role)))
            {
                memberIds.Add(membership.MemberId);
            }
        }

        return memberIds;
    }

    /// <summary>
    /// Returns the organization's donor types with a non-blank name, sorted by name. A blank
    /// organization id returns none.
    /// </summary>
    public async Task<List<DonorTypeEntity>> GetDonorTypesAsync(string organizationId)
    {
        if (string.IsNullOrWhiteSpace(organizationId))
            return [];

        var db = await _factory.CreateDbContextAsync();
        try
        {
            // The blank-name test is translated into SQL. Only three columns are read and sorted
            // by name.
            var query = db.DonorTypes
                .Where(d => d.OrganizationId == organizationId && d.Name != null && d.Name.Trim().Length > 0)
                .Select(d => new { d.DonorTypeId, d.Name, d.SelectMembers })
                .OrderBy(d => d.Name);
            var items = await query.ToListAsync().ConfigureAwait(false);
            // The result objects are built fresh from the projection, so they are not tracked.
            // Their other properties, the organization id among them, keep the values set by the
            // entity's initializers.
            return items.Select(d => new DonorTypeEntity
            {
                DonorTypeId = d.DonorTypeId,
                Name = d.Name,
                SelectMembers = d.SelectMembers
            }).ToList();
        }
        finally
        {
            await db.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Recomputes the four money totals of every group of a meeting from its fundraiser rows, sets
    /// each group's maximum to raise, and saves everything in a single call. A blank meeting id
    /// returns before a context is opened.
    /// </summary>
    public async Task RecalculateMeetingGroupFinancialsAsync(string meetingId)
    {
        var meetingIdValue = (meetingId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(meetingIdValue))
        {
            return;
        }

        var db = await _factory.CreateDbContextAsync();
        try
        {
            // Only the group ids from this untracked projection are used. The tracked entity is
            // loaded again below before it is changed.
            var groups = await db.MeetingGroups
                .Where(x => x.MeetingId == meetingIdValue)
                .Select(x => new { x.MeetingGroupId, x.CollectedAndUnprocessed, x.CollectedAndProcessed, x.RealizedProfit, x.ExpenseAllocated, x.MaximiumToRaise })
                .ToListAsync().ConfigureAwait(false);
            foreach (var group in groups)
            {
                // Grouping on a constant puts all of a group's fundraisers into one bucket, so the
                // four sums come from one query. A group with no fundraisers has no bucket, and
                // the summary is null.
                var financialSummary = await db.MeetingGroupFundraisers
                    .Where(item => item.MeetingGroupId == group.MeetingGroupId)
                    .GroupBy(_ => 1)
                    .Select(bucket => new
                    {
                        CollectedMoneyNotProcessed = bucket
                            .Where(item => item.FundraiserStatusId == "1" && item.PaymentRecieved.HasValue && item.PaymentRecieved.Value)
                            .Select(item => item.Amount)
                            .Sum(),
                        CollectedMoney = bucket
                            .Where(item => item.FundraiserStatusId == "1" && item.PaymentProcessed.HasValue && item.PaymentProcessed.Value)
                            .Select(item => item.Amount)
                            .Sum(),
                        ExpenseAllocated = bucket
                            .Where(item => item.FundraiserStatusId != "6")
                            .Select(item => item.ExpenseAllocated)
                            .Sum(),
                        RealizedProfit = bucket
                            .Where(item => item.FundraiserStatusId != "6")
                            .Select(item => item.RealizedProfit)
                            .Sum()
                    })
                    .FirstOrDefaultAsync().ConfigureAwait(false);
                // The tracked entity is needed so that the assignments below are written by
                // SaveChangesAsync.
                var entity = await db.MeetingGroups.FirstOrDefaultAsync(x => x.MeetingGroupId == group.MeetingGroupId).ConfigureAwait(false);
                if (entity == null)
                {
                    continue;
                }

                // Missing sums become 0, and every total is rounded to cents with ties away from
                // zero, so 10.005 becomes 10.01 and -2.345 becomes -2.35.
                var collectedMoneyNotProcessed = Math.Round(financialSummary?.CollectedMoneyNotProcessed ?? 0m, 2, MidpointRounding.AwayFromZero);
                var collectedMoney = Math.Round(financialSummary?.CollectedMoney ?? 0m, 2, MidpointRounding.AwayFromZero);
                var expenseAllocated = Math.Round(financialSummary?.ExpenseAllocated ?? 0m, 2, MidpointRounding.AwayFromZero);
                var realizedProfit = Math.Round(financialSummary?.RealizedProfit ?? 0m, 2, MidpointRounding.AwayFromZero);
                entity.CollectedAndUnprocessed = collectedMoneyNotProcessed;
                entity.CollectedAndProcessed = collectedMoney;
                entity.ExpenseAllocated = expenseAllocated;
                entity.RealizedProfit = realizedProfit;
                // The maximum is derived from the group and its total collected money, processed
                // and not; 40.00 unprocessed plus 60.00 processed passes 100.00.
                entity.MaximiumToRaise = ResolveGroupMaximumToRaise(entity, collectedMoneyNotProcessed + collectedMoney);
            }

            // One save covers every group, and listeners are told even when the meeting had no
            // groups.
            await db.SaveChangesAsync().ConfigureAwait(false);
            DatabaseChangeNotifier.Raise();
        }
        finally
        {
            await db.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Recalculates the meeting's maximum totals, then the series totals of every meeting in the
    /// same organization with the same SeriesId, which includes the meeting itself. The meeting
    /// must match both ids; otherwise nothing changes and no notification is raised.
    /// </summary>
    public async Task RecalculateMeetingAndSeriesMaximumToRaiseAsync(string meetingId, string organizationId)
    {
        var meetingIdValue = (meetingId ?? string.Empty).Trim();
        var organizationIdValue = (organizationId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(meetingIdValue) || string.IsNullOrWhiteSpace(organizationIdValue))
        {
            return;
        }

        var db = await _factory.CreateDbContextAsync();
        try
        {
            var meeting = await db.Meetings
                .FirstOrDefaultAsync(x => x.MeetingId == meetingIdValue && x.OrganizationId == organizationIdValue).ConfigureAwait(false);
            if (meeting == null)
            {
                return;
            }

            // Works on this context's tracked meeting, so the result is written by the single save
            // at the end.
            await RecalculateMeetingMaximumTotalsAsync(db, meeting).ConfigureAwait(false);

            var seriesEvents = await db.Meetings
                .Where(x => x.OrganizationId == organizationIdValue && x.SeriesId == meeting.SeriesId)
                .ToListAsync().ConfigureAwait(false);
            foreach (var seriesEvent in seriesEvents)
            {
                // The check takes the triggering meeting's SeriesId, not the current event's, so
                // every iteration gets the same answer: either all series events are recalculated
                // or none.
                if (!await HasAccessToMeetingOrganizationAsync(meeting.SeriesId).ConfigureAwait(false))
                {
                    continue;
                }

                await RecalculateSeriesMaximumTotalsAsync(db, seriesEvent).ConfigureAwait(false);
            }

            // Meeting and series changes are saved together before listeners are told.
            await db.SaveChangesAsync().ConfigureAwait(false);
            DatabaseChangeNotifier.Raise();
        }
        finally
        {
            await db.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Lists one summary per organization the member belongs to, with every status and role name
    /// collapsed into comma-separated text. The local named membershipId holds the trimmed member
    /// id.
    /// </summary>
    public async Task<List<MemberOrganizationMembershipSummary>> GetMemberOrganizationMembershipSummariesAsync(string memberId)
    {
        var membershipId = (memberId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(membershipId))
        {
            return [];
        }

        var db = await _factory.CreateDbContextAsync();
        try
        {
            // Service and status are left joins, so a membership without a service row still
            // appears with status Pending. The role join is an inner join, so a membership whose
            // RoleId matches no role is dropped.
            var organizationRows = await (
                from membership in db.OrganizationMembers
                where membership.MemberId == membershipId
                join organization in db.Organizations on membership.OrganizationId equals organization.OrganizationId
                join organizationMemberService in db.OrganizationMemberServices
                    on membership.OrganizationMemberId equals organizationMemberService.OrganizationMemberId into organizationMemberServiceJoin
                from row in organizationMemberServiceJoin.DefaultIfEmpty()
                join organizationMemberStatus in db.OrganizationMemberStatuses
                    on (row == null ? null : row.OrganizationMemberStatusId) equals organizationMemberStatus.OrganizationMemberStatusId
                    into organizationMemberStatusJoin
                from status in organizationMemberStatusJoin.DefaultIfEmpty()
                join role in db.Roles on membership.RoleId equals role.RoleId
                select new
                {
                    MemberId = membershipId,
                    OrganizationId = organization.OrganizationId,
                    OrganizationName = organization.Name,
                    Status = status == null ? OrganizationMembershipStatus.Pending : status.Status,
                    RoleName = role.Name
                })
                .ToListAsync().ConfigureAwait(false);

            // Rows are grouped per organization. If the member's service rows show Confirmed and
            // Pending, the status text is "Confirmed, Pending", because distinct values are sorted
            // before being joined.
            return organizationRows
                .GroupBy(row => new
                {
                    row.MemberId,
                    row.OrganizationId,
                    row.OrganizationName
                })
                .Select(group => new MemberOrganizationMembershipSummary
                {
                    MemberId = group.Key.MemberId,
                    OrganizationId = group.Key.OrganizationId,
                    OrganizationName = group.Key.OrganizationName,
                    Status = string.Join(", ", group.Select(row => row.Status.ToString()).Distinct().OrderBy(value => value)),
                    Roles = string.Join(", ", group.Select(row => row.RoleName).Distinct().OrderBy(value => value))
                })
                .OrderBy(item => item.OrganizationName)
                .ToList();
        }
        finally
        {
            await db.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Lists data-view access-request accounts for the acting member, leaving out members already
    /// in the set returned by the single-argument overload of GetMemberIds_WithReadAccessAsync for
    /// the organization. Results are sorted by last name, then first name. A blank organization id
    /// returns none.
    /// </summary>
    public async Task<List<AccessRequestDataViewEntity>> GetAccessRequestAccountsForOrganizationAsync(string actingMemberId, string actingOrganizationId)
    {

        var organizationId = (actingOrganizationId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(organizationId))
        {
            return [];
        }

        // The acting member id is passed in as the user name of the account lookup.
        var accounts = await GetAccessRequestDataViewAccountsAsync(actingMemberId).ConfigureAwait(false);
        var representedMemberIds = await GetMemberIds_WithReadAccessAsync(organizationId).ConfigureAwait(false);
        return accounts
            .Where(account => !representedMemberIds.Contains(account.MemberId))
            .OrderBy(account => account.LastName)
            .ThenBy(account => account.FirstName)
            .ToList();
    }

    /// <summary>
    /// Returns the organization's membership ids and member ids as two lists aligned by index:
    /// membershipIds[i] belongs to memberIds[i]. A member with two memberships appears twice in
    /// memberIds.
    /// </summary>
    public async Task<(List<string> membershipIds, List<string> memberIds)> GetOrganizationResolvedIdsAsync(string organizationId)
    {
        const string sql = """
            SELECT DISTINCT om.organizationMemberId, om.MemberId
            FROM organizationMember AS om
            WHERE om.OrganizationId = $organizationId;
            """;

        var db = await _factory.CreateDbContextAsync();
        try
        {
            // Uses the context's own connection, opening it only when EF Core has not already done
            // so.
            var conn = (SqliteConnection)db!.Database.GetDbConnection();
            if (conn.State != System.Data.ConnectionState.Open)
                await conn.OpenAsync().ConfigureAwait(false);


            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            // The organization id is bound as a parameter rather than pasted into the SQL text.
            cmd.Parameters.AddWithValue("$organizationId", organizationId);

            var membershipIds = new List<string>();
            var memberIds = new List<string>();
            using var reader = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
            while (await reader.ReadAsync().ConfigureAwait(false))
            {
                membershipIds.Add(reader.GetString(0));
                memberIds.Add(reader.GetString(1));
            }

            return (membershipIds, memberIds);
        }
        finally
        {
            await db.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Same as the filtered overload, with profit tile filter "0".
    /// </summary>
    public async Task<List<MeetingGroupSeriesGroup>> GetMeetingGroupSeriesGroupsAsync(
    string organizationId,
    int start = 0,
    int pageSize = 20) =>
        await GetMeetingGroupSeriesGroupsAsync(organizationId, "0", start, pageSize).ConfigureAwait(false);

    /// <summary>
    /// Pages through an organization's meetings by series. Each series bucket gets a representative
    /// meeting, its filtered meeting groups, the selected group and that group's fundraiser count.
    /// Paging counts buckets, not meetings: start 20 with pageSize 20 returns buckets 21 to 40.
    /// </summary>
    public async Task<List<MeetingGroupSeriesGroup>> GetMeetingGroupSeriesGroupsAsync(
        string organizationId,
        string profitTileFilter,
        int start = 0,
        int pageSize = 20)
    {

        var db = await _factory.CreateDbContextAsync();
        try
        {
            // The meeting currently chosen in application settings drives both bucket order and
            // the selected group.
            var currentMeetingId = ApplicationSettingsService.SelectedMeetingId;
            var allMeetings = await db.Meetings
                .Where(x => x.OrganizationId == organizationId)
                .ToListAsync().ConfigureAwait(false);
            // Meetings without a series form a bucket of their own, keyed by their own id. The
            // bucket holding the current meeting comes first, then buckets by their latest
            // TimeOfEvent. That value is text, so the order is chronological only when dates are
            // stored in a sortable text form.
            var meetingsBySeries = allMeetings
                .GroupBy(x => string.IsNullOrWhiteSpace(x.SeriesId) ? x.MeetingId : x.SeriesId!)
                .OrderByDescending(bucket => bucket.Any(meeting => string.Equals(meeting.MeetingId, currentMeetingId, StringComparison.OrdinalIgnoreCase)))
                .ThenByDescending(bucket => bucket.Max(x => x.TimeOfEvent))
                .Skip(start)
                .Take(pageSize)
                .ToList();

            var groups = new List<MeetingGroupSeriesGroup>();
            foreach (var seriesGroup in meetingsBySeries)
            {
                // Prefers the meeting whose id is the bucket key. Every other meeting in a bucket
                // carries the key as its SeriesId, so the reference count in the fallback is zero
                // for each, and the fallback in effect picks the latest TimeOfEvent.
                var seriesMeeting = seriesGroup.FirstOrDefault(meeting => meeting.MeetingId == seriesGroup.Key)
                    ?? seriesGroup.OrderByDescending(meeting => seriesGroup.Count(member => member.SeriesId == meeting.MeetingId)).ThenByDescending(meeting => meeting.TimeOfEvent).First();
                var allocatedMeetingIds = seriesGroup.Select(meeting => meeting.MeetingId).ToList();
                var meetingById = seriesGroup.ToDictionary(meeting => meeting.MeetingId);
                // The profit tile filter is applied to the query before it runs, so only matching
                // groups are loaded.
                List<MeetingGroupEntity> allocatedGroups = await ApplyProfitTileFilter(
                        db.MeetingGroups.Where(group => allocatedMeetingIds.Contains(group.MeetingId)),
                        profitTileFilter).ToListAsync().ConfigureAwait(false);
                var representativeDatesById = await GetDonationRepresentativeDatesAsync(allocatedGroups.Select(item => item.MeetingGroupId));
                allocatedGroups = allocatedGroups
                    .Select(group =>
                    {
                        // Replaces the meeting's time with its group's representative donation
                        // date, in memory only, since this method never saves. When a meeting has
                        // several groups, the last group processed sets the date.
                        if (!meetingById.TryGetValue(group.MeetingId, out var meeting))
                            return group;
                        if (!representativeDatesById.TryGetValue(group.MeetingGroupId, out var representativeDate))
                            return group;
                        if (string.Equals(meeting.TimeOfEvent, representativeDate, StringComparison.Ordinal))
                            return group;
                        meeting.TimeOfEvent = representativeDate;
                        return group;
                    })
                    .OrderByDescending(group => meetingById.TryGetValue(group.MeetingId, out var meeting) ? meeting.TimeOfEvent : string.Empty)
                    .ToList();
                // With a real filter, a bucket without matching groups is dropped, so a page can
                // hold fewer than pageSize buckets.
                if (allocatedGroups.Count == 0 && !string.IsNullOrWhiteSpace(profitTileFilter) && profitTileFilter != "0")
                {
                    continue;
                }

                // The group in the current meeting is selected when there is one; otherwise the
                // first group, which has the most recent time.
                var selectedMeetingGroup = allocatedGroups.FirstOrDefault(group => string.Equals(group.MeetingId, currentMeetingId, StringComparison.OrdinalIgnoreCase))
                    ?? allocatedGroups.FirstOrDefault();
                // Fundraisers are counted only for the selected group, and the count is zero when
                // the bucket has none.
                var fundraiserCount = selectedMeetingGroup == null
                    ? 0
                    : await db.MeetingGroupFundraisers.CountAsync(item => item.MeetingGroupId == selectedMeetingGroup.MeetingGroupId);
                groups.Add(new MeetingGroupSeriesGroup
                {
                    SeriesMeeting = seriesMeeting,
                    AllocatedMeetingGroups = allocatedGroups,
                    SelectedMeetingGroup = selectedMeetingGroup,
                    FundraiserCount = fundraiserCount
                });
            }

            return groups;
        }
        finally
        {
            await db.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Defaults to unprocessed rows not hidden and a cap of 2000 rows.
    /// </summary>
    public async Task<List<MeetingDao.MeetingGroupFundraiserHierarchyRow>> LoadMeetingGroupFundraiserHierarchyRowsAsync(
        string meetingId,
        string organizationId) =>
        await LoadMeetingGroupFundraiserHierarchyRowsAsync(meetingId, organizationId, hideProcessed: false, maxRows: 2000).ConfigureAwait(false);

    /// <summary>
    /// Loads a meeting's groups with donor contact, fundraiser link, member and status, keeps only
    /// rows whose member is in the set returned by the single-argument overload of
    /// GetMemberIds_WithReadAccessAsync, orders them by fundraiser amount from high to low, and
    /// returns at most maxRows.
    /// </summary>
    public async Task<List<MeetingDao.MeetingGroupFundraiserHierarchyRow>> LoadMeetingGroupFundraiserHierarchyRowsAsync(
        string meetingId,
        string organizationId,
        bool hideProcessed,
        int maxRows)
    {

        var db = await _factory.CreateDbContextAsync();
        try
        {

            // The returned member ids are used in the query's Contains test, which is translated
            // into SQL.
            var edit = await GetMemberIds_WithReadAccessAsync(organizationId).ConfigureAwait(false);
            // Donor, fundraiser, member and status are all left joins, so their fields in a result
            // row may be null.
            var rows = await (
                from meetingGroup in db.MeetingGroups
                where meetingGroup.MeetingId == meetingId
                join iDonor in db.Contacts
                    on meetingGroup.ContactId equals iDonor.ContactId
                    into donorJoin
                from donor in donorJoin.DefaultIfEmpty()
                join fundraiser in db.MeetingGroupFundraisers
                    on meetingGroup.MeetingGroupId equals fundraiser.MeetingGroupId into fundraiserJoin
                from row in fundraiserJoin.DefaultIfEmpty()
                join member in db.Members on row != null ? row.MemberId : (string?)null equals member.MemberId into memberJoin
                from member in memberJoin.DefaultIfEmpty()
                join contact in db.Members on row != null && member != null ? member.ContactId : (string?)null equals contact.ContactId into contactJoin
                from contact in contactJoin.DefaultIfEmpty()
                join status in db.FundraiserStatus on row != null ? row.FundraiserStatusId : (string?)null equals status.FundraiserStatusId into statusJoin
                from status in statusJoin.DefaultIfEmpty()
                where edit.Contains(row != null ? row.MemberId : member.MemberId)
                select new MeetingDao.MeetingGroupFundraiserHierarchyRow
                {
                    donor = donor,
                    meetingGroup = meetingGroup,
                    fundraiser = row,
                    member = member,
                    fundraiserStatus = status
                })
                .OrderByDescending(item => item.fundraiser.Amount)
                .Take(maxRows)
                .ToListAsync().ConfigureAwait(false);

            // get most representitive time.
            var representativeDatesById = await GetDonationRepresentativeDatesAsync(rows.Select(item => item.meetingGroup.MeetingGroupId));

            // Each row's group time is replaced by its representative donation date when one
            // exists and differs. This happens in memory only; nothing is saved here.
            foreach (var row in rows)
            {
                if (!representativeDatesById.TryGetValue(row.meetingGroup.MeetingGroupId, out var representativeDate))
                    continue;

                if (string.Equals(row.meetingGroup.TimeOfEvent, representativeDate, StringComparison.Ordinal))
                    continue;

                row.meetingGroup.TimeOfEvent = representativeDate;
            }

            return rows;
        }
        finally
        {
            await db.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sets the Status text of every fundraiser linked to any group of the meeting to the given
    /// value, "Expired" by default, then saves. A meeting with no linked fundraisers returns before
    /// anything is written, and no change notification is raised.
    /// </summary>
    public async Task ExpireMeetingRelatedStatusAsync(string meetingId, string status = "Expired")
    {
        var db = await _factory.CreateDbContextAsync();
        try
        {
            var meetingGroups = await db.MeetingGroups
                .Where(mg => mg.MeetingId == meetingId)
                .Select(mg => mg.MeetingGroupId)
                .ToListAsync().ConfigureAwait(false);

            // Group ids are matched through a Contains list, so all fundraiser ids come back in
            // one query.
            var fundraiserIds = await db.MeetingGroupFundraisers
                .Where(mgf => meetingGroups.Contains(mgf.MeetingGroupId))
                .Select(mgf => mgf.FundraiserId)
                .ToListAsync().ConfigureAwait(false);
            if (fundraiserIds.Count == 0)
            {
                return;
            }

            var rows = await db.Fundraisers
                .Where(f => fundraiserIds.Contains(f.FundraiserId))
                .ToListAsync().ConfigureAwait(false);
            if (rows.Count == 0)
            {
                return;
            }

            foreach (var row in rows)
            {
                row.Status = status;
            }

            await db.SaveChangesAsync().ConfigureAwait(false);
        }
        finally
        {
            await db.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Marks as "Expired" every fundraiser in the organization that is linked, through a meeting
    /// group, to a meeting whose time has passed, and returns how many it marked. A blank
    /// organization id returns 0.
    /// </summary>
    public async Task<int> ReleaseExpiredMeetingFundraisersAsync(string organizationId)
    {
        var db = await _factory.CreateDbContextAsync();
        try
        {
            var orgId = (organizationId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(orgId))
            {
                return 0;
            }

            // Event times are compared with the local clock, not UTC.
            var now = DateTime.Now;
            var candidateRows = await (
                from fundraiser in db.Fundraisers
                join meetingGroupFundraiser in db.MeetingGroupFundraisers
                    on fundraiser.FundraiserId equals meetingGroupFundraiser.FundraiserId
                join meetingGroup in db.MeetingGroups
                    on meetingGroupFundraiser.MeetingGroupId equals meetingGroup.MeetingGroupId
                join meeting in db.Meetings
                    on meetingGroup.MeetingId equals meeting.MeetingId
                where meeting.OrganizationId == orgId
                select new { fundraiser, meeting.TimeOfEvent })
                .ToListAsync().ConfigureAwait(false);

            // Times are parsed in memory with the current culture, and a time that does not parse
            // never counts as expired. Distinct removes repeats when one fundraiser is linked to
            // several groups, because a tracked query returns one instance per row. Fundraisers
            // already marked "Expired" are set and counted again.
            var expiredRows = candidateRows
                .Where(item => DateTime.TryParse(item.TimeOfEvent, out var eventDate) && eventDate < now)
                .Select(item => item.fundraiser)
                .Distinct()
                .ToList();

            if (expiredRows.Count == 0)
            {
                return 0;
            }

            foreach (var row in expiredRows)
            {
                row.Status = "Expired";
            }

            await db.SaveChangesAsync().ConfigureAwait(false);
            return expiredRows.Count;
        }
        finally
        {
            await db.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Looks up a meeting by id, ignoring case, and returns the time of its template meeting
    /// together with its own TimeEventLastCreated. A blank id returns null, and an id that matches
    /// no meeting throws KeyNotFoundException.
    /// </summary>
    public async Task<MeetingDao.MeetingRelatedScheduleReference?> GetMeetingRelatedScheduleReferenceAsync(string? meetingId)
    {

        if (string.IsNullOrWhiteSpace(meetingId))
        {
            return null;
        }

        // Both sides are lowered in the query, so the id match ignores case.
        var meetingIdValue = meetingId.Trim().ToLowerInvariant();
        var db = await _factory.CreateDbContextAsync();
        try
        {
            var meetings = await db.Meetings
                .Where(m => m.MeetingId != null && m.MeetingId.ToLower().Equals(meetingIdValue))
                .ToListAsync().ConfigureAwait(false);
            var seriesMeeting = meetings.FirstOrDefault();
            if (seriesMeeting == null)
            {
                throw new KeyNotFoundException();
            }

            // A template id that matches no meeting gives a null first time; that is not an error.
            var firstTemplate = await db.Meetings
                .Where(item => item.MeetingId != null && item.MeetingId.ToLower().Equals(seriesMeeting.TimeTemplateId.ToLower()))
                .Select(m => m.TimeOfEvent)
                .FirstOrDefaultAsync().ConfigureAwait(false);

            return new MeetingDao.MeetingRelatedScheduleReference(
                firstTemplate,
                seriesMeeting.TimeEventLastCreated);
        }
        finally
        {
            await db.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Writes a new first-event time and last-created time onto the series meeting of the given
    /// meeting. If that update does not succeed, the same change is handed to the sync service's
    /// queue instead. Blank arguments, or a meeting without both template and series meetings,
    /// return without writing anything.
    /// </summary>
    public async Task EnqueueMeetingRelatedScheduleReferenceAsync(string meetingId, string firstEventDate, string lastCreatedDate)
    {

        if (string.IsNullOrWhiteSpace(meetingId) || string.IsNullOrWhiteSpace(firstEventDate) || string.IsNullOrWhiteSpace(lastCreatedDate))
        {
            return;
        }

        var db = await _factory.CreateDbContextAsync();
        try
        {
            // Both joins are inner joins, so the template meeting and the series meeting must both
            // exist for a row to be found.
            var seriesMeeting = await (
                from meeting in db.Meetings
                where meeting.MeetingId == meetingId
                join ew_template_meeting in db.Meetings
                    on meeting.TimeTemplateId equals ew_template_meeting.MeetingId
                join ew_series_meeting in db.Meetings
                    on meeting.SeriesId equals ew_series_meeting.MeetingId
                select ew_series_meeting)
                .FirstOrDefaultAsync().ConfigureAwait(false);

            if (seriesMeeting == null)
            {
                return;
            }

            var acting = GetActingMemberIdForAuditAsync();
            var normalizedDate = firstEventDate.Trim();
            var normalizedLastCreatedDate = lastCreatedDate.Trim();
            // Arguments passed as null are fields this call is not asked to set; only the two time
            // fields and the actor are given values.
            var result = await UpdateMeetingFieldsAsync(
                    seriesMeeting.MeetingId,
                    funds: null,
                    said: null,
                    scriptureSaid: null,
                    timeOfEvent: normalizedDate,
                    topOfSpecial: null,
                    timeEventFinalizedAt: null,
                    countOfGroups: null,
                    timeEventLastCreated: normalizedLastCreatedDate,
                    actingMemberId: acting).ConfigureAwait(false);

            // A successful direct update ends the call, so nothing is queued.
            if (result.Success)
            {
                return;
            }

            var sync = GetSyncService();
            // The queued object carries the series meeting id, both times, the entity type and a
            // UTC creation time, and is tagged "Meetings" with the acting member.
            await sync.EnqueueChangeAsync(new
            {
                MeetingId = seriesMeeting.MeetingId,
                TimeOfEvent = normalizedDate,
                TimeEventLastCreated = normalizedLastCreatedDate,
                entityType = "Meetings",
                CreatedDate = DateTime.UtcNow
            }, "Meetings", seriesMeeting.MeetingId, acting,
            reason: "Enqueued for replay").ConfigureAwait(false);
            
        }
        finally
        {
            await db.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Deletes a meeting's fundraiser links and the meeting row after an access check, logging each
    /// deletion before its row is removed. Without access it returns false and changes nothing.
    /// Only two tables are written here: MeetingGroupFundraisers and Meetings.
    /// </summary>
    public async Task<bool> DeleteMeetingRelatedInventoryAsync(string meetingId)
    {
        var db = await _factory.CreateDbContextAsync();
        try
        {
            if (!await HasAccessToMeetingIdAsync(meetingId).ConfigureAwait(false))
            {
                return false;
            }

            var actingMemberId = GetActingMemberIdForAuditAsync();
            var meeting = await db.Meetings
                .FirstOrDefaultAsync(x => x.MeetingId == meetingId)
                .ConfigureAwait(false);
            var groups = await db.MeetingGroups
                .Where(x => x.MeetingId == meetingId)
                .ToListAsync().ConfigureAwait(false);

            foreach (var group in groups)
            {
                var groupId = group.MeetingGroupId;

                var fundraisers = await db.MeetingGroupFundraisers
                    .Where(x => x.MeetingGroupId == groupId)
                    .ToListAsync().ConfigureAwait(false);
                foreach (var row in fundraisers)
                {
                    // Each link is logged, along with its reference from the group, while the row
                    // still exists, so the audit keeps its last state.
                    await LogChangeAsync("MeetingGroupFundraisers", row.MeetingGroupFundraiserId, "Delete", null, row, actingMemberId);
                    await LogDeleteForeignKeyReferenceAsync(
                        db,
                        sourceEntityType: "MeetingGroup",
                        sourceEntityId: group.MeetingGroupId,
                        targetEntityType: "MeetingGroupFundraisers",
                        targetEntityId: row.MeetingGroupFundraiserId,
                        actingMemberId: actingMemberId,
                        relationship: "FundraisersInGroup").ConfigureAwait(false);
                }

                // The bulk delete runs at once in the database, outside the change tracker and
                // SaveChangesAsync.
                await db.MeetingGroupFundraisers
                    .Where(x => x.MeetingGroupId == groupId)
                    .ExecuteDeleteAsync().ConfigureAwait(false);
            }

            if (meeting != null)
            {
                await LogChangeAsync("Meetings", meeting.MeetingId, "Delete", null, meeting, actingMemberId);
            }

            // Runs even when the meeting was not found, which deletes nothing, and true is still
            // returned.
            await db.Meetings
                .Where(x => x.MeetingId == meetingId)
                .ExecuteDeleteAsync().ConfigureAwait(false);

            DatabaseChangeNotifier.Raise();
            return true;
        }
        finally
        {
            await db.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Moves a membership to a new status by deleting all its service rows. For the confirmed
    /// status it then adds one confirmed service row and sends a one-time access notification on
    /// first confirmation. For any other status it adds the roles tied to that status. Returns
    /// false when the membership, the status or a confirmed status row is missing.
    /// </summary>
    public async Task<bool> SetOrganizationMemberServiceForCleanupAsync(
        string organization_memberId,
        string serviceId)
    {
        var db = await _factory.CreateDbContextAsync();
        try
        {
            var memberHasOrganization = await db.OrganizationMembers
                .AnyAsync(organizationMember => organizationMember.OrganizationMemberId == organization_memberId).ConfigureAwait(false);
            var statusExists = await db.OrganizationMemberStatuses
                .AnyAsync(status => status.OrganizationMemberStatusId == serviceId).ConfigureAwait(false);

            // When several statuses are marked Confirmed, the lowest id in sort order is used.
            var confirmedStatus = await db.OrganizationMemberStatuses
                .Where(item => item.Status == OrganizationMembershipStatus.Confirmed)
                .Select(item => item.OrganizationMemberStatusId)
                .OrderBy(item => item)
                .FirstOrDefaultAsync().ConfigureAwait(false);

            // Without a confirmed status the method stops before the membership and status checks
            // below.
            if (string.IsNullOrEmpty(confirmedStatus))
            {
                System.Diagnostics.Debug.WriteLine("No OrganizationMemberStatus row found for ServiceId.");
                return false;
            }

            if (!memberHasOrganization || !statusExists)
            {
                return false;
            }

            var actingMemberId = GetActingMemberIdForAuditAsync();

            var existingMemberships = await db.OrganizationMemberServices
                .Where(item => item.OrganizationMemberId == organization_memberId)
                .ToListAsync().ConfigureAwait(false);

            var existingConfirmedMembership = existingMemberships
                .FirstOrDefault(item => item.OrganizationMemberStatusId == confirmedStatus);

            var hadConfirmedBefore = existingConfirmedMembership is not null;

            // Old service rows are read first, then bulk-deleted at once, so the loop below can
            // still log each one.
            await db.OrganizationMemberServices
                .Where(item => item.OrganizationMemberId == organization_memberId)
                .ExecuteDeleteAsync().ConfigureAwait(false);


            foreach (var membership in existingMemberships)
            {
                // Removing a confirmed row is logged as "Deactivate"; any other removal as
                // "Delete".
                var action = string.Equals(membership.OrganizationMemberStatusId, confirmedStatus, StringComparison.Ordinal)
                    ? "Deactivate"
                    : "Delete";
                await LogChangeAsync("OrganizationMemberServices", membership.OrganizationMemberServiceId, action, null, membership, actingMemberId);
                await LogDeleteForeignKeyReferenceAsync(
                    db,
                    sourceEntityType: "OrganizationMember",
                    sourceEntityId: membership.OrganizationMemberId,
                    targetEntityType: "OrganizationMemberServices",
                    targetEntityId: membership.OrganizationMemberServiceId,
                    actingMemberId: actingMemberId,
                    relationship: "ServiceAssignments",
                    reason: $"Status transition to {serviceId}.").ConfigureAwait(false);
            }

            if (serviceId == confirmedStatus)
            {
                // The notification goes out only when no confirmed row existed before this call.
                if (!hadConfirmedBefore)
                {
                    await NotificationDao.InsertNotificationAsync(
                        NotificationType.OrganizationAccess,
                        organization_memberId,
                        onceForMember: true).ConfigureAwait(false);
                }

                var confirmServiceEntity = new OrganizationMemberServiceEntity
                {
                    OrganizationMemberId = organization_memberId,
                    OrganizationMemberStatusId = confirmedStatus
                };
                db.OrganizationMemberServices.Add(confirmServiceEntity);
                // Saved before logging, so the log entry carries the key stored for the new row.
                await db.SaveChangesAsync().ConfigureAwait(false);
                await LogChangeAsync(
                    "OrganizationMemberServices",
                    confirmServiceEntity.OrganizationMemberServiceId,
                    "Assign",
                    before: null,
                    after: confirmServiceEntity,
                    actingMemberId: actingMemberId).ConfigureAwait(false);
                return true;
            }

            var insertedRows = 0;

            // For a status other than confirmed, no service row is added back; only the status's
            // roles are inserted.
            foreach (var role in await GetOrganizationMembershipRolesByStatusIdAsync(serviceId).ConfigureAwait(false))
            {
                var organizationRoleEntity = new position__roleEntity
                {
                    OrganizationMemberId = organization_memberId,
                    RoleId = role,
                };
                db.Position_Role.Add(organizationRoleEntity);
                // Each save writes one role link, so insertedRows counts the roles: three roles
                // give 3 and true, while no roles give false even though the old service rows are
                // already gone.
                insertedRows += await db.SaveChangesAsync().ConfigureAwait(false);
                await LogChangeAsync(
                    "Position_Role",
                    $"{organizationRoleEntity.OrganizationMemberId}:{organizationRoleEntity.RoleId}",
                    "Assign",
                    before: null,
                    after: organizationRoleEntity,
                    actingMemberId: actingMemberId).ConfigureAwait(false);
            }

            return insertedRows > 0;
        }
        finally
        {
            await db.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Replaces <paramref name="previousRoleId"/> with <paramref name="targetRole"/> in the global role links,
    /// the organization member roles and the organization member body types, then runs the non-admin role cleanup.
    /// </summary>
    /// <param name="organizationScopeIdForNonGlobalMemberRoles">
    /// Organization passed to the non-admin role cleanup.
    /// </param>
    /// <param name="avoidOrganizationAccessRoleIds">
    /// Optional list of role ids passed to the non-admin role cleanup.
    /// </param>
    public async Task<bool> EnforceRolesRemovedFromGlobalAssignmentsAsync(
        string previousRoleId,
        string targetRole,
        string? organizationScopeIdForNonGlobalMemberRoles = null,
        IEnumerable<string>? avoidOrganizationAccessRoleIds = null)
    {
        var db = await _factory.CreateDbContextAsync();
        try
        {
            // Both role ids are trimmed; a blank id returns false before anything changes.
            var previousOld = (previousRoleId ?? string.Empty).Trim();
            var newRole = (targetRole ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(previousOld) || string.IsNullOrWhiteSpace(newRole))
                return false;
            // Replacing a role with itself, ignoring case, counts as success and changes nothing.
            if (string.Equals(previousOld, newRole, StringComparison.OrdinalIgnoreCase))
                return true;

            var actorForTargetScope = GetActingMemberIdForAuditAsync().Trim();
            // Loads every global link that holds either the previous role or the new one.
            var globalLinks = await db.GlobalMemberRolesEntity
                .Where(item => item.RoleId != null && (item.RoleId == previousOld || item.RoleId == newRole))
                .ToListAsync().ConfigureAwait(false);
            // When no global link holds the previous role, the organization role and body type
            // rewrites below still run.

            var globalPerMember = globalLinks.GroupBy(l => l.MemberId);
            // Members that already hold the new role globally. The loop skips them, so their
            // previous-role links stay, and the set is passed to the cleanup below.
            var affectedMemberIds = globalPerMember
                .Where(b => b.Any(x => string.Equals(x.RoleId, newRole, StringComparison.OrdinalIgnoreCase)))
                .Select(b => b.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            foreach (var memberBucket in globalPerMember)
            {
                if (affectedMemberIds.Contains(memberBucket.Key))
                    continue;
                if (!memberBucket.Any(x => string.Equals(x.RoleId, previousOld, StringComparison.OrdinalIgnoreCase)))
                    continue;
                var memberKey = memberBucket.Key;

                // The new global link is skipped when the target role is already held through a
                // Position_Role row or through a member body type.
                var hasTargetInOrgMember = await db.Position_Role
                    .AsNoTracking()
                    .AnyAsync(row => row.OrganizationMemberId == memberKey && row.RoleId == newRole).ConfigureAwait(false);

                if (!hasTargetInOrgMember
                    && !await MemberHasOrganizationMemberBodyTypeRoleAsync(db, memberKey, newRole).ConfigureAwait(false))
                {
                    db.GlobalMemberRolesEntity.Add(new global_roleEntity
                    {
                        MemberId = memberKey,
                        RoleId = newRole
                    });
                }

                // The previous-role links are removed only for members the loop did not skip.
                foreach (var stale in memberBucket.Where(x => string.Equals(x.RoleId, previousOld, StringComparison.OrdinalIgnoreCase)))
                    db.GlobalMemberRolesEntity.Remove(stale);
            }

            const string sqlOrgMemberRoles = """
                UPDATE position__role
                SET RoleId = {0}
                WHERE RoleId = {1}
                """;
            // The {0} and {1} placeholders become database parameters, here the new role id and
            // the previous one. The statement runs at once, before the tracked global changes are
            // saved.
            await db.Database.ExecuteSqlRawAsync(sqlOrgMemberRoles, new object[] { newRole, previousOld }).ConfigureAwait(false);

            const string sqlMemberBodyTypes = """
                UPDATE OrganizationMemberBodyTypes
                SET RoleId = {0}
                WHERE RoleId = {1}
                """;
            await db.Database.ExecuteSqlRawAsync(sqlMemberBodyTypes, new object[] { newRole, previousOld }).ConfigureAwait(false);

            // Saves the global link changes made in the loop, if there are any.
            if (db.ChangeTracker.HasChanges())
                await db.SaveChangesAsync().ConfigureAwait(false);

            // A failure in the cleanup is logged but does not change the result, so true is still
            // returned and listeners are still told.
            try
            {
                await EnsureNonAdminMembersHaveRoleCleanupAsync(
                    previousOld,
                    newRole,
                    affectedMemberIds,
                    organizationScopeIdForNonGlobalMemberRoles,
                    actorForTargetScope,
                    avoidOrganizationAccessRoleIds).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await _log.ErrorAsync("EnforceRolesRemovedFromGlobal: non-admin role cleanup failed.", ex, memberId: null, organizationId: null, sourcePage: "DatabaseContext").ConfigureAwait(false);
            }

            DatabaseChangeNotifier.Raise();
            return true;
        }
        catch (Exception ex)
        {
            // Any other failure returns false. Role rewrites already run by ExecuteSqlRawAsync
            // stay applied.
            System.Diagnostics.Debug.WriteLine($"EnforceRolesRemovedFromGlobalAssignmentsAsync failed: {ex.Message}");
            return false;
        }
        finally
        {
            await db.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Gives a member the named organization role and returns the membership id it was attached to,
    /// or an empty string when the member, the organization or the role name is missing. The role
    /// is created only when createRoleIfMissing is set, and a membership is created when the member
    /// has none in the organization. Member role updates are applied whether the link is new or
    /// already existed.
    /// </summary>
    public async Task<string> AddOrganizationAdministratorRoleForCleanupAsync(
        string memberId,
        string organizationId,
        string roleName,
        bool createRoleIfMissing = false)
    {
        var db = await _factory.CreateDbContextAsync();
        try
        {
            if (string.IsNullOrWhiteSpace(memberId) || string.IsNullOrWhiteSpace(organizationId))
                return string.Empty;

            var normalizedRoleName = (roleName ?? string.Empty).Trim();
            if (normalizedRoleName.Length == 0)
                return string.Empty;

            var memberExists = await db.Members.AsNoTracking().AnyAsync(item => item.MemberId == memberId).ConfigureAwait(false);
            var organizationExists = await db.Organizations.AsNoTracking().AnyAsync(item => item.OrganizationId == organizationId).ConfigureAwait(false);
            if (!memberExists || !organizationExists)
                return string.Empty;

            // The name must match exactly in the organization, after the argument is trimmed.
            var role = await db.Roles
                .FirstOrDefaultAsync(item => item.OrganizationId == organizationId && item.Name == normalizedRoleName).ConfigureAwait(false);
            if (role == null)
            {
                if (!createRoleIfMissing)
                    return string.Empty;

                var now = DateTime.UtcNow;
                role = new RoleEntity
                {
                    OrganizationId = organizationId,
                    Name = normalizedRoleName,
                    Description = "Organization administrator role.",
                    Active = true,
                    CreateDateTime = now,
                    CreateAuthor = GetActingMemberIdForAuditAsync()
                };
                db.Roles.Add(role);
                // Saved at once, so the new role's id is available for the link below.
                await db.SaveChangesAsync().ConfigureAwait(false);
            }

            var existingMemberships = await db.OrganizationMembers
                .Where(item => item.MemberId == memberId && item.OrganizationId == organizationId)
                .ToListAsync().ConfigureAwait(false);

            // The first non-blank id wins when the member has several memberships in the
            // organization.
            var organizationMemberId = existingMemberships
                .Select(item => item.OrganizationMemberId)
                .FirstOrDefault(item => !string.IsNullOrWhiteSpace(item));

            if (string.IsNullOrWhiteSpace(organizationMemberId))
            {
                // A new membership gets a hyphenated GUID and a UTC join date in "yyyy-MM-dd"
                // form. It is only added here and is written by the save that follows the role
                // link.
                organizationMemberId = Guid.NewGuid().ToString("D");
                var organizationMemberEntity = new organization_memberEntity
                {
                    OrganizationMemberId = organizationMemberId,
                    MemberId = memberId,
                    OrganizationId = organizationId,
                    JoinDate = DateTime.UtcNow.ToString("yyyy-MM-dd")
                };
                db.OrganizationMembers.Add(organizationMemberEntity);
                await LogChangeAsync(
                    "OrganizationMember",
                    organizationMemberEntity.OrganizationMemberId,
                    "Assign",
                    before: null,
                    after: organizationMemberEntity,
                    actingMemberId: GetActingMemberIdForAuditAsync()).ConfigureAwait(false);
            }

            // For a membership created just above, nothing is saved yet, so no link is found and
            // the insert path runs.
            var existingRole = await db.Position_Role
                .FirstOrDefaultAsync(item => item.OrganizationMemberId == organizationMemberId && item.RoleId == role.RoleId).ConfigureAwait(false);
            if (existingRole != null)
            {
                await ApplyMemberRoleUpdatesAsync(memberId, organizationId).ConfigureAwait(false);
                return organizationMemberId;
            }

            var entity = new position__roleEntity
            {
                OrganizationMemberId = organizationMemberId,
                RoleId = role.RoleId
            };
            db.Position_Role.Add(entity);
            // This save writes the new role link, together with any membership added above.
            await db.SaveChangesAsync().ConfigureAwait(false);
            await LogChangeAsync(entity.GetType().Name, $"{entity.OrganizationMemberId}:{entity.RoleId}", "Assign", null, entity, GetActingMemberIdForAuditAsync()).ConfigureAwait(false);
            await ApplyMemberRoleUpdatesAsync(memberId, organizationId).ConfigureAwait(false);
            return organizationMemberId;
        }
        finally
        {
            await db.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Finds fundraisers that share donor contact, member, status and meeting group, keeps one from
    /// each such set and deletes the rest along with their group links. Returns how many were
    /// deleted. The Debug output only reports counts and decisions; it does not affect what is
    /// deleted.
    /// </summary>
    public async Task<int> DeleteDuplicateFundraisersAsync()
    {
        var db = await _factory.CreateDbContextAsync();
        try
        {
            var allFundraisers = await db.Fundraisers.AsNoTracking().ToListAsync().ConfigureAwait(false);
            Debug.WriteLine($"Total fundraisers in database: {allFundraisers.Count}");

            // Builds one key per fundraiser as contact:member:status:meeting for the diagnostic
            // counts. Left joins make the contact part empty when no group is linked.
            var fundraisersWithKeys = await (
                from fundraiser in db.Fundraisers
                join meetingGroupFundraiser in db.MeetingGroupFundraisers
                    on fundraiser.FundraiserId equals meetingGroupFundraiser.FundraiserId
                into meetingGroupJoin
                from meetingGroupFundraiser in meetingGroupJoin.DefaultIfEmpty()
                join meetingGroup in db.MeetingGroups
                    on (meetingGroupFundraiser != null ? (string?)meetingGroupFundraiser!.MeetingGroupId : null!) equals meetingGroup.MeetingGroupId
                into donorJoin
                from meetingGroup in donorJoin.DefaultIfEmpty()
                select (meetingGroup != null ? meetingGroup.ContactId : string.Empty) + ":" + fundraiser.MemberId + ":" + fundraiser.FundraiserStatusId + ":" + fundraiser.MeetingId
                ).ToListAsync().ConfigureAwait(false);

            Debug.WriteLine($"Fundraiser grouped by: Donor+Member+Status+Meeting pattern");
            foreach (var key in fundraisersWithKeys.Distinct())
            {
                // Counting every key against the full list costs time in proportion to the square
                // of the number of rows, but it only feeds the Debug output.
                var count = fundraisersWithKeys.Count(k => k == key);
                if (count > 1)
                {
                    Debug.WriteLine($"  {key}: {count} records");
                }
            }

            // Find duplicate fundraisers grouped by Donor + Member + Status + Meeting
            var duplicateGroups = await (
                from fundraiser in db.Fundraisers
                join meetingGroupFundraiser in db.MeetingGroupFundraisers
                    on fundraiser.FundraiserId equals meetingGroupFundraiser.FundraiserId
                into meetingGroupJoin
                from meetingGroupFundraiser in meetingGroupJoin.DefaultIfEmpty()
                join meetingGroup in db.MeetingGroups
                    on (meetingGroupFundraiser != null ? (string?)meetingGroupFundraiser!.MeetingGroupId : null!) equals meetingGroup.MeetingGroupId
                into donorJoin
                from meetingGroup in donorJoin.DefaultIfEmpty()
                group fundraiser by new { DonorId = meetingGroup != null ? meetingGroup.ContactId : string.Empty, fundraiser.MemberId, fundraiser.FundraiserStatusId, MeetingId = meetingGroupFundraiser != null ? meetingGroupFundraiser.MeetingGroupId : null } into g
                where g.Count() > 1
                select new List<FundraiserDao.FundraiserEntity>(g)
            ).ToListAsync().ConfigureAwait(false);

            Debug.WriteLine($"Found {duplicateGroups.Count} duplicate groups");

            var fundraisersToDelete = new List<FundraiserDao.FundraiserEntity>();
            var duplicateFundraisersToDelete = new List<string>();
            int deletedCount = 0;

            foreach (var group in duplicateGroups)
            {
                // Rows with status id "0" sort first, then by FundraiserId. For ids "b" (status
                // "0"), "a" (status "2") and "c" (status "0") the order is b, c, a, so b is kept
                // and c and a are deleted.
                var sortedFundraisers = group.OrderBy(f => f.FundraiserStatusId == "0" ? 0 : 1).ThenBy(f => f.FundraiserId).ToList();
                var keepFundraiser = sortedFundraisers.First();
                var duplicatesToDelete = sortedFundraisers.Skip(1).ToList();
                Debug.WriteLine($"  Donor: {keepFundraiser.Donor}, Member: {keepFundraiser.MemberId}, Type: {keepFundraiser.DonationTypeId}, Meeting: {keepFundraiser.MeetingId}");
                Debug.WriteLine($"    Keeping: {keepFundraiser.FundraiserId} (Status: {keepFundraiser.FundraiserStatusId})");
                Debug.WriteLine($"    Deleting: {string.Join(", ", duplicatesToDelete.Select(f => $"{f.FundraiserId} (Status: {f.FundraiserStatusId})"))}");
                fundraisersToDelete.AddRange(duplicatesToDelete);
                duplicateFundraisersToDelete.AddRange(duplicatesToDelete.Select(f => f.FundraiserId));
                deletedCount += duplicatesToDelete.Count;
            }

            if (fundraisersToDelete.Count > 0)
            {
                // The grouped fundraisers come from a tracked query, so Remove marks them for
                // deletion and the save removes them.
                foreach (var fundraiser in fundraisersToDelete)
                {
                    db.Fundraisers.Remove(fundraiser);
                }

                await db.SaveChangesAsync().ConfigureAwait(false);
                Debug.WriteLine($"Deleted {deletedCount} duplicate fundraisers from database");
            }

            if (duplicateFundraisersToDelete.Count > 0)
            {
                // Links to the deleted fundraisers are bulk-deleted afterwards, in the database at
                // once.
                await db.MeetingGroupFundraisers
                    .Where(item => duplicateFundraisersToDelete.Contains(item.FundraiserId))
                    .ExecuteDeleteAsync().ConfigureAwait(false);
            }

            return deletedCount;
        }
        finally
        {
            await db.DisposeAsync().ConfigureAwait(false);
        }
    }
}
