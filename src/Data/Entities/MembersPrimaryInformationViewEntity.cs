/*
 * A flat, read-only row combining a member's name, one phone, one email, address, membership
 * definition and household fields. It has no audit base and no key attribute.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace CharitySync.Data.Entities;

public class MembersPrimaryInformationViewEntity
{
	public string MemberId { get; set; } = string.Empty;

	/// <summary>
	/// Excluded from the mapping and defaults to "Active", so it reports that value unless code
	/// assigns another.
	/// </summary>
	[NotMapped]
	public string DirectoryActivityStatus { get; set; } = "Active";
	public string? FirstName { get; set; }
	public string? LastName { get; set; }
	public string? PhoneNumber { get; set; }
	public string? Address1 { get; set; }
	public string? Address2 { get; set; }
	public string? City { get; set; }
	public string? State { get; set; }
	public string? Zip { get; set; }
	public string? FullAddress { get; set; }
	public string? PhoneNumberId { get; set; }
	public string? NotificationType { get; set; }
	/// <summary>
	/// These flag columns are nullable ints rather than bools, so callers must handle null as well
	/// as numeric values.
	/// </summary>
	public int? IsPrimaryPhone { get; set; }
	public string? PhoneCarrierId { get; set; }
	public string? TypeOfPhoneLineId { get; set; }
	public int? SendNotification { get; set; }
	public string? TypeOfPhone { get; set; }
	public int? IsLandLine { get; set; }
	public string? CellCarrier { get; set; }
	public string? Domain { get; set; }
	public string? EmailAddressId { get; set; }
	public string? EmailAddress { get; set; }
	public int? IsPrimaryEmail { get; set; }
	public string? MembershipDefinitionId { get; set; }
	public string? MembershipDefinitionName { get; set; }
	public string? HouseholdId { get; set; }
	public string? HouseholdName { get; set; }
	/// <summary>
	/// Household relationship and giving access are non-nullable enums, so they take the enum's
	/// default when unset.
	/// </summary>
	public HouseholdRelationshipType HouseholdRelationship { get; set; }
	public DateTime? DateOfBirth { get; set; }
	public HouseholdGivingAccessLevel HouseholdGivingAccess { get; set; }
	public bool CanCheckInHouseholdMembers { get; set; }

	/// <summary>
	/// Built the same way as MemberEntity.FullName, with null parts treated as empty and the result
	/// trimmed.
	/// </summary>
	public string FullName => $"{(FirstName ?? string.Empty).Trim()} {(LastName ?? string.Empty).Trim()}".Trim();
}
