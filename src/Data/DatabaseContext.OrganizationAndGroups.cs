using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CharitySync.Data;

public partial class DatabaseContext
{
	/// <summary>
	/// Removes a <see cref="OrganizationMembershipEntity"/> and all of its
	/// <see cref="OrganizationMemberRoleEntity"/> rows for the supplied organization/member.
	/// </summary>
	/// <param name="organizationId">Organization identifier.</param>
	/// <param name="memberId">Member identifier.</param>
	/// <returns>
	/// <c>true</c> when a membership row was found and deleted; <c>false</c> when
	/// no membership row was found.
	/// </returns>
	public async Task<bool> RemoveMemberFromOrganizationAsync(string organizationId, string memberId, string? actingMemberId = null)
	{
		if (string.IsNullOrWhiteSpace(organizationId) || string.IsNullOrWhiteSpace(memberId))
		{
			return false;
		}

		await using var db = await _factory.CreateDbContextAsync();

		var membership = await db.OrganizationMemberships.SingleOrDefaultAsync(x =>
				x.OrganizationId == organizationId
				&& x.MemberId == memberId
				&& !x.IsDeleted);

		if (membership is null)
		{
			return false;
		}

		// Runs after the membership is confirmed but before anything is marked for removal. If
		// this check throws, SaveChanges is never reached and nothing is deleted.
		await EnsureOrganizationRemainsManageableAsync(db, organizationId, null, false, memberId, actingMemberId).ConfigureAwait(false);

		// Only roles that are not soft-deleted are collected. All of them are removed in the same
		// SaveChanges as the membership, so a member is never left with roles but no membership.
		var memberRoles = await db.OrganizationMemberRoles
			.Where(x => x.OrganizationMembershipId == membership.OrganizationMembershipId && !x.IsDeleted)
			.ToListAsync();

		db.OrganizationMemberRoles.RemoveRange(memberRoles);
		db.OrganizationMemberships.Remove(membership);

		await db.SaveChangesAsync();
		return true;
	}

	/// <summary>
	/// Marks the membership as live or new but never saves, so the caller must call SaveChanges on
	/// the same context. The returned entity is tracked by that context.
	/// </summary>
	private static async Task<OrganizationMembershipEntity> GetOrCreateMembershipAsync(
		CharitySyncDbContext db,
		string organizationId,
		string memberId,
		OrganizationMembershipStatus status)
	{
		// A live row wins over a soft-deleted one. IgnoreQueryFilters lets both lookups see rows a
		// global filter would hide. SingleOrDefault throws if more than one row matches, so this
		// relies on at most one live row per organization/member pair.
		var existing = await db.OrganizationMemberships
			.IgnoreQueryFilters()
			.SingleOrDefaultAsync(x =>
				x.OrganizationId == organizationId
				&& x.MemberId == memberId
				&& !x.IsDeleted)
			.ConfigureAwait(false);
		if (existing is not null)
		{
			return existing;
		}

		// This second lookup also throws if several soft-deleted rows exist for the pair. A match
		// here is revived in place, so the pair keeps its existing membership id.
		existing = await db.OrganizationMemberships
			.IgnoreQueryFilters()
			.SingleOrDefaultAsync(x =>
				x.OrganizationId == organizationId
				&& x.MemberId == memberId)
			.ConfigureAwait(false);
		if (existing is not null)
		{
			existing.IsDeleted = false;
			existing.DeletedAtUtc = null;
			// A revived row takes the requested status, not the one it had when deleted.
			existing.Status = status;
			return existing;
		}

		var membership = new OrganizationMembershipEntity
		{
			OrganizationId = organizationId,
			MemberId = memberId,
			Status = status
		};
		db.OrganizationMemberships.Add(membership);
		return membership;
	}

