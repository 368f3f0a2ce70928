/*
 * Builds a query, without running it, that returns one row per member. Each row joins the member's
 * own fields with a chosen phone and that phone's carrier and line type, a chosen email, the
 * membership definition, and household data from one approved membership. Every lookup is a
 * correlated subquery that can find nothing, so each derived field falls back to NULL, to the
 * member's own PhoneNumber, or to a fixed value such as "Active". Nothing reaches the database
 * until the caller enumerates the returned IQueryable.
 */
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Data;

public partial class DatabaseContext
{
    /// <summary>
    /// Each member with the primary non-deleted phone (with its carrier and line type), the primary
    /// e-mail, the membership definition and the household fields of the member's first approved
    /// membership.
    /// </summary>
    private static IQueryable<MembersPrimaryInformationViewEntity> BuildMembersPrimaryInformationQuery(CharitySyncDbContext db)
    {
        // Phones and emails are limited to non-deleted rows and sorted with the primary row first,
        // so the primary wins whenever one exists. The one-primary-per-member indexes allow at
        // most one such row. The carrier and line predicates are false when phone is null, which
        // leaves carrier and line null as well. When a member has several approved memberships,
        // the one with the lowest OrganizationId in string order is used. For example, approved
        // memberships in organizations "B" and "A" give A's household.
        return from member in db.Members
               let phone = db.PhoneNumbers.Where(p => p.MemberId == member.MemberId && !p.IsDeleted).OrderByDescending(p => p.IsPrimary).FirstOrDefault()
               let carrier = db.PhoneCarriers.FirstOrDefault(c => phone != null && c.PhoneCarrierId == phone.PhoneCarrierId)
               let line = db.TypesOfPhoneLines.FirstOrDefault(t => phone != null && t.TypeOfPhoneLineId == phone.TypeOfPhoneLineId)
               let email = db.EmailAddresses.Where(e => e.MemberId == member.MemberId && !e.IsDeleted).OrderByDescending(e => e.IsPrimary).FirstOrDefault()
               let definition = db.MembershipDefinitions.FirstOrDefault(d => d.MembershipDefinitionId == member.MembershipDefinitionId)
               let membership = db.OrganizationMemberships.Where(m => m.MemberId == member.MemberId && !m.IsDeleted && m.Status == OrganizationMembershipStatus.Approved).OrderBy(m => m.OrganizationId).FirstOrDefault()
               let household = db.Households.FirstOrDefault(h => membership != null && h.HouseholdId == membership.HouseholdId)
               select new MembersPrimaryInformationViewEntity
               {
                   // Trim only strips the ends, so a missing middle part leaves a doubled space.
                   // For example, Address1 "1 Main", no City, State "IL" and Zip "60601" give "1
                   // Main  IL 60601". The 1/0 flags are NULL when their row is missing, which is
                   // how "no phone" differs from "phone not primary". A member with no approved
                   // membership shows DirectoryActivityStatus "Active" and
                   // CanCheckInHouseholdMembers false.
                   MemberId = member.MemberId,
                   FirstName = member.FirstName,
                   LastName = member.LastName,
                   PhoneNumber = phone != null ? phone.Number : member.PhoneNumber,
                   Address1 = member.Address!.Address1,
                   Address2 = member.Address.Address2,
                   City = member.Address.City,
                   State = member.Address.State,
                   Zip = member.Address.Zip,
                   FullAddress = ((member.Address.Address1 ?? "") + " " + (member.Address.City ?? "") + " " + (member.Address.State ?? "") + " " + (member.Address.Zip ?? "")).Trim(),
                   PhoneNumberId = phone != null ? phone.PhoneNumberId : null,
                   NotificationType = phone != null ? phone.NotificationType : null,
                   IsPrimaryPhone = phone != null ? (phone.IsPrimary ? 1 : 0) : null,
                   PhoneCarrierId = phone != null ? phone.PhoneCarrierId : null,
                   TypeOfPhoneLineId = phone != null ? phone.TypeOfPhoneLineId : null,
                   // The save writes one flag to the phone and the email, so a person with only an
                   // email shows (and keeps on the next save) the email's flag.
                   SendNotification = phone != null ? (phone.SendNotification ? 1 : 0) : email != null ? (email.SendNotification ? 1 : 0) : null,
                   TypeOfPhone = line != null ? line.TypeOfPhone : null,
                   IsLandLine = line != null ? (line.IsLandLine ? 1 : 0) : null,
                   CellCarrier = carrier != null ? carrier.CellCarrier : null,
                   Domain = carrier != null ? carrier.Domain : null,
                   EmailAddressId = email != null ? email.EmailAddressId : null,
                   EmailAddress = email != null ? email.Email : null,
                   IsPrimaryEmail = email != null ? (email.IsPrimary ? 1 : 0) : null,
                   MembershipDefinitionId = member.MembershipDefinitionId,
                   MembershipDefinitionName = definition != null ? definition.Name : null,
                   HouseholdId = membership != null ? membership.HouseholdId : null,
                   HouseholdName = household != null ? household.Name : null,
                   HouseholdRelationship = membership != null ? membership.HouseholdRelationship : default,
                   DateOfBirth = membership != null ? membership.DateOfBirth : null,
                   HouseholdGivingAccess = membership != null ? membership.HouseholdGivingAccess : default,
                   CanCheckInHouseholdMembers = membership != null && membership.CanCheckInHouseholdMembers,
                   DirectoryActivityStatus = membership != null ? membership.DirectoryActivityStatus : "Active"
               };
    }
}
