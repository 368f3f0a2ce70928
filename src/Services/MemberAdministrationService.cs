/*
 * Lists members for a picker, finds pairs of members that look like duplicates, and merges one
 * member into another. Every public method opens its own context from the factory and disposes it
 * at the end. A merge runs inside one database transaction and follows a fixed path. It checks
 * that the actor holds the administrator role, then loads both members and fills blanks on the
 * kept member. Next it moves memberships, role links, group links, emails and phones as tracked
 * entities and saves them. It then rewrites every other single-column foreign key to members with
 * raw UPDATE statements, deletes the duplicate, queues one outbox row per changed table, saves and
 * commits. The set of changed table names is shared by all merge helpers and returned in the
 * result.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using System.Data;

namespace CharitySync.Services;

/// <summary>
/// Holds no state besides the context factory, so no data carries over from one call to the next.
/// </summary>
public sealed class MemberAdministrationService : IMemberAdministrationService
{
    private readonly IDbContextFactory<CharitySyncDbContext> _factory;

    public MemberAdministrationService(IDbContextFactory<CharitySyncDbContext> factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Loads all members and all email rows, then matches them in memory. This costs one linear
    /// scan of the emails per member.
    /// </summary>
    public async Task<IReadOnlyList<MemberMergeChoice>> GetMemberChoicesAsync(CancellationToken cancellationToken = default)
    {
        await using CharitySyncDbContext db = await _factory.CreateDbContextAsync(cancellationToken);
        List<MemberEntity> members = await db.Members
            .AsNoTracking()
            .OrderBy(member => member.LastName)
            .ThenBy(member => member.FirstName)
            .ToListAsync(cancellationToken);
        // Sorting by IsPrimary descending puts flagged rows first, so the FirstOrDefault below
        // picks a member's primary address when one exists and otherwise any of their addresses.
        List<EmailAddressEntity> emails = await db.EmailAddresses
            .AsNoTracking()
            .OrderByDescending(item => item.IsPrimary)
            .ToListAsync(cancellationToken);
        return members.Select(member =>
        {
            string? email = emails
                .FirstOrDefault(item => item.MemberId == member.MemberId)?.Email;
            // The label shows at most the last six ID characters. For example, an ID of
            // "M-000123456" shows as "…123456", an ID of six characters or fewer is shown whole,
            // and a blank ID shows "missing ID".
            string id = string.IsNullOrWhiteSpace(member.MemberId)
                ? "missing ID"
                : member.MemberId.Length <= 6
                    ? member.MemberId
                    : member.MemberId[^6..];
            string display =
                $"{member.FullName} — {(string.IsNullOrWhiteSpace(email) ? "no email" : email)} — …{id}";
            return new MemberMergeChoice(member.MemberId, display);
        }).ToList();
    }
    /// <summary>
    /// Compares every pair of members in memory, so the work grows with the square of the member
    /// count. Nothing is written to the database.
    /// </summary>
    public async Task<IReadOnlyList<DuplicateMemberCandidate>> FindPotentialDuplicatesAsync(
        CancellationToken cancellationToken = default)
    {
        await using CharitySyncDbContext db = await _factory.CreateDbContextAsync(cancellationToken);
        List<MemberEntity> members = await db.Members
            .AsNoTracking()
            .OrderBy(member => member.LastName)
            .ThenBy(member => member.FirstName)
            .ToListAsync(cancellationToken);
        List<EmailAddressEntity> emailRows = await db.EmailAddresses
            .AsNoTracking()
            .ToListAsync(cancellationToken);
        // Email sets are keyed by member ID and hold trimmed lower-case addresses. Blank addresses
        // are dropped so that two empty values never count as a match.
        Dictionary<string, HashSet<string>> emails = emailRows
            .GroupBy(item => item.MemberId)
            .ToDictionary(
                group => group.Key,
                group => group.Select(item => NormalizeEmail(item.Email))
                    .Where(item => item.Length > 0)
                    .ToHashSet());
        // Phones are reduced to their digits, and any result shorter than seven digits is dropped.
        // For example, "(555) 123-4567" becomes "5551234567" and is kept, while "ext 12" becomes
        // "12" and is ignored.
        Dictionary<string, HashSet<string>> phones = (await db.PhoneNumbers
                .AsNoTracking()
                .ToListAsync(cancellationToken))
            .GroupBy(item => item.MemberId)
            .ToDictionary(
                group => group.Key,
                group => group.Select(item => NormalizePhone(item.Number))
                    .Where(item => item.Length >= 7)
                    .ToHashSet());
        List<DuplicateMemberCandidate> candidates = [];
        for (int index = 0; index < members.Count; index++)
        {
            // Starting at index + 1 visits each unordered pair once. The "primary" of a pair is
            // therefore the member who comes earlier in last-name, first-name order.
            for (int other = index + 1; other < members.Count; other++)
            {
                MemberEntity primary = members[index];
                MemberEntity duplicate = members[other];
                List<string> reasons = [];
                // A member with no rows gives null here, so the comparison with true is false. The
                // other side falls back to an empty set, and an empty set never overlaps.
                if (emails.GetValueOrDefault(primary.MemberId)?
                    .Overlaps(emails.GetValueOrDefault(duplicate.MemberId) ?? []) == true)
                {
                    reasons.Add("same email");
                }

                if (phones.GetValueOrDefault(primary.MemberId)?
                    .Overlaps(phones.GetValueOrDefault(duplicate.MemberId) ?? []) == true)
                {
                    reasons.Add("same phone");
                }

                // A name-only match is tagged "review" because names alone are weaker evidence.
                // The sort below ranks these tagged reasons lowest.
                if (SameNormalizedName(primary, duplicate))
                {
                    reasons.Add("same name (review)");
                }

                if (reasons.Count > 0)
                {
                    candidates.Add(new DuplicateMemberCandidate(
                        primary.MemberId,
                        primary.FullName,
                        duplicate.MemberId,
                        duplicate.FullName,
                        reasons));
                }
            }
        }

        // Candidates are ranked by the number of reasons that are not tagged "review". A pair
        // matching on email and phone (2) comes before a single match (1), and name-only pairs (0)
        // come last, with ties broken by the two names.
        return candidates
            .OrderByDescending(candidate => candidate.MatchReasons
                .Count(reason => !reason.Contains("review", StringComparison.OrdinalIgnoreCase)))
            .ThenBy(candidate => candidate.FirstMemberName)
            .ThenBy(candidate => candidate.SecondMemberName)
            .ToList();
    }
    /// <summary>
    /// Throws on invalid input, a missing role, or a missing member. Any exception before the
    /// commit leaves the transaction uncommitted, and disposing it rolls back every change made so
    /// far.
    /// </summary>
    public async Task<MemberMergeResult> MergeAsync(
        string actorMemberId,
        string primaryMemberId,
        string duplicateMemberId,
        CancellationToken cancellationToken = default)
    {
        // A blank duplicate ID is not rejected here. It fails later only if no member row with
        // that ID exists.
        if (string.IsNullOrWhiteSpace(primaryMemberId) ||
            string.Equals(primaryMemberId, duplicateMemberId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Select two different active members to merge.");
        }

        // The duplicate's row is deleted at the end, so the signed-in actor cannot be the one
        // removed.
        if (string.Equals(actorMemberId, duplicateMemberId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The currently signed-in member cannot be retired during a merge. Sign in as another application administrator first.");
        }

        await using CharitySyncDbContext db = await _factory.CreateDbContextAsync(cancellationToken);
        // The transaction is opened before the role check and spans both SaveChanges calls and the
        // raw UPDATE commands, so the whole merge commits or rolls back as one unit.
        await using IDbContextTransaction transaction = await db.Database.BeginTransactionAsync(cancellationToken);
        // This query is only composed here. It runs as a subquery inside the AnyAsync below, which
        // makes the role check a single database round trip.
        IQueryable<string> administratorRoleIds = db.Roles
            .Where(role => role.RoleName == "Application Admin")
            .Select(role => role.RoleId);
        bool actorIsAdministrator = await db.RoleToMemberXrefs.AnyAsync(
            link => link.MemberId == actorMemberId && administratorRoleIds.Contains(link.RoleId),
            cancellationToken);
        if (!actorIsAdministrator)
        {
            throw new UnauthorizedAccessException("Only an application administrator can merge member records.");
        }

        // Both members are loaded with tracking so that the profile edits and the later Remove are
        // saved. SingleOrDefaultAsync also throws if more than one row matches.
        MemberEntity primary = await db.Members
            .SingleOrDefaultAsync(member => member.MemberId == primaryMemberId, cancellationToken)
            ?? throw new InvalidOperationException("The member to keep is no longer active.");
        MemberEntity duplicate = await db.Members
            .SingleOrDefaultAsync(member => member.MemberId == duplicateMemberId, cancellationToken)
            ?? throw new InvalidOperationException("The duplicate member is no longer active.");
        FillMissingProfileValues(primary, duplicate);

        // The set is case-insensitive and starts with "Members", because the kept member is
        // updated and the duplicate is deleted in every successful merge.
        HashSet<string> touchedTables = new(StringComparer.OrdinalIgnoreCase) { "Members" };
        int referencesMoved = 0;
        // Combined memberships are counted apart from moved references. Reassigned memberships are
        // not added to either count.
        int membershipsCombined = await MergeMembershipsAsync(
            db, primaryMemberId, duplicateMemberId, touchedTables, cancellationToken);
        referencesMoved += await MergeRoleLinksAsync(
            db, primaryMemberId, duplicateMemberId, touchedTables, cancellationToken);
        referencesMoved += await MergeGroupLinksAsync(
            db, primaryMemberId, duplicateMemberId, touchedTables, cancellationToken);
        referencesMoved += await MergeEmailsAsync(
            db, primaryMemberId, duplicateMemberId, touchedTables, cancellationToken);
        referencesMoved += await MergePhonesAsync(
            db, primaryMemberId, duplicateMemberId, touchedTables, cancellationToken);
        // This save flushes the tracked moves and deletions before the raw UPDATEs run on the same
        // connection and transaction. Together with those UPDATEs, it must precede removing the
        // duplicate, so that the tables handled here and the generically found foreign keys no
        // longer point at it.
        await db.SaveChangesAsync(cancellationToken);
        referencesMoved += await MoveRemainingForeignKeysAsync(
            db, primaryMemberId, duplicateMemberId, touchedTables, cancellationToken);
        db.Members.Remove(duplicate);
        // Adds one outbox row per changed table, stamped with the current time in Unix seconds.
        foreach (string table in touchedTables)
        {
            db.SyncOutboxMessages.Add(new SyncOutboxMessageEntity
            {
                TableName = table,
                OccurredUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            });
        }

        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return new MemberMergeResult(
            primaryMemberId,
            duplicateMemberId,
            membershipsCombined,
            referencesMoved,
            touchedTables);
    }

    /// <summary>
    /// Combines memberships per organization. It returns only the number of duplicate memberships
    /// folded into an existing primary membership, not those that were reassigned.
    /// </summary>
    private static async Task<int> MergeMembershipsAsync(
        CharitySyncDbContext db,
        string primaryId,
        string duplicateId,
        ISet<string> touchedTables,
        CancellationToken cancellationToken)
    {
        List<OrganizationMembershipEntity> primaryMemberships = await db.OrganizationMemberships
            .Where(item => item.MemberId == primaryId)
            .ToListAsync(cancellationToken);
        List<OrganizationMembershipEntity> duplicateMemberships = await db.OrganizationMemberships
            .Where(item => item.MemberId == duplicateId)
            .ToListAsync(cancellationToken);
        int combined = 0;
        foreach (OrganizationMembershipEntity duplicateMembership in duplicateMemberships)
        {
            OrganizationMembershipEntity? primaryMembership = primaryMemberships
                .FirstOrDefault(item => item.OrganizationId == duplicateMembership.OrganizationId);
            // The duplicate membership's roles are read before the branch. In the reassign branch
            // they stay attached to their membership ID, so they move with it without extra work.
            List<OrganizationMemberRoleEntity> duplicateRoles = await db.OrganizationMemberRoles
                .Where(role => role.OrganizationMembershipId == duplicateMembership.OrganizationMembershipId)
                .ToListAsync(cancellationToken);
            if (primaryMembership is null)
            {
                // The reassigned membership is added to the primary list so that a later duplicate
                // membership in the same organization merges into it instead of creating a second
                // one.
                duplicateMembership.MemberId = primaryId;
                primaryMemberships.Add(duplicateMembership);
                continue;
            }

            primaryMembership.Status = PreferredStatus(
                primaryMembership.Status,
                duplicateMembership.Status);
            if (string.IsNullOrWhiteSpace(primaryMembership.HouseholdId) &&
                !string.IsNullOrWhiteSpace(duplicateMembership.HouseholdId))
            {
                primaryMembership.HouseholdId = duplicateMembership.HouseholdId;
            }

            // The primary membership's current role IDs are read from the database. A role the
            // primary already has is deleted from the duplicate's side, so no role is listed twice
            // on one membership.
            HashSet<string> primaryRoles = (await db.OrganizationMemberRoles
                    .Where(role => role.OrganizationMembershipId == primaryMembership.OrganizationMembershipId)
                    .Select(role => role.RoleId)
                    .ToListAsync(cancellationToken))
                .ToHashSet(StringComparer.Ordinal);
            foreach (OrganizationMemberRoleEntity role in duplicateRoles)
            {
                if (primaryRoles.Add(role.RoleId))
                {
                    role.OrganizationMembershipId = primaryMembership.OrganizationMembershipId;
                }
                else
                {
                    db.OrganizationMemberRoles.Remove(role);
                }
            }

            db.OrganizationMemberships.Remove(duplicateMembership);
            combined++;
        }

        // Both tables are marked whenever the duplicate had memberships, even if every one was
        // only reassigned.
        if (duplicateMemberships.Count > 0)
        {
            touchedTables.Add("OrganizationMemberships");
            touchedTables.Add("OrganizationMemberRoles");
        }

        return combined;
    }

    /// <summary>
    /// A role link is moved only if the primary does not already have that role. Otherwise the link
    /// is deleted. The return value counts both moved and deleted links.
    /// </summary>
    private static async Task<int> MergeRoleLinksAsync(
        CharitySyncDbContext db,
        string primaryId,
        string duplicateId,
        ISet<string> touchedTables,
        CancellationToken cancellationToken)
    {
        HashSet<string> primaryRoleIds = (await db.RoleToMemberXrefs
                .Where(item => item.MemberId == primaryId)
                .Select(item => item.RoleId)
                .ToListAsync(cancellationToken))
            .ToHashSet(StringComparer.Ordinal);
        List<RoleToMemberXrefEntity> duplicateLinks = await db.RoleToMemberXrefs
            .Where(item => item.MemberId == duplicateId)
            .ToListAsync(cancellationToken);
        foreach (RoleToMemberXrefEntity link in duplicateLinks)
        {
            if (primaryRoleIds.Add(link.RoleId))
            {
                link.MemberId = primaryId;
            }
            else
            {
                db.RoleToMemberXrefs.Remove(link);
            }
        }

        if (duplicateLinks.Count > 0)
        {
            touchedTables.Add("RoleToMemberXref");
        }

        return duplicateLinks.Count;
    }

    /// <summary>
    /// Follows the same pattern as role links, keyed on GroupId: new groups are moved and repeated
    /// groups are deleted, and both cases are counted.
    /// </summary>
    private static async Task<int> MergeGroupLinksAsync(
        CharitySyncDbContext db,
        string primaryId,
        string duplicateId,
        ISet<string> touchedTables,
        CancellationToken cancellationToken)
    {
        HashSet<string> primaryGroupIds = (await db.GroupToMemberXrefs
                .Where(item => item.MemberId == primaryId)
                .Select(item => item.GroupId)
                .ToListAsync(cancellationToken))
            .ToHashSet(StringComparer.Ordinal);
        List<GroupToMemberXrefEntity> duplicateLinks = await db.GroupToMemberXrefs
            .Where(item => item.MemberId == duplicateId)
            .ToListAsync(cancellationToken);
        foreach (GroupToMemberXrefEntity link in duplicateLinks)
        {
            if (primaryGroupIds.Add(link.GroupId))
            {
                link.MemberId = primaryId;
            }
            else
            {
                db.GroupToMemberXrefs.Remove(link);
            }
        }

        if (duplicateLinks.Count > 0)
        {
            touchedTables.Add("GroupToMemberXrefs");
        }

        return duplicateLinks.Count;
    }

    private static async Task<int> MergeEmailsAsync(
        CharitySyncDbContext db,
        string primaryId,
        string duplicateId,
        ISet<string> touchedTables,
        CancellationToken cancellationToken)
    {
        List<EmailAddressEntity> primaryRows = await db.EmailAddresses
            .Where(item => item.MemberId == primaryId)
            .ToListAsync(cancellationToken);
        List<EmailAddressEntity> duplicateRows = await db.EmailAddresses
            .Where(item => item.MemberId == duplicateId)
            .ToListAsync(cancellationToken);
        // Blank primary addresses are left out of the set, so the first blank duplicate address is
        // still moved and any later blank one is deleted.
        HashSet<string> identities = primaryRows
            .Select(item => NormalizeEmail(item.Email))
            .Where(item => item.Length > 0)
            .ToHashSet();
        foreach (EmailAddressEntity row in duplicateRows)
        {
            // HashSet.Add returns false when the normalized address is already present. That
            // duplicate row is then deleted instead of moved.
            if (!identities.Add(NormalizeEmail(row.Email)))
            {
                db.EmailAddresses.Remove(row);
                continue;
            }

            row.MemberId = primaryId;
        }

        // Rows marked Deleted are filtered out so that the primary flag can only land on a
        // surviving row.
        List<EmailAddressEntity> all = primaryRows
            .Concat(duplicateRows.Where(row => db.Entry(row).State != EntityState.Deleted))
            .ToList();
        // Primary rows come first, so the kept member's own primary address wins. For example, if
        // only the duplicate had a flagged row, that moved row becomes primary. If no row is
        // flagged, the first row is used, and afterwards exactly one surviving row is flagged.
        EmailAddressEntity? primary = all.FirstOrDefault(row => row.IsPrimary)
            ?? all.FirstOrDefault();
        foreach (EmailAddressEntity row in all)
        {
            row.IsPrimary = row == primary;
        }

        if (duplicateRows.Count > 0)
        {
            touchedTables.Add("EmailAddresses");
        }

        return duplicateRows.Count;
    }

    /// <summary>
    /// Works like the email merge, except that phone identity includes the line type and there is
    /// no minimum digit count.
    /// </summary>
    private static async Task<int> MergePhonesAsync(
        CharitySyncDbContext db,
        string primaryId,
        string duplicateId,
        ISet<string> touchedTables,
        CancellationToken cancellationToken)
    {
        List<PhoneNumberEntity> primaryRows = await db.PhoneNumbers
            .Where(item => item.MemberId == primaryId)
            .ToListAsync(cancellationToken);
        List<PhoneNumberEntity> duplicateRows = await db.PhoneNumbers
            .Where(item => item.MemberId == duplicateId)
            .ToListAsync(cancellationToken);
        // Identity is digits plus line type, so "555-1234" as one line type and "5551234" as
        // another both survive, while the same digits with the same type are collapsed into one
        // row.
        HashSet<string> identities = primaryRows
            .Select(PhoneIdentity)
            .ToHashSet();
        foreach (PhoneNumberEntity row in duplicateRows)
        {
            if (!identities.Add(PhoneIdentity(row)))
            {
                db.PhoneNumbers.Remove(row);
                continue;
            }

            row.MemberId = primaryId;
        }

        List<PhoneNumberEntity> all = primaryRows
            .Concat(duplicateRows.Where(row => db.Entry(row).State != EntityState.Deleted))
            .ToList();
        PhoneNumberEntity? primary = all.FirstOrDefault(row => row.IsPrimary)
            ?? all.FirstOrDefault();
        foreach (PhoneNumberEntity row in all)
        {
            row.IsPrimary = row == primary;
        }

        if (duplicateRows.Count > 0)
        {
            touchedTables.Add("PhoneNumbers");
        }

        return duplicateRows.Count;
    }

    /// <summary>
    /// Repoints every foreign key to members that the explicit helpers do not handle, using one raw
    /// UPDATE per table and column.
    /// </summary>
    private static async Task<int> MoveRemainingForeignKeysAsync(
        CharitySyncDbContext db,
        string primaryId,
        string duplicateId,
        ISet<string> touchedTables,
        CancellationToken cancellationToken)
    {
        // Child tables that are moved explicitly elsewhere must not receive the
        // generic UPDATE below.
        HashSet<string> handled = new(StringComparer.OrdinalIgnoreCase)
        {
            "Members",
            "OrganizationMemberships",
            "OrganizationMemberRoles",
            "RoleToMemberXref",
            "GroupToMemberXrefs",
            "EmailAddresses",
            "PhoneNumbers"
        };
        // Reads the model for foreign keys whose principal is MemberEntity. Composite keys,
        // entities without a table, and unresolved columns are skipped, and Distinct removes
        // repeated table and column pairs.
        List<(string Table, string Column)> references = db.Model.GetEntityTypes()
            .SelectMany(entity => entity.GetForeignKeys())
            .Where(foreignKey =>
                foreignKey.PrincipalEntityType.ClrType == typeof(MemberEntity) &&
                foreignKey.Properties.Count == 1)
            .Select(foreignKey =>
            {
                IEntityType entity = foreignKey.DeclaringEntityType;
                string? table = entity.GetTableName();
                if (table is null)
                {
                    return ((string, string)?)null;
                }

                StoreObjectIdentifier identifier = StoreObjectIdentifier.Table(table, entity.GetSchema());
                string? column = foreignKey.Properties[0].GetColumnName(identifier);
                return column is null ? null : ((string, string)?)(table, column);
            })
            .Where(item => item.HasValue && !handled.Contains(item.Value.Item1))
            .Select(item => item!.Value)
            .Distinct()
            .ToList();
        int moved = 0;
        // This is the context's own connection, which the open transaction normally keeps open
        // already. The check only opens it when it is closed.
        var connection = db.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync(cancellationToken);
        }

        foreach ((string table, string column) in references)
        {
            await using var command = connection.CreateCommand();
            // Enlisting each command in the current transaction makes these updates commit or roll
            // back together with the tracked changes.
            command.Transaction = db.Database.CurrentTransaction?.GetDbTransaction();
            // Table and column names go through Quote, and the two member IDs are passed as
            // parameters instead of being written into the SQL text.
            command.CommandText =
                $"UPDATE {Quote(table)} SET {Quote(column)} = $primary WHERE {Quote(column)} = $duplicate;";
            var primary = command.CreateParameter();
            primary.ParameterName = "$primary";
            primary.Value = primaryId;
            command.Parameters.Add(primary);
            var duplicate = command.CreateParameter();
            duplicate.ParameterName = "$duplicate";
            duplicate.Value = duplicateId;
            command.Parameters.Add(duplicate);
            int rows = await command.ExecuteNonQueryAsync(cancellationToken);
            // Only tables where rows actually changed are added to the count and to the touched
            // set.
            if (rows > 0)
            {
                moved += rows;
                touchedTables.Add(table);
            }
        }

        return moved;
    }

    /// <summary>
    /// Approved outranks Pending, and Pending outranks Rejected. For example, Pending with Rejected
    /// gives Pending, and Rejected with Rejected gives Rejected.
    /// </summary>
    private static OrganizationMembershipStatus PreferredStatus(
        OrganizationMembershipStatus first,
        OrganizationMembershipStatus second)
    {
        if (first == OrganizationMembershipStatus.Approved ||
            second == OrganizationMembershipStatus.Approved)
        {
            return OrganizationMembershipStatus.Approved;
        }

        return first == OrganizationMembershipStatus.Pending ||
            second == OrganizationMembershipStatus.Pending
                ? OrganizationMembershipStatus.Pending
                : OrganizationMembershipStatus.Rejected;
    }

    /// <summary>
    /// Copies a value only where the kept member's field is blank, so the kept member's existing
    /// values always win.
    /// </summary>
    private static void FillMissingProfileValues(MemberEntity primary, MemberEntity duplicate)
    {
        if (string.IsNullOrWhiteSpace(primary.FirstName))
        {
            primary.FirstName = duplicate.FirstName;
        }

        if (string.IsNullOrWhiteSpace(primary.LastName))
        {
            primary.LastName = duplicate.LastName;
        }

        if (string.IsNullOrWhiteSpace(primary.MembershipDefinitionId))
        {
            primary.MembershipDefinitionId = duplicate.MembershipDefinitionId;
        }

        // Both addresses are made non-null first so that the property reads below cannot fail on a
        // missing address.
        primary.Address ??= new Address();
        duplicate.Address ??= new Address();
        if (string.IsNullOrWhiteSpace(primary.Address.Address1))
        {
            primary.Address.Address1 = duplicate.Address.Address1;
        }

        if (string.IsNullOrWhiteSpace(primary.Address.Address2))
        {
            primary.Address.Address2 = duplicate.Address.Address2;
        }

        if (string.IsNullOrWhiteSpace(primary.Address.City))
        {
            primary.Address.City = duplicate.Address.City;
        }

        if (string.IsNullOrWhiteSpace(primary.Address.State))
        {
            primary.Address.State = duplicate.Address.State;
        }

        if (string.IsNullOrWhiteSpace(primary.Address.Zip))
        {
            primary.Address.Zip = duplicate.Address.Zip;
        }
    }

    /// <summary>
    /// Both of the first member's names must be non-empty after trimming. Given that, equality
    /// implies the second member's names are non-empty too. For example, " ann " matches "ANN", but
    /// two members with blank names never match.
    /// </summary>
    private static bool SameNormalizedName(MemberEntity first, MemberEntity second)
    {
        return NormalizeText(first.FirstName).Length > 0 &&
            NormalizeText(first.LastName).Length > 0 &&
            NormalizeText(first.FirstName) == NormalizeText(second.FirstName) &&
            NormalizeText(first.LastName) == NormalizeText(second.LastName);
    }

    /// <summary>
    /// Uses invariant culture so that comparisons do not depend on the server's locale.
    /// </summary>
    private static string NormalizeText(string? value) => (value ?? string.Empty).Trim().ToUpperInvariant();
    private static string NormalizeEmail(string? value) => (value ?? string.Empty).Trim().ToLowerInvariant();
    private static string NormalizePhone(string? value)
    {
        return new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// The "|" separator keeps the digits apart from the line type ID in the combined key.
    /// </summary>
    private static string PhoneIdentity(PhoneNumberEntity phone) =>
        NormalizePhone(phone.Number) + "|" + phone.TypeOfPhoneLineId;

    /// <summary>
    /// Wraps the name in double quotes and doubles any embedded quote. For example, a"b becomes
    /// "a""b".
    /// </summary>
    private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";
}