	/// <summary>
	/// Removes one explicit organization role from an existing membership.
	/// </summary>
	public async Task<bool> RemoveOrganizationRoleAsync(string organizationId, string memberId, string roleId, string? actingMemberId = null)
	{
		await using var db = await _factory.CreateDbContextAsync();

		var membershipId = await db.OrganizationMemberships
			.Where(x => x.OrganizationId == organizationId && x.MemberId == memberId && !x.IsDeleted)
			.Select(x => x.OrganizationMembershipId)
			.SingleOrDefaultAsync();

		// SingleOrDefaultAsync yields null when no live membership exists, and that is caught
		// here.
		if (string.IsNullOrWhiteSpace(membershipId))
		{
			return false;
		}

		var row = await db.OrganizationMemberRoles
			.FirstOrDefaultAsync(x => x.OrganizationMembershipId == membershipId && x.RoleId == roleId && !x.IsDeleted);

		if (row is null)
		{
			return false;
		}

		// Receives the specific roleId so the check can judge the loss of this one role, not the
		// whole membership. It runs after the row is found, so a missing role returns false
		// without the check.
		await EnsureOrganizationRemainsManageableAsync(db, organizationId, roleId, false, memberId, actingMemberId).ConfigureAwait(false);

		db.OrganizationMemberRoles.Remove(row);
		await db.SaveChangesAsync();
		return true;
	}

	/// <summary>
	/// Gets all groups ordered by <see cref="GroupEntity.GroupName"/> ascending.
	/// </summary>
	/// <returns>
	/// Collection of <see cref="GroupEntity"/> records retrieved from the configured database context.
	/// </returns>
	public async Task<IReadOnlyList<GroupEntity>> GetGroupsAsync()
	{
		await using var db = await _factory.CreateDbContextAsync();
		return await db.Groups
			.AsNoTracking()
			.OrderBy(g => g.GroupName)
			.ToListAsync();
	}

	/// <summary>
	/// Gets all groups for a specific organization ordered by <see cref="GroupEntity.GroupName"/> ascending.
	/// </summary>
	/// <param name="organizationId">The organization identifier to filter by.</param>
	/// <returns>
	/// Collection of <see cref="GroupEntity"/> records for the specified organization.
	/// </returns>
	public async Task<IReadOnlyList<GroupEntity>> GetGroupsForOrganizationAsync_Filtered(string organizationId)
	{
		await using var db = await _factory.CreateDbContextAsync();
		return await db.Groups
			.AsNoTracking()
			.Where(g => g.OrganizationId == organizationId)
			.OrderBy(g => g.GroupName)
			.ToListAsync();
	}

	/// <summary>
	/// Adds a new group.
	/// </summary>
	/// <param name="group">The group entity to add.</param>
	/// <returns>The ID of the newly created group.</returns>
	public async Task<string> AddGroupAsync(GroupEntity group)
	{
		if (group is null)
		{
			return string.Empty;
		}

		group.GroupName = (group.GroupName ?? string.Empty).Trim();
		group.GroupDescription = (group.GroupDescription ?? string.Empty).Trim();
		group.GroupAddress1 = (group.GroupAddress1 ?? string.Empty).Trim();
		group.GroupAddress2 = (group.GroupAddress2 ?? string.Empty).Trim();
		group.GroupCity = (group.GroupCity ?? string.Empty).Trim();
		group.GroupState = (group.GroupState ?? string.Empty).Trim();
		group.GroupZip = (group.GroupZip ?? string.Empty).Trim();

		// The check runs after trimming, so a name of only spaces is rejected. The other fields
		// are still normalized on the caller's object.
		if (string.IsNullOrWhiteSpace(group.GroupName))
		{
			return string.Empty;
		}

		await using var db = await _factory.CreateDbContextAsync();

		// A group without an organization skips both single-flag rules, so several unscoped groups
		// may each carry either flag.
		if (group.IsDefaultForMessaging && !string.IsNullOrWhiteSpace(group.OrganizationId))
		{
			// ExecuteUpdateAsync writes straight to the database before SaveChanges. If the later
			// save fails, the organization is left with no messaging default.
			await db.Groups
				.Where(item => item.OrganizationId == group.OrganizationId && item.IsDefaultForMessaging)
				.ExecuteUpdateAsync(setters => setters.SetProperty(item => item.IsDefaultForMessaging, false));
		}

		if (group.IsPrimaryForAttendance && !string.IsNullOrWhiteSpace(group.OrganizationId))
		{
			// These rows are loaded and tracked, so clearing the attendance primary is saved
			// together with the new group.
			var existingPrimaries = await db.Groups
				.Where(item => item.OrganizationId == group.OrganizationId && item.IsPrimaryForAttendance)
				.ToListAsync();

			foreach (var existing in existingPrimaries)
			{
				existing.IsPrimaryForAttendance = false;
			}
		}

		db.Groups.Add(group);
		await db.SaveChangesAsync();
		return group.GroupId;
	}

