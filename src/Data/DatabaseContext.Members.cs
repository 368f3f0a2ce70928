/*
 * Member-related database operations: creating and editing member profiles, household settings,
 * directory activity and organization membership, retiring a member globally, and counting
 * members. Each public method opens its own short-lived context from _factory, loads only the rows
 * it changes, edits the tracked entities and saves, so no tracking state carries over between
 * calls. AddMemberAsync and UpdateMemberAsync wrap their saves in an explicit transaction.
 * UpdateMemberAsync uses CopyPhoneValues and CopyEmailValues to write incoming contact values onto
 * stored rows, and it demotes the member's other phones or emails so that the chosen one is
 * primary.
 */
#nullable disable

using CharitySync.Data.Entities;
using CharitySync.Helpers;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Data;

public partial class DatabaseContext : IAsyncDisposable
{
    /// <summary>
    /// Updates the organization-specific household details used for member parent/child identification and child check-in.
    /// </summary>
    public virtual async Task<bool> UpdateMemberHouseholdSettingsAsync(
        string organizationId,
        string memberId,
        string? householdId,
        HouseholdRelationshipType relationship,
        DateTime? dateOfBirth,
        HouseholdGivingAccessLevel givingAccess)
    {
        // Blank organization or member ids return false before any database work. A blank
        // household id is not rejected; it means "no household".
        if (string.IsNullOrWhiteSpace(organizationId) || string.IsNullOrWhiteSpace(memberId)) return false;

        await using var db = await _factory.CreateDbContextAsync();
        // SingleOrDefaultAsync throws if more than one non-deleted membership exists for the same
        // organization and member pair.
        var membership = await db.OrganizationMemberships
            .SingleOrDefaultAsync(item => item.OrganizationId == organizationId
                && item.MemberId == memberId
                && !item.IsDeleted);
        if (membership is null) return false;

        // Whitespace is turned into null so that an empty selection detaches the member from any
        // household.
        householdId = string.IsNullOrWhiteSpace(householdId) ? null : householdId;
        // A household from another organization, or one that is soft-deleted, throws instead of
        // returning false, so nothing is saved.
        if (householdId is not null && !await db.Households.AnyAsync(household => household.HouseholdId == householdId
                && household.OrganizationId == organizationId
                && !household.IsDeleted))
            throw new InvalidOperationException("The selected household does not belong to this organization.");

        // The time part is dropped so that the age check and the stored value compare whole days
        // only.
        dateOfBirth = dateOfBirth?.Date;
        // The comparison is strict: someone whose 18th birthday is today equals
        // Today.AddYears(-18) and counts as an adult, while someone whose birthday is tomorrow is
        // still a minor. An unknown birth date never counts as a minor.
        var isMinor = dateOfBirth is { } birthDate && birthDate > DateTime.Today.AddYears(-18);
        // These are the only relationships allowed to hold giving access broader than OwnOnly.
        var safeAdultRelationship = relationship is HouseholdRelationshipType.HeadOfHousehold or HouseholdRelationshipType.SpouseOrPartner or HouseholdRelationshipType.ParentOrGuardian;
        // Without a household, the relationship and giving access the caller passed are discarded
        // and reset to defaults.
        if (householdId is null)
        {
            relationship = HouseholdRelationshipType.Unspecified;
            givingAccess = HouseholdGivingAccessLevel.OwnOnly;
        }
        else if (isMinor || relationship is HouseholdRelationshipType.Child)
        {
            // Minors and children are quietly downgraded to OwnOnly rather than rejected. Because
            // this branch comes first, a child asking for broad access never reaches the throw
            // below.
            givingAccess = HouseholdGivingAccessLevel.OwnOnly;
        }
        else if (givingAccess is not HouseholdGivingAccessLevel.OwnOnly)
        {
            // Broad access for an adult needs a known birth date and a head, spouse/partner or
            // parent/guardian relationship. Otherwise the call throws before any field is changed.
            if (dateOfBirth is null || !safeAdultRelationship)
                throw new InvalidOperationException("Household giving access requires a confirmed adult birth date and a head, spouse/partner, or parent/guardian relationship.");
        }

        membership.HouseholdId = householdId;
        membership.HouseholdRelationship = relationship;
        membership.DateOfBirth = dateOfBirth;
        membership.HouseholdGivingAccess = givingAccess;
        // The parent-child boundary is household relationship, not membership type.
        membership.CanCheckInHouseholdMembers = householdId is not null;
        await db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Sets a member's directory activity in an organization to Active, Archived, or HistoricalOnly.
    /// </summary>
    public virtual async Task<bool> UpdateMemberDirectoryActivityAsync(string organizationId, string memberId, string activity)
    {
        // The match is exact and case-sensitive, so "active" is rejected. Validation happens
        // before a context is opened.
        if (activity is not ("Active" or "Archived" or "HistoricalOnly"))
            throw new ArgumentException("Choose Active, Archived, or HistoricalOnly.", nameof(activity));

        await using var db = await _factory.CreateDbContextAsync();
        // Unlike the household method, there is no blank-id check; null or empty ids simply find
        // no row and return false.
        var membership = await db.OrganizationMemberships.SingleOrDefaultAsync(item => item.OrganizationId == organizationId
            && item.MemberId == memberId
            && !item.IsDeleted);
        if (membership is null) return false;
        membership.DirectoryActivityStatus = activity;
        await db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Creates the member, with an optional approved organization membership, phone and email,
    /// inside one transaction. It returns the same instance with MemberId filled in.
    /// </summary>
    public virtual async Task<MemberEntity> AddMemberAsync(MemberEntity member, PhoneNumberEntity? phone, EmailAddressEntity? email, string? organizationId)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // If anything throws before CommitAsync, disposing the transaction rolls back the member
        // row already written by the first save.
        await using var tx = await db.Database.BeginTransactionAsync();
        // A caller-supplied id is kept; only a blank one gets a new ULID.
        if (string.IsNullOrWhiteSpace(member.MemberId)) member.MemberId = UlidGenerator.NewUlid();
        // The member keeps its own copy of the phone number alongside the PhoneNumbers row.
        if (phone is not null && !string.IsNullOrWhiteSpace(phone.Number)) member.PhoneNumber = phone.Number;
        db.Members.Add(member);
        // The member row is written first, so it already exists when the membership, phone and
        // email rows that reference it are created in the same transaction.
        await db.SaveChangesAsync();
        if (!string.IsNullOrWhiteSpace(organizationId))
            await GetOrCreateMembershipAsync(db, organizationId!, member.MemberId!, OrganizationMembershipStatus.Approved).ConfigureAwait(false);
        // A phone with a blank number is skipped entirely and is not copied onto the member either
        // (see above).
        if (phone is not null && !string.IsNullOrWhiteSpace(phone.Number))
        {
            if (string.IsNullOrWhiteSpace(phone.PhoneNumberId)) phone.PhoneNumberId = UlidGenerator.NewUlid();
            phone.MemberId = member.MemberId;
            db.PhoneNumbers.Add(phone);
        }

        if (email is not null && !string.IsNullOrWhiteSpace(email.Email))
        {
            if (string.IsNullOrWhiteSpace(email.EmailAddressId)) email.EmailAddressId = UlidGenerator.NewUlid();
            email.MemberId = member.MemberId;
            db.EmailAddresses.Add(email);
        }

        // This second save writes the phone and email rows, plus anything
        // GetOrCreateMembershipAsync left tracked but unsaved.
        await db.SaveChangesAsync();
        await tx.CommitAsync();

        return member;
    }

    /// <summary>
    /// Ensures a member has an approved membership in the given organization, without changing their global member record.
    /// </summary>
    public virtual async Task<bool> EnsureMemberOrganizationMembershipAsync(string organizationId, string memberId)
    {
        // Ids are trimmed and null becomes empty, so " abc " matches "abc" and null ids return
        // false.
        organizationId = organizationId?.Trim() ?? string.Empty;
        memberId = memberId?.Trim() ?? string.Empty;
        if (organizationId.Length == 0 || memberId.Length == 0) return false;

        await using var db = await _factory.CreateDbContextAsync();
        // Both the organization and the member must exist and not be soft-deleted; otherwise
        // nothing is created.
        if (!await db.Organizations.AnyAsync(item => item.OrganizationId == organizationId && !item.IsDeleted)
            || !await db.Members.AnyAsync(item => item.MemberId == memberId && !item.IsDeleted))
            return false;

        var membership = await GetOrCreateMembershipAsync(db, organizationId, memberId, OrganizationMembershipStatus.Approved).ConfigureAwait(false);
        // A membership that GetOrCreateMembershipAsync returns with any other status is switched
        // to Approved here.
        membership.Status = OrganizationMembershipStatus.Approved;
        await db.SaveChangesAsync().ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Overwrites selected profile fields. When a phone or email is given, it also makes that
    /// contact the member's primary one. Returns true, or throws.
    /// </summary>
    public virtual async Task<bool> UpdateMemberAsync(MemberEntity member, PhoneNumberEntity? phone, EmailAddressEntity? email)
    {
        if (string.IsNullOrWhiteSpace(member.MemberId))
            throw new ArgumentException("An existing member must have a member ID.", nameof(member));

        await using var db = await _factory.CreateDbContextAsync();
        await using var tx = await db.Database.BeginTransactionAsync();

        // Update profile
        var existingMember = await db.Members.SingleOrDefaultAsync(item => item.MemberId == member.MemberId)
            ?? throw new InvalidOperationException("The selected member no longer exists.");
        // Only the fields below are copied; every other stored column on the member keeps its
        // value.
        existingMember.FirstName = member.FirstName;
        existingMember.LastName = member.LastName;
        existingMember.MembershipDefinitionId = member.MembershipDefinitionId;
        // This holds only when no phone is passed; otherwise it is replaced by the chosen phone's
        // number further down.
        existingMember.PhoneNumber = phone?.Number ?? member.PhoneNumber;
        // A new Address instance is built from the incoming values, and a null address clears the
        // stored one.
        existingMember.Address = member.Address is null ? null : new Address
        {
            PresenceFlag = member.Address.PresenceFlag,
            Address1 = member.Address.Address1,
            Address2 = member.Address.Address2,
            City = member.Address.City,
            State = member.Address.State,
            Zip = member.Address.Zip
        };

        if (phone is not null)
        {
            phone.MemberId = member.MemberId;
            // The ordering puts the current primary first, then the most recently updated, then
            // the highest id, so FirstOrDefault picks the best existing row to reuse.
            var phones = await db.PhoneNumbers
                .Where(item => item.MemberId == member.MemberId && !item.IsDeleted)
                .OrderByDescending(item => item.IsPrimary)
                .ThenByDescending(item => item.UpdatedAtUtc)
                .ThenByDescending(item => item.PhoneNumberId)
                .ToListAsync();
            // With no id, the top existing row is overwritten instead of adding a new one. For
            // example, if A is primary and B is not, the incoming values land on A, so repeated
            // saves do not pile up rows.
            if (string.IsNullOrWhiteSpace(phone.PhoneNumberId))
            {
                var existingPhone = phones.FirstOrDefault();
                if (existingPhone is null)
                {
                    phone.PhoneNumberId = UlidGenerator.NewUlid();
                    phone.IsPrimary = true;
                    db.PhoneNumbers.Add(phone);
                }
                else
                {
                    // Taking the existing id keeps selectedPhoneId pointing at the reused row, so
                    // the demotion loop skips it.
                    phone.PhoneNumberId = existingPhone.PhoneNumberId;
                    // CopyPhoneValues also copies the incoming IsPrimary, which is why the flag is
                    // forced true right after.
                    CopyPhoneValues(existingPhone, phone);
                    existingPhone.IsPrimary = true;
                }
            }
            else
            {
                // An id that is not among this member's non-deleted phones is inserted as a new
                // row with that id.
                var existingPhone = phones.FirstOrDefault(item => item.PhoneNumberId == phone.PhoneNumberId);
                if (existingPhone is null)
                {
                    phone.IsPrimary = phones.Count is 0 || phone.IsPrimary;
                    db.PhoneNumbers.Add(phone);
                }
                else
                {
                    CopyPhoneValues(existingPhone, phone);
                    existingPhone.IsPrimary = true;
                }
            }

            // Saving once keeps the profile field and communication row together.
            var selectedPhoneId = phone.PhoneNumberId;
            // Every other loaded phone is demoted so that only the selected row stays primary
            // among the member's non-deleted phones.
            foreach (var item in phones.Where(item => item.PhoneNumberId != selectedPhoneId)) item.IsPrimary = false;
            phone.IsPrimary = true;
            // The profile field follows the chosen phone, even when its number is blank.
            existingMember.PhoneNumber = phone.Number;
        }

        // The same selection and demotion rules as for phones apply, but there is no profile field
        // to sync.
        if (email is not null)
        {
            email.MemberId = member.MemberId;
            var emails = await db.EmailAddresses
                .Where(item => item.MemberId == member.MemberId && !item.IsDeleted)
                .OrderByDescending(item => item.IsPrimary)
                .ThenByDescending(item => item.UpdatedAtUtc)
                .ThenByDescending(item => item.EmailAddressId)
                .ToListAsync();
            if (string.IsNullOrWhiteSpace(email.EmailAddressId))
            {
                var existingEmail = emails.FirstOrDefault();
                if (existingEmail is null)
                {
                    email.EmailAddressId = UlidGenerator.NewUlid();
                    email.IsPrimary = true;
                    db.EmailAddresses.Add(email);
                }
                else
                {
                    email.EmailAddressId = existingEmail.EmailAddressId;
                    CopyEmailValues(existingEmail, email);
                    existingEmail.IsPrimary = true;
                }
            }
            else
            {
                var existingEmail = emails.FirstOrDefault(item => item.EmailAddressId == email.EmailAddressId);
                if (existingEmail is null)
                {
                    email.IsPrimary = emails.Count is 0 || email.IsPrimary;
                    db.EmailAddresses.Add(email);
                }
                else
                {
                    CopyEmailValues(existingEmail, email);
                    existingEmail.IsPrimary = true;
                }
            }

            var selectedEmailId = email.EmailAddressId;
            foreach (var item in emails.Where(item => item.EmailAddressId != selectedEmailId)) item.IsPrimary = false;
            email.IsPrimary = true;
        }

        // Profile, phone and email changes are written in one save, and the transaction makes the
        // preceding reads and this write a single unit.
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return true;
    }

    /// <summary>
    /// Globally retires a member account.
    /// Organization memberships, role/group links, contact records, and the member record are removed.
    /// </summary>
    public async Task<bool> RetireMemberGloballyAsync(string actorMemberId, string memberId)
    {
        // Blank ids return false; a member retiring themselves throws instead, using an ordinal
        // comparison.
        if (string.IsNullOrWhiteSpace(actorMemberId) || string.IsNullOrWhiteSpace(memberId)) return false;
        if (string.Equals(actorMemberId, memberId, StringComparison.Ordinal))
            throw new InvalidOperationException("You cannot globally retire your own signed-in member record.");

        await using var db = await _factory.CreateDbContextAsync();
        // This query is not run on its own. It becomes a subquery inside the AnyAsync call below,
        // matching the role name exactly.
        var adminRoleIds = db.Roles
            .Where(role => role.RoleName == "Application Admin")
            .Select(role => role.RoleId);
        // Only global role links count; an organization-level role with the same name does not
        // grant this right.
        var actorIsAdmin = await db.RoleToMemberXrefs.AnyAsync(link => link.MemberId == actorMemberId
            && adminRoleIds.Contains(link.RoleId));
        if (!actorIsAdmin)
            throw new UnauthorizedAccessException("Only an application administrator can globally retire a member.");

        var member = await db.Members.FirstOrDefaultAsync(m => m.MemberId == memberId);
        if (member is null) return false;
        // Retiring the last application administrator would leave no one able to do this, so it is
        // blocked.
        if (await IsLastApplicationAdministratorAsync(db, memberId).ConfigureAwait(false))
            throw new InvalidOperationException("The final application administrator cannot be globally retired. Promote another application administrator first.");

        // There is no IsDeleted filter here, so soft-deleted memberships and contact rows are also
        // removed, and the removal is permanent.
        var memberships = await db.OrganizationMemberships
            .Where(r => r.MemberId == memberId)
            .ToListAsync();
        var membershipIds = memberships.Select(item => item.OrganizationMembershipId).ToList();
        // Organization role links are found through the membership ids loaded above, before those
        // memberships are removed.
        var orgLinks = await db.OrganizationMemberRoles
            .Where(role => membershipIds.Contains(role.OrganizationMembershipId))
            .ToListAsync();
        var globalRoles = await db.RoleToMemberXrefs
            .Where(link => link.MemberId == memberId)
            .ToListAsync();
        var groupLinks = await db.GroupToMemberXrefs
            .Where(link => link.MemberId == memberId)
            .ToListAsync();
        var groupRoles = await db.GroupMemberRoles
            .Where(link => link.MemberId == memberId)
            .ToListAsync();
        var emails = await db.EmailAddresses
            .Where(item => item.MemberId == memberId)
            .ToListAsync();
        var phones = await db.PhoneNumbers
            .Where(item => item.MemberId == memberId)
            .ToListAsync();

        // All dependent rows are removed in the same SaveChangesAsync as the member, so they go
        // together or the save fails as a whole.
        db.OrganizationMemberRoles.RemoveRange(orgLinks);
        db.OrganizationMemberships.RemoveRange(memberships);
        db.RoleToMemberXrefs.RemoveRange(globalRoles);
        db.GroupToMemberXrefs.RemoveRange(groupLinks);
        db.GroupMemberRoles.RemoveRange(groupRoles);
        db.EmailAddresses.RemoveRange(emails);
        db.PhoneNumbers.RemoveRange(phones);
        db.Members.Remove(member);
        await db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Copies every value except the row id and timestamps, so an incoming detached entity's data
    /// lands on the tracked row that EF will update.
    /// </summary>
    static void CopyPhoneValues(PhoneNumberEntity target, PhoneNumberEntity source)
    {
        target.MemberId = source.MemberId;
        target.Number = source.Number;
        target.IsPrimary = source.IsPrimary;
        target.SendNotification = source.SendNotification;
        target.NotificationType = source.NotificationType;
        target.PhoneCarrierId = source.PhoneCarrierId;
        target.TypeOfPhoneLineId = source.TypeOfPhoneLineId;
    }

    /// <summary>
    /// This is the email counterpart of CopyPhoneValues, with the same rule of leaving id and
    /// timestamps untouched.
    /// </summary>
    static void CopyEmailValues(EmailAddressEntity target, EmailAddressEntity source)
    {
        target.MemberId = source.MemberId;
        target.Email = source.Email;
        target.IsPrimary = source.IsPrimary;
        target.SendNotification = source.SendNotification;
    }

    /// <summary>
    /// Counts every member row, including soft-deleted ones, and AsNoTracking keeps the read from
    /// tracking any entities.
    /// </summary>
    public async Task<int> CheckForMembersCountAsync()
    {
        await using var db = await _factory.CreateDbContextAsync();
        return await db.Members.AsNoTracking().CountAsync();
    }
}
