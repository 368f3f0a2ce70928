/*
 * Links one organization membership to one role by ID, with a generated ULID as its own key.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace CharitySync.Data.Entities;

public class OrganizationMemberRoleEntity : AuditableEntity
{
	public string OrganizationMemberRoleId { get; set; } = Helpers.UlidGenerator.NewUlid();
	public string OrganizationMembershipId { get; set; } = string.Empty;
	public string RoleId { get; set; } = string.Empty;
}