	/// <summary>
	/// Updates an existing group.
	/// </summary>
	/// <param name="group">The group entity to update.</param>
	/// <returns>True if the group was updated; false if not found.</returns>
	public async Task<bool> UpdateGroupAsync(GroupEntity group)
	{
		if (group is null || string.IsNullOrWhiteSpace(group.GroupId))
		{
			return false;
		}

		await using var db = await _factory.CreateDbContextAsync();
		var existing = await db.Groups.FirstOrDefaultAsync(g => g.GroupId == group.GroupId);
		if (existing is null)
		{
			return false;
		}

		existing.GroupName = (group.GroupName ?? string.Empty).Trim();
		existing.GroupDescription = (group.GroupDescription ?? string.Empty).Trim();
		existing.GroupAddress1 = (group.GroupAddress1 ?? string.Empty).Trim();
		existing.GroupAddress2 = (group.GroupAddress2 ?? string.Empty).Trim();
		existing.GroupCity = (group.GroupCity ?? string.Empty).Trim();
		existing.GroupState = (group.GroupState ?? string.Empty).Trim();
		existing.GroupZip = (group.GroupZip ?? string.Empty).Trim();

		var targetOrganizationId = string.IsNullOrWhiteSpace(group.OrganizationId) ? existing.OrganizationId : group.OrganizationId;

		if (group.IsDefaultForMessaging && !string.IsNullOrWhiteSpace(targetOrganizationId))
		{
			// The group being edited is excluded, so it does not clear its own flag. Like the
			// insert path, this update is committed immediately.
			await db.Groups
				.Where(item => item.OrganizationId == targetOrganizationId
					&& item.GroupId != group.GroupId
					&& item.IsDefaultForMessaging)
				.ExecuteUpdateAsync(setters => setters.SetProperty(item => item.IsDefaultForMessaging, false));
		}

		if (group.IsPrimaryForAttendance && !string.IsNullOrWhiteSpace(targetOrganizationId))
		{
			var existingPrimaries = await db.Groups
				.Where(item => item.OrganizationId == targetOrganizationId
					&& item.GroupId != group.GroupId
					&& item.IsPrimaryForAttendance)
				.ToListAsync();

			foreach (var primary in existingPrimaries)
			{
				primary.IsPrimaryForAttendance = false;
			}
		}

		// Flags are copied only after other groups have been cleared. Passing false simply unsets
		// this group and promotes no other.
		existing.IsDefaultForMessaging = group.IsDefaultForMessaging;
		existing.IsPrimaryForAttendance = group.IsPrimaryForAttendance;

		// A blank OrganizationId keeps the stored one, so a group cannot be detached from its
		// organization here.
		if (!string.IsNullOrWhiteSpace(group.OrganizationId))
		{
			existing.OrganizationId = group.OrganizationId;
		}

		// Update marks every property as modified, so the whole row is written even if only one
		// field changed.
		db.Groups.Update(existing);
		await db.SaveChangesAsync();
		return true;
	}

	/// <summary>
	/// Deletes a group by ID.
	/// </summary>
	/// <param name="groupId">The group ID to delete.</param>
	/// <returns>True if the group was deleted; false if not found.</returns>
	public async Task<bool> DeleteGroupAsync(string groupId)
	{
		await using var db = await _factory.CreateDbContextAsync();
		var group = await db.Groups.FirstOrDefaultAsync(g => g.GroupId == groupId);
		if (group is null)
		{
			return false;
		}

		db.Groups.Remove(group);
		await db.SaveChangesAsync();
		return true;
	}

