/*
 * Data-access methods on the partial DatabaseContext for maintenance tasks, bylaws documents and
 * meeting minutes. Each method creates its own short-lived DbContext from _factory, runs one query
 * or one SaveChangesAsync, and disposes the context, so no tracked state carries over between
 * calls. Maintenance tasks can be filtered, upserted and deleted, and their member assignments can
 * be replaced. Bylaws are stored as placeholder meeting rows. Minutes templates keep at most one
 * active template per organization and group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Threading.Tasks;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using System.Text.Json;

namespace CharitySync.Data;

public partial class DatabaseContext : IAsyncDisposable
{
    public async Task<List<MaintenanceTaskEntity>> GetMaintenanceTasksAsync(
        string organizationId,
        string? groupId,
        DateTime? from,
        DateTime? to,
        MaintenanceTaskStatus? status,
        string? quickSearch)
    {
        using var db = await _factory.CreateDbContextAsync();

        IQueryable<MaintenanceTaskEntity> query = db.MaintenanceTasks.AsQueryable();

        // An empty organizationId is rejected, so results never span organizations.
        ArgumentException.ThrowIfNullOrWhiteSpace(organizationId);
        if (!string.IsNullOrWhiteSpace(organizationId))
        {
            query = query.Where(x => x.OrganizationId == organizationId);
        }

        // Each optional filter narrows the query only when it is supplied, so passing all nulls
        // returns every task in the organization.
        if (!string.IsNullOrWhiteSpace(groupId))
        {
            query = query.Where(x => x.GroupId == groupId);
        }

        if (from.HasValue)
        {
            query = query.Where(x => x.Created >= from.Value);
        }

        // Both date bounds are inclusive on Created. A to value at midnight excludes tasks created
        // later that same day.
        if (to.HasValue)
        {
            query = query.Where(x => x.Created <= to.Value);
        }

        if (status.HasValue)
        {
            query = query.Where(x => x.Status == status.Value);
        }

        // Matches tasks whose number, comments or reason contains the text, so "pump" finds a
        // reason of "Replace pump seal".
        if (!string.IsNullOrWhiteSpace(quickSearch))
        {
            query = query.Where(x =>
                EF.Functions.Like(x.TaskNumber, $"%{quickSearch}%") ||
                EF.Functions.Like(x.Comments, $"%{quickSearch}%") ||
                EF.Functions.Like(x.Reason, $"%{quickSearch}%"));
        }

        // Newest tasks come first.
        return await query.OrderByDescending(x => x.Created).ToListAsync();
    }

    public async Task<string> AddOrUpdateMaintenanceTaskAsync(MaintenanceTaskEntity task)
    {
        using var db = await _factory.CreateDbContextAsync();
        // Upsert keyed on MaintenanceTaskEntityId. For an existing row, SetValues copies the
        // incoming task's scalar values onto the tracked entity, so only changed columns are
        // written.
        var existing = await db.MaintenanceTasks.FirstOrDefaultAsync(x => x.MaintenanceTaskEntityId == task.MaintenanceTaskEntityId);
        if (existing == null)
        {
            db.MaintenanceTasks.Add(task);
        }
        else
        {
            db.Entry(existing).CurrentValues.SetValues(task);
        }

        await db.SaveChangesAsync();
        return task.MaintenanceTaskEntityId;
    }

    /// <summary>
    /// Replaces a task's assignment set. All old rows are removed and the new ones added in a
    /// single save. An empty memberIds clears every assignment, and Distinct prevents duplicate
    /// rows for the same member.
    /// </summary>
    public async Task SetMaintenanceTaskAssignmentsAsync(string taskId, IEnumerable<string> memberIds)
    {
        using var db = await _factory.CreateDbContextAsync();
        var existing = await db.MaintenanceTaskAssignments.Where(x => x.MaintenanceTaskEntityId == taskId).ToListAsync();
        db.MaintenanceTaskAssignments.RemoveRange(existing);
        foreach (var memberId in memberIds.Distinct())
        {
            db.MaintenanceTaskAssignments.Add(new MaintenanceTaskAssignmentEntity
            {
                MaintenanceTaskEntityId = taskId,
                MemberId = memberId
            });
        }

        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Returns false without changes when the task does not exist. Otherwise its assignments are
    /// removed in the same save as the task itself.
    /// </summary>
    public async Task<bool> DeleteMaintenanceTaskAsync(string taskId)
    {
        using var db = await _factory.CreateDbContextAsync();
        var entity = await db.MaintenanceTasks.FirstOrDefaultAsync(x => x.MaintenanceTaskEntityId == taskId);
        if (entity == null)
        {
            return false;
        }

        var assignments = await db.MaintenanceTaskAssignments.Where(x => x.MaintenanceTaskEntityId == taskId).ToListAsync();
        if (assignments.Count > 0)
        {
            db.MaintenanceTaskAssignments.RemoveRange(assignments);
        }

        db.MaintenanceTasks.Remove(entity);
        await db.SaveChangesAsync();
        return true;
    }

    /// <summary>Synthetic meeting id used for the bylaws document (not a real meeting row).</summary>
    public Task<string> EnsureBylawsDocumentAsync(string organizationId) =>
        EnsureBylawsDocumentAsync(organizationId, "__bylaws__");

    /// <summary>
    /// Idempotent. Organization "O1" with group "G1" gives document id "bylaws:O1:G1" and stored
    /// GroupId "__bylaws__:G1". The single-argument overload gives "bylaws:O1" and GroupId
    /// "__bylaws__".
    /// </summary>
    public async Task<string> EnsureBylawsDocumentAsync(string organizationId, string groupId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(organizationId);
        ArgumentException.ThrowIfNullOrWhiteSpace(groupId);

        var scopedGroupId = groupId == "__bylaws__"
            ? groupId
            : "__bylaws__:" + groupId;
        var documentId = groupId == "__bylaws__"
            ? "bylaws:" + organizationId
            : "bylaws:" + organizationId + ":" + groupId;
        await using var db = await _factory.CreateDbContextAsync();
        // IgnoreQueryFilters lets a row hidden by global filters still count as existing, so a
        // second insert with the same MeetingId is avoided.
        var exists = await db.Meetings.IgnoreQueryFilters().AnyAsync(meeting => meeting.MeetingId == documentId);
        if (exists)
            return documentId;

        // UnixEpoch fills the required date, because this row stands for a document, not a dated
        // meeting.
        db.Meetings.Add(new MeetingEntity
        {
            MeetingId = documentId,
            OrganizationId = organizationId,
            GroupId = scopedGroupId,
            MeetingDate = DateTime.UnixEpoch
        });
        await db.SaveChangesAsync();
        return documentId;
    }

    public async Task<List<MeetingMinutesRevisionEntity>> GetMinutesRevisionsAsync(string meetingId)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Revisions come newest first, so the first element is the latest.
        return await db.MeetingMinutesRevisions
            .Where(r => r.MeetingId == meetingId)
            .OrderByDescending(r => r.CreatedUtc)
            .ToListAsync();
    }

    public async Task AddMinutesRevisionAsync(MeetingMinutesRevisionEntity rev)
    {
        await using var db = await _factory.CreateDbContextAsync();
        db.MeetingMinutesRevisions.Add(rev);
        await db.SaveChangesAsync();
    }

    public async Task<MeetingMinutesTemplateEntity?> GetActiveMinutesTemplateAsync(string groupId, string organizationId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(organizationId);
        await using var db = await _factory.CreateDbContextAsync();
        // When several active rows exist for the same organization and group, the most recently
        // created one wins. Null is returned when there is none.
        return await db.MeetingMinutesTemplates
            .Where(t => t.OrganizationId == organizationId
                        && t.IsActive
                        && t.GroupId == groupId)
            .OrderByDescending(t => t.CreatedUtc)
            .FirstOrDefaultAsync();
    }

    /// <summary>Deactivates the active templates for this tenant and scope and adds the given template as the active one.</summary>
    public async Task<bool> SaveMinutesTemplateAsync(MeetingMinutesTemplateEntity template)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(template.OrganizationId);
        await using var db = await _factory.CreateDbContextAsync();
        // Existing active templates are loaded as tracked entities so that setting IsActive to
        // false is persisted. That change and the insert of the new template commit in one
        // SaveChangesAsync. The method returns true whenever no exception is thrown.
        var active = await db.MeetingMinutesTemplates
            .Where(t => t.OrganizationId == template.OrganizationId
                        && t.IsActive
                        && t.GroupId == template.GroupId)
            .ToListAsync();
        foreach (var t in active)
            t.IsActive = false;
        template.IsActive = true;
        db.MeetingMinutesTemplates.Add(template);
        await db.SaveChangesAsync();
        return true;
    }

    public async Task<List<MeetingMinutesTemplateEntity>> GetMinutesTemplatesAsync(string groupId, string organizationId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(organizationId);
        await using var db = await _factory.CreateDbContextAsync();
        var query = db.MeetingMinutesTemplates.Where(t => t.OrganizationId == organizationId);
        // With a group, both the group's own templates and organization-wide templates (null
        // GroupId) are returned, active and inactive alike. A blank groupId returns only
        // organization-wide templates.
        if (!string.IsNullOrWhiteSpace(groupId))
        {
            query = query.Where(t => t.GroupId == groupId || t.GroupId == null);
        }
        else
        {
            query = query.Where(t => t.GroupId == null);
        }

        return await query.OrderByDescending(t => t.CreatedUtc).ToListAsync();
    }

    private sealed record ApplicationAdministratorAssignment(string MemberId, string RoleId);
}
