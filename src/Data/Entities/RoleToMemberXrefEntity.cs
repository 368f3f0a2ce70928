/*
 * Cross-reference row linking one role to one member, with optional navigation properties to both.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace CharitySync.Data.Entities;

public class RoleToMemberXrefEntity : AuditableEntity
{
	public string RoleToMemberXrefId { get; set; } = Helpers.UlidGenerator.NewUlid();
	public string RoleId { get; set; } = string.Empty;
	public string MemberId { get; set; } = string.Empty;
	public RoleEntity? Role { get; set; }
	public MemberEntity? Member { get; set; }
}
