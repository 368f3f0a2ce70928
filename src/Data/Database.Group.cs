/*
 * Loads one organization's groups, sorted by tag, with each group's organization attached, falling
 * back to the manager user's default organization when no id is given.
 */
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Data;

#region Group-specific Members
public partial class DatabaseContext
{
	/// <summary>
	/// Get all groups for an organization (async)
	/// </summary>
	public async Task<List<GroupEntity>> GetAllGroupsAsync(string? organizationId = null)
	{
		await using var context = await _factory.CreateDbContextAsync();
		if (string.IsNullOrWhiteSpace(organizationId))
		{
			// A missing manager user leaves the id null, so the filter then compares against null.
			organizationId = _settings.ManagerUser?.DefaultOrganizationId;
		}

		return await context.Groups
			.Where(g => g.OrganizationId == organizationId)
			.Include(g => g.Organization)
			.AsNoTracking()
			.OrderBy(g => g.GroupTag)
			.ToListAsync();
	}
}
#endregion
