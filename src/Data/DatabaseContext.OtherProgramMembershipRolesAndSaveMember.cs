/*
 * Reads organization role data and registers new members, each method opening its own short-lived
 * context from the factory and disposing it on exit. Role queries are read-only projections.
 * Registration rejects a duplicate email, then writes a member and its credential in one
 * transaction, reporting any failure as a (Success, Message) pair after showing an alert.
 */
using CharitySync.Data.Entities;
using CharitySync.Services;
using CharitySync.Views;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Data;

public partial class DatabaseContext : IAsyncDisposable
{
    #region RoleInfo
    public async Task<IReadOnlyList<OrganizationMemberRoleAssignment>> GetOrganizationMembershipRolesAsync(string organizationId)
    {
        await using var context = await _factory.CreateDbContextAsync();

        // This query is not run here. It is composed into the join below as a subquery of this
        // organization's pending, non-deleted memberships.
        var pendingIds = context.OrganizationMemberships.AsNoTracking()
            .Where(x => x.OrganizationId == organizationId &&
                        (int)x.Status == (int)OrganizationMembershipStatus.Pending &&
                        x.IsDeleted == false)
            .Select(x => x.OrganizationMembershipId);

        // The join supplies the organization and member ids for each role. Only non-deleted roles
        // whose membership is in the pending set are kept, so an organization with no pending
        // memberships yields an empty list.
        return await context.OrganizationMemberRoles.AsNoTracking()
            .Join(context.OrganizationMemberships.AsNoTracking(),
                role => role.OrganizationMembershipId,
                membership => membership.OrganizationMembershipId,
                (role, membership) => new { role, membership })
            .Where(x => pendingIds.Contains(x.role.OrganizationMembershipId) && x.role.IsDeleted == false)
            .Select(x => new OrganizationMemberRoleAssignment(
                x.role.OrganizationMemberRoleId,
                x.role.OrganizationMembershipId,
                x.membership.OrganizationId,
                x.membership.MemberId,
                x.role.RoleId))
            .ToListAsync();
    }
    public async Task<List<RoleToViewMapDto>> GetActiveRolesViewMap()
    {
        await using var context = await _factory.CreateDbContextAsync();

        // Every mapping row is projected with no filtering.
        return await context.RoleToViewMaps.Select(m => new RoleToViewMapDto
        {
            Role = m.Role,
            ViewName = m.ViewName
        }).ToListAsync();
    }

    #endregion
    #region Member
    public async Task<(bool Success, string Message)> SaveMemberAsync(string firstName, string lastName, string phoneNumber, string email)
    {
        try
        {
            await using var context = await _factory.CreateDbContextAsync();
            await using var transaction = await context.Database.BeginTransactionAsync();
            var normalizedEmail = email?.Trim().ToUpperInvariant();

            var existingMember = await context.Members.AsNoTracking()
                .FirstOrDefaultAsync(m => m.Email != null && m.Email.ToUpper() == normalizedEmail);

            // Returning here disposes the transaction uncommitted, before anything is written.
            if (existingMember != null)
            {
                return (false, "Sorry! This email is already registered. Please login to your account or reset your password and try again");
            }

            var member = MemberEntity.NewMember(MemberEntityExtension.Create(firstName, lastName, email, phoneNumber));

            // 🔐 Generate auth key
            var authKey = Guid.NewGuid().ToString();

            // 🔐 Generate AES_GCM salt
            var salt = Guid.NewGuid().ToString();

            // 🔐 Encrypt auth key
            var encryptionService = new EncryptionService(salt);

            // The generated key is stored encrypted, and its hash below becomes the stored
            // password. The salt used to build the encryption service is saved on the credential
            // row.
            var encryptedAuthKey = encryptionService.Encrypt(authKey);

            // 🔐 Hash password
            var hashedPassword = PasswordService.HashPassword(authKey);

            // One timestamp fills both the created and modified fields, so they match exactly on a
            // new row.
            var now = DateTime.UtcNow;

            var credential = new MemberCredentialEntity
            {
                MemberCredentialId = Guid.NewGuid().ToString().ToUpperInvariant(),
                MemberId = member.MemberId,
                Password = hashedPassword,
                AuthorizationKey = encryptedAuthKey,
                Salt = salt,
                Algorithm = "AES_GCM",
                CreatedByMemberId = member.MemberId,
                LastModifiedByMemberId = member.MemberId,
                CreatedOn = now,
                LastModifiedOn = now
            };

            context.Members.Add(member);
            context.MemberCredentials.Add(credential);

            // Both rows are saved in a single call inside the transaction, so a failure leaves
            // neither one in place.
            await context.SaveChangesAsync();
            await transaction.CommitAsync();

            return (true, PasswordResetService.RegistrationSuccessMessage);
        }
        catch (DbUpdateException ex)
        {
            // The inner exception's message, or empty if there is none, is shown in the alert and
            // used to build the returned message.
            var innerMessage = ex.InnerException?.Message ?? string.Empty;
            await DisplayAlert("Save Error",
                $"[{ex.GetType().Name}]\n{ex.Message}\n\nInner: {ex.InnerException?.GetType().Name}\n{innerMessage}",
                "OK");
            return (false, $"Save Error: {DescribeDbUpdateError(ex, innerMessage)}");
        }
        catch (Exception ex)
        {
            // Any other failure gets the same alert and returns false instead of propagating.
            await DisplayAlert("Save Error",
                $"[{ex.GetType().Name}]\n{ex.Message}\n\nInner: {ex.InnerException?.GetType().Name}\n{ex.InnerException?.Message}",
                "OK");
            return (false, $"Save Error: {DescribeMemberSaveError(ex)}");
        }
    }
    #endregion
}
