/*
 * Holds one member's membership in an organization, with household link, relationship, giving and
 * check-in permissions, status and directory status.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace CharitySync.Data.Entities;

public sealed class OrganizationMembershipEntity : AuditableEntity
{
	public string OrganizationMembershipId { get; set; } = Helpers.UlidGenerator.NewUlid();
	public string OrganizationId { get; set; } = string.Empty;
	public string MemberId { get; set; } = string.Empty;
	public string? HouseholdId { get; set; }
	public HouseholdRelationshipType HouseholdRelationship { get; set; }
	public DateTime? DateOfBirth { get; set; }
	public HouseholdGivingAccessLevel HouseholdGivingAccess { get; set; }
	public bool CanCheckInHouseholdMembers { get; set; }
	public OrganizationMembershipStatus Status { get; set; }
	public string DirectoryActivityStatus { get; set; } = "Active";

	/// <summary>
	/// Returns false when DateOfBirth is null. Only calendar dates are compared, so a person whose
	/// 18th birthday falls on the given date is no longer a minor, while one day earlier they still
	/// are.
	/// </summary>
	public bool IsMinorOn(DateTime date) => DateOfBirth.HasValue && DateOfBirth.Value.Date > date.Date.AddYears(-18);
}
