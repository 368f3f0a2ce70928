// Another version of DatabaseContext (members moved out of DatabaseContext.2.cs and .4.cs): they use another
// data model (RegistrationAudits, MemberParents, AccessRequests, MemberToOrgXrefs, BudgetCategory.IsActive, ...).
// Out of the build; see src/CharitySync.csproj.
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Data;

public partial class DatabaseContext
{
    /// <summary>
    /// Stages several rows and writes them all in one SaveChangesAsync: the member, a primary
    /// email, an optional primary phone, an optional extra organization membership and a
    /// registration audit row. The ids and duplicate outcome come from
    /// PrepareRegistrationMemberAsync. The method returns false only when that preparation fails.
    /// Otherwise the user message is chosen from the duplicate resolution as adjusted below.
    /// </summary>
    public async Task<(bool IsSuccess, string UserMessage)> RegisterMemberAsync(
        string firstName, string lastName, string phoneNumber, string email)
    {
        // Each call gets its own context from the factory, so the entities added here are tracked
        // only until this method returns.
        await using var db = await _factory.CreateDbContextAsync();
        var p = await db.PrepareRegistrationMemberAsync(firstName, lastName, phoneNumber, email);

        // Only the DuplicateEmail resolution has its own text. Every other failed preparation gets
        // the self-member message.
        if (!p.Success)
        {
            var message = string.Equals(p.DuplicateResolution, "DuplicateEmail", StringComparison.Ordinal)
                ? "The email address is already on file. Please use a different one or edit the existing person."
                : "Self member not found. Please run DatabaseSeed first.";
            return (false, message);
        }

        // A missing role counts as Member. The email gets the SystemAdmin visibility only when the
        // role equals SystemAdmin ignoring case, so "systemadmin" qualifies. Any other role,
        // including "Admin", gets the Member visibility.
        var provisionalRole = p.ResultRole ?? "Member";
        var provisionalVisibility = string.Equals(provisionalRole, "SystemAdmin", StringComparison.OrdinalIgnoreCase)
            ? "PrivateRole:SystemAdmin"
            : "PrivateRole:Member";

        var member = new MemberEntity
        {
            MemberId = p.MemberId!,
            OrganizationId = p.OrganizationId!,
            FirstName = firstName?.Trim() ?? string.Empty,
            LastName = lastName?.Trim() ?? string.Empty,
            IsDeleted = false
        };
        // Add only stages the row. Nothing is written until the single SaveChangesAsync below,
        // which EF Core runs in one transaction, so a failed save leaves none of these rows
        // behind.
        db.Members.Add(member);

        db.EmailAddresses.Add(new EmailAddressEntity
        {
            MemberId = member.MemberId,
            Email = email.Trim(),
            IsPrimary = true,
            Visibility = provisionalVisibility,
            IsDeleted = false
        });

        // A null or whitespace-only phone adds no phone row. The email, by contrast, is always
        // trimmed and stored as primary.
        var cleanPhone = phoneNumber?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(cleanPhone))
        {
            db.PhoneNumbers.Add(new PhoneNumberEntity
            {
                MemberId = member.MemberId,
                Number = cleanPhone,
                IsPrimary = true,
                Visibility = "PrivateRole:Member",
                IsDeleted = false
            });
        }

        var duplicateRole = provisionalRole;
        var duplicateResolution = p.DuplicateResolution;
        var roleAssignedByMemberId = p.RoleAssignedByMemberId;
        // Worked case: preparation returns RoleAdded with DuplicateRole "Admin" while the
        // provisional role is "Member". The roles differ, so the resolution becomes
        // RoleAndChildAdded, and the new member gets a membership carrying the Admin role with
        // itself as assigner. If both roles were "Admin", the resolution would stay RoleAdded and
        // the administrator welcome would be shown.
        if (!string.IsNullOrWhiteSpace(p.DuplicateRole)
            && string.Equals(duplicateResolution, "RoleAdded", StringComparison.Ordinal)
            && !string.Equals(p.DuplicateRole, duplicateRole, StringComparison.Ordinal))
        {
            duplicateResolution = "RoleAndChildAdded";
            roleAssignedByMemberId = member.MemberId;
            db.OrganizationMemberships.Add(new OrganizationMembershipEntity
            {
                OrganizationId = p.OrganizationId!,
                MemberId = member.MemberId,
                RoleType = p.DuplicateRole!,
                RoleAssignedByMemberId = member.MemberId,
                IsDeleted = false,
            });
        }
        else if (!string.Equals(duplicateResolution, "RoleAdded", StringComparison.Ordinal)
            && !string.Equals(duplicateRole, "Admin", StringComparison.Ordinal)
            && await db.MemberParents.AsNoTracking().AnyAsync(link => link.MemberId == member.MemberId
                && link.OrganizationId == p.OrganizationId && !link.IsDeleted))
        {
            // This branch is reached only when the resolution is not RoleAdded, the role is not
            // Admin, and a live MemberParents link for this member and organization already
            // exists. The query reads the database, so rows staged above do not count. The audit
            // then records no assigner.
            duplicateResolution = "ExistingChild";
            roleAssignedByMemberId = null;
        }

