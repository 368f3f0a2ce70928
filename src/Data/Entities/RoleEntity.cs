/*
 * Holds a named role in an organization, with an optional description and a collection of its
 * members.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
namespace CharitySync.Data.Entities;

public class RoleEntity : AuditableEntity
{
	public string RoleId { get; set; } = Helpers.UlidGenerator.NewUlid();
	/// <summary>
	/// Initialized empty; it is the counterpart of MemberEntity.Roles.
	/// </summary>
	public ICollection<MemberEntity> Members { get; set; } = [];
	public string OrganizationId { get; set; } = string.Empty;
	public required string RoleName { get; set; }
	public string? RoleDescription { get; set; }
}
