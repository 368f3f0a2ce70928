/*
 * Holds a member's name, contact details, collections and roles, plus a read-only summary of one
 * organization membership used in the People list.
 */
namespace CharitySync.Data.Entities;

public class MemberEntity : AuditableEntity
{
	public string MemberId { get; set; } = Helpers.UlidGenerator.NewUlid();
	public required string FirstName { get; set; }
	public required string LastName { get; set; }
	public string? PhoneNumber { get; set; }
	public Address? Address { get; set; }
	public DateTime DateCreated { get; set; }
	public string? MembershipDefinitionId { get; set; }

	/// <summary>
	/// The collections are initialized empty, so code can add to them without null checks.
	/// </summary>
	public ICollection<PhoneNumberEntity> PhoneNumbers { get; set; } = [];
	public ICollection<EmailAddressEntity> EmailAddresses { get; set; } = [];

	public ICollection<RoleEntity> Roles { get; set; } = [];

	[System.ComponentModel.DataAnnotations.Schema.NotMapped]
	public string FullName => $"{(FirstName ?? string.Empty).Trim()} {(LastName ?? string.Empty).Trim()}".Trim();
}

/// <summary>A single organization a member belongs to, with their status and roles for the People list.</summary>
public sealed class MemberOrganizationMembershipSummary
{
	public string MemberId { get; init; } = string.Empty;
	public string OrganizationId { get; init; } = string.Empty;
	public string OrganizationName { get; init; } = string.Empty;
	public string Status { get; init; } = string.Empty;
	public string Roles { get; init; } = string.Empty;

	/// <summary>
	/// With Roles blank this gives "Name — Status"; otherwise the roles are appended as a third
	/// segment.
	/// </summary>
	public string DisplayText =>
		string.IsNullOrWhiteSpace(Roles)
			? $"{OrganizationName} — {Status}"
			: $"{OrganizationName} — {Status} — {Roles}";
}