	/// <summary>
	/// Gets all group phone number entities ordered by <see cref="GroupPhoneNumberEntity.GroupPhoneNumber"/> ascending.
	/// </summary>
	/// <returns>
	/// Collection of <see cref="GroupPhoneNumberEntity"/> records.
	/// </returns>
	public async Task<IReadOnlyList<GroupPhoneNumberEntity>> GetGroupPhoneNumbersAsync()
	{
		await using var db = await _factory.CreateDbContextAsync();
		return await db.GroupPhoneNumbers
			.AsNoTracking()
			.OrderBy(g => g.GroupPhoneNumber)
			.ToListAsync();
	}

	/// <summary>
	/// Gets all group phone numbers for groups belonging to a specific organization.
	/// </summary>
	/// <param name="organizationId">The organization identifier to filter by.</param>
	/// <returns>
	/// Collection of <see cref="GroupPhoneNumberEntity"/> records for the specified organization.
	/// </returns>
	public async Task<IReadOnlyList<GroupPhoneNumberEntity>> GetGroupPhoneNumbersForOrganizationAsync(string organizationId)
	{
		await using var db = await _factory.CreateDbContextAsync();
		
		// First, get all group IDs for the organization. Include global/default groups
		// (OrganizationId == null) when the current context is the main organization ID.
		var groupIds = await db.Groups
			.AsNoTracking()
			.Where(g => g.OrganizationId == organizationId || (g.OrganizationId == null && organizationId == "01J8Y0Z1A2B3C4D5E6F7G8H9JK"))
			.Select(g => g.GroupId)
			.ToListAsync();

		// If no groups found and this is the main org, fall back to returning all global groups.
		if (groupIds.Count == 0 && organizationId == "01J8Y0Z1A2B3C4D5E6F7G8H9JK")
		{
			// Used only when the main organization has neither its own groups nor any global
			// groups from the first query. In that case this query also returns the same empty
			// set.
			groupIds = await db.Groups
				.AsNoTracking()
				.Where(g => g.OrganizationId == null)
				.Select(g => g.GroupId)
				.ToListAsync();
		}

		// Then, get all group phone numbers for those groups
		return await db.GroupPhoneNumbers
			.AsNoTracking()
			.Where(gpn => groupIds.Contains(gpn.GroupId))
			.OrderBy(gpn => gpn.GroupPhoneNumber)
			.ToListAsync();
	}

	/// <summary>
	/// Gets meeting groups for the current organization context.
	/// </summary>
	/// <param name="organizationId">Organization identifier whose meeting groups should be returned.</param>
	/// <returns>Collection of <see cref="MeetingGroupEntity"/> records.</returns>
	public async Task<IReadOnlyList<MeetingGroupEntity>> GetMeetingGroupsAsync(string? organizationId)
	{
		await using var db = await _factory.CreateDbContextAsync();
		var query = db.MeetingGroups.AsQueryable();
		// A null or blank organization returns meeting groups from every organization.
		if (!string.IsNullOrWhiteSpace(organizationId))
		{
			query = query.Where(g => g.OrganizationId == organizationId);
		}

		return await query.AsNoTracking().OrderBy(g => g.Name).ToListAsync();
	}

