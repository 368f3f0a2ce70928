/*
 * Sets, changes or removes a role's access level for a view as a row in RoleToViewXrefs, inside a
 * sync mutation scope. SetRoleViewAccessAsync returns true only when it saves a change.
 * RoleToViewMapDto carries one role-to-view mapping with its names.
 */
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Data;

public class RoleToViewMapDto
{
	public string RoleToViewXrefId { get; set; } = string.Empty;
	public string RoleId { get; set; } = string.Empty;
	public string RoleName { get; set; } = string.Empty;
	public string ViewNameId { get; set; } = string.Empty;
	public string ViewName { get; set; } = string.Empty;
	public ViewAccessLevel AccessLevel { get; set; } = ViewAccessLevel.Edit;
}

public partial class DatabaseContext : IAsyncDisposable
{
	public async Task<bool> SetRoleViewAccessAsync(
		string roleId,
		string viewNameId,
		ViewAccessLevel accessLevel,
		string actingMemberId,
		string organizationId)
	{
		using var mutationScope = SyncMutationContext.Begin("OrganizationAccessView");

		await using var db = await _factory.CreateDbContextAsync();

		// Query filters are bypassed so that a row flagged IsDeleted is still found and reused
		// below rather than added again.
		var existing = await db.RoleToViewXrefs
			.IgnoreQueryFilters()
			.FirstOrDefaultAsync(x => x.RoleId == roleId && x.ViewNameId == viewNameId);

		// A missing row counts as None. Lowering Edit or higher to below Edit on an administration
		// view awaits this check before anything is saved.
		if ((existing?.AccessLevel ?? ViewAccessLevel.None) >= ViewAccessLevel.Edit
			&& accessLevel < ViewAccessLevel.Edit
			&& await IsOrganizationAdministrationViewAsync(db, viewNameId).ConfigureAwait(false))
			await EnsureEditRoleRetainsAdministratorAsync(db, roleId, organizationId, actingMemberId).ConfigureAwait(false);

		// None removes the row. If no live row exists, nothing is saved and false is returned.
		if (accessLevel == ViewAccessLevel.None)
		{
			if (existing is null || existing.IsDeleted)
				return false;

			db.RoleToViewXrefs.Remove(existing);
			await db.SaveChangesAsync();
			return true;
		}

		if (existing is null)
		{
			db.RoleToViewXrefs.Add(new RoleToViewXrefEntity
			{
				RoleId = roleId,
				ViewNameId = viewNameId,
				AccessLevel = accessLevel
			});
		}
		else
		{
			// A live row that already has this level is left alone. Otherwise the row is revived
			// and given the new level.
			if (!existing.IsDeleted && existing.AccessLevel == accessLevel)
				return false;

			existing.IsDeleted = false;
			existing.DeletedAtUtc = null;
			existing.AccessLevel = accessLevel;
		}

		await db.SaveChangesAsync();
		return true;
	}
}