        // The audit keeps the preparation values but records the resolution and assigner as
        // adjusted above, so it matches what is actually saved.
        db.RegistrationAudits.Add(new RegistrationAuditEntity
        {
            EventId = p.EventId!,
            EventName = p.EventName,
            EventDate = p.EventDate,
            CurrentTime = p.CurrentTime,
            OldestHashUsed = p.OldestHashUsed,
            NewMemberId = p.NewMemberId,
            SelfMemberId = p.SelfMemberId,
            ProposedMemberId = member.MemberId,
            SelfOrganizationId = p.OrganizationId!,
            DuplicateResolution = duplicateResolution,
            DuplicateRole = p.DuplicateRole,
            RoleAssignedByMemberId = roleAssignedByMemberId,
            SourceIp = p.SourceIp,
            DeviceIndex = p.DeviceIndex,
            DeviceDescription = p.DeviceDescription,
            HashSeedAlgorithm = RegistrationAuditEntity.CurrentHashSeedAlgorithm
        });

        await db.SaveChangesAsync();

        // The guarded RoleAdded arm must stay above the plain one, because switch arms are tried
        // in order and the plain arm would otherwise catch the Admin case too.
        var userMessage = duplicateResolution switch
        {
            "RoleAdded" when string.Equals(p.DuplicateRole, "Admin", StringComparison.Ordinal)
                => "Welcome back! You already have access here as an administrator.",
            "RoleAdded" => "Welcome back! The email is on file; you've been added to this organization with the prior access level.",
            "RoleAndChildAdded"
                => "Welcome back! The email is on file; your existing access has been recognized, and you've been added as a child member.",
            "ExistingChild"
                => "Welcome back! The email matches an existing registration in this organization.",
            _ => "You have been added as a member."
        };

        return (true, userMessage);
    }

    /// <summary>Returns the BudgetCategoryId for a name, creating a new record if it does not exist.</summary>
    public async Task<string> GetOrCreateBudgetCategoryIdAsync(string name)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Matching is on the exact Name. SQLite compares text case-sensitively by default, so
        // "Travel" and "travel" become two categories. There is no IsDeleted filter, so a
        // soft-deleted category with the same name is returned as is.
        var existing = await db.BudgetCategories.AsNoTracking()
            .Where(c => c.Name == name)
            .Select(c => c.BudgetCategoryId)
            .FirstOrDefaultAsync();
        if (existing is not null) return existing;

        // A new GUID id is created and saved only when no row matched. The id is returned as
        // generated, without reading it back.
        var newId = Guid.NewGuid().ToString();
        db.BudgetCategories.Add(new BudgetCategoryEntity
        {
            BudgetCategoryId = newId,
            Name = name,
            IsActive = true,
            IsDeleted = false
        });
        await db.SaveChangesAsync();
        return newId;
    }

        /// <summary>
        /// Looks up the given userName in AccessRequests ordered by newest first.
        /// Returns an empty list if there are no matching records.
        /// </summary>
        public async Task<List<AccessRequestDataViewEntity>> CheckForUserAccessAsync(string userName)
        {
            // The query matches Username exactly and reads untracked, so the returned rows stay
            // detached after the context is disposed on return.
            using var context = await _factory.CreateDbContextAsync();
            return await context.AccessRequests
                .AsNoTracking()
                .Where(r => r.Username == userName)
                .OrderByDescending(r => r.CreatedAt)
                .ToListAsync();
        }

        private static async Task EnsureRoleAdministrationChangeIsSafeAsync(
            CharitySyncDbContext db,
            string roleId,
            string selectedOrganizationId,
            string actingMemberId)
        {
            // Only roles that can edit organization administration need the administrator check.
            // For any other role, the method returns before loading any links.
            var roleCanAdminister = await RoleCanEditOrganizationAdministrationAsync(db, roleId).ConfigureAwait(false);
            if (!roleCanAdminister)
                return;

            await EnsureOrganizationAdministrationRetainedAsync(
                    db, CharitySyncDbContext.ActiveOrganizationId, actingMemberId, excludedRoleId: roleId)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Loads the organization's Administer-level links, leaving out the excluded ones, and
        /// throws when none of the remaining links belong to the acting member. With
        /// excludeRoleForAllMembers true, every link carrying excludedRoleId is left out. Otherwise
        /// only links that match both excludedMemberId and excludedRoleId are left out.
        /// </summary>
        private static async Task EnsureOrganizationAdministrationRetainedAsync(
            CharitySyncDbContext db,
            string organizationId,
            string actingMemberId,
            string excludedMemberId = null,
            string excludedRoleId = null,
            bool excludeRoleForAllMembers = false)
        {
            var remainingAdministrators = await db.MemberToOrgXrefs.AsNoTracking()
                .Where(link => link.OrganizationId == organizationId
                    && link.AdminAccessLevel == ViewAccessLevel.Administer
                    && (excludeRoleForAllMembers
                        ? link.RoleId != excludedRoleId
                        : !(string.Equals(link.MemberId, excludedMemberId, StringComparison.Ordinal)
                            && string.Equals(link.RoleId, excludedRoleId, StringComparison.Ordinal))))
                .Select(link => new { link.MemberId, link.RoleId })
                .ToListAsync()
                .ConfigureAwait(false);
            // Worked case: the links are (M1, R1) and (M2, R2), the acting member is M1, and the
            // call excludes M1 with R1. Only M2's link remains, so M1 would lose administer access
            // and the call throws.
            var actingMemberHasAccess = remainingAdministrators.Any(
                link => string.Equals(link.MemberId, actingMemberId, StringComparison.Ordinal));
            if (!actingMemberHasAccess)
                throw new InvalidOperationException(
                    "This role assignment change would remove your own administer access.");
            if (remainingAdministrators.Count == 0)
                throw new InvalidOperationException(
                    "This role assignment change would remove this organization's final administrator.");
        }
}