	/// <summary>
	/// Adds a new meeting group if it does not already exist (case-insensitive match on name).
	/// </summary>
	/// <param name="name">Group name to add.</param>
	/// <returns>The GroupId of the added or existing group, or string.Empty if name is null/empty.</returns>
	public async Task<string> AddMeetingGroupAsync(string name)
	{
		// The name is trimmed before both the lookup and the insert, so padded input matches an
		// existing name.
		name = (name ?? string.Empty).Trim();
		if (string.IsNullOrWhiteSpace(name))
		{
			return string.Empty;
		}

		await using var db = await _factory.CreateDbContextAsync();
		// Matching ignores case by lowering both sides, so "Choir" and "choir" resolve to the same
		// group. This overload ignores OrganizationId and can return a group owned by any
		// organization.
		var existing = await db.MeetingGroups
			.AsNoTracking()
			.FirstOrDefaultAsync(g => g.Name.ToLower() == name.ToLower());
		if (existing is not null)
		{
			return existing.GroupId;
		}

		var entity = new MeetingGroupEntity { Name = name };
		db.MeetingGroups.Add(entity);
		await db.SaveChangesAsync();
		return entity.GroupId;
	}

	/// <summary>
	/// Adds a new organization-scoped meeting group if it does not already exist.
	/// </summary>
	/// <param name="name">Group name to add.</param>
	/// <param name="organizationId">Organization identifier that owns the group.</param>
	/// <returns>The GroupId of the added or existing group, or string.Empty if validation fails.</returns>
	public async Task<string> AddMeetingGroupAsync(string name, string organizationId)
	{
		name = (name ?? string.Empty).Trim();
		if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(organizationId))
		{
			return string.Empty;
		}

		await using var db = await _factory.CreateDbContextAsync();
		// Here the match is per organization, so the same name may exist once in each
		// organization.
		var existing = await db.MeetingGroups
			.AsNoTracking()
			.FirstOrDefaultAsync(g => g.OrganizationId == organizationId && g.Name.ToLower() == name.ToLower());
		if (existing is not null)
		{
			return existing.GroupId;
		}

		var entity = new MeetingGroupEntity { Name = name, OrganizationId = organizationId };
		db.MeetingGroups.Add(entity);
		await db.SaveChangesAsync();
		return entity.GroupId;
	}

	/// <summary>
	/// Updates an existing meeting group.
	/// </summary>
	/// <param name="group">The meeting group entity to update.</param>
	/// <returns>True if the group was updated; false if not found.</returns>
	public async Task<bool> UpdateMeetingGroupAsync(MeetingGroupEntity group)
	{
		if (group is null || string.IsNullOrWhiteSpace(group.GroupId))
		{
			return false;
		}

		await using var db = await _factory.CreateDbContextAsync();
		var existing = await db.MeetingGroups.FirstOrDefaultAsync(g => g.GroupId == group.GroupId);
		if (existing is null)
		{
			return false;
		}

		existing.Name = (group.Name ?? string.Empty).Trim();
		// A blank OrganizationId leaves ownership unchanged. The name is still overwritten, even
		// with an empty value.
		if (!string.IsNullOrWhiteSpace(group.OrganizationId))
		{
			existing.OrganizationId = group.OrganizationId;
		}

		db.MeetingGroups.Update(existing);
		await db.SaveChangesAsync();
		return true;
	}

	/// <summary>
	/// Deletes a meeting group by ID.
	/// </summary>
	/// <param name="groupId">The group ID to delete.</param>
	/// <returns>True if the group was deleted; false if not found.</returns>
	public async Task<bool> DeleteMeetingGroupAsync(string groupId)
	{
		await using var db = await _factory.CreateDbContextAsync();
		var group = await db.MeetingGroups.FirstOrDefaultAsync(g => g.GroupId == groupId);
		if (group is null)
		{
			return false;
		}

		db.MeetingGroups.Remove(group);
		await db.SaveChangesAsync();
		return true;
	}

	/// <summary>
	/// Gets the collection of members assigned to a specific meeting group.
	/// </summary>
	/// <param name="groupId">Meeting group identifier whose members should be returned.</param>
	/// <returns>
	/// Collection of <see cref="MembersPrimaryInformationViewEntity"/> records.
	/// </returns>
	public async Task<IReadOnlyList<MembersPrimaryInformationViewEntity>> GetMembersForGroupAsync(string groupId)
	{
		// The null second argument is passed to the two-parameter overload.
		return await GetMembersForGroupAsync(groupId, null);
	}
}
