/*
 * Adds a member with one primary, notifying email address inside a single transaction, checks
 * whether a role has edit-or-higher access to the organization access view, and returns distinct
 * email addresses. Each public method opens its own context from _factory and disposes it on
 * return, while the role check reuses a context passed in by the caller.
 */
using Microsoft.EntityFrameworkCore;
using CharitySync.Data.Entities;

namespace CharitySync.Data;

public partial class DatabaseContext : IAsyncDisposable
{
    public async Task<(bool Success, string? ErrorMessage)> SendEmail(
        string firstName,
        string lastName,
        string phoneNumber,
        string email)
    {
        // Null inputs become empty strings, so the stored fields here are trimmed text and never
        // null.
        string localFirstName = firstName?.Trim() ?? string.Empty;
        string localLastName = lastName?.Trim() ?? string.Empty;
        string localPhoneNumber = phoneNumber?.Trim() ?? string.Empty;
        string localEmail = email?.Trim() ?? string.Empty;

        await using var db = await _factory.CreateDbContextAsync();
        await using var transaction = await db.Database.BeginTransactionAsync();

        try
        {
            MemberEntity newMember = new MemberEntity()
            {
                FirstName = localFirstName,
                LastName = localLastName,
                PhoneNumber = localPhoneNumber,
            };

            db.Members.Add(newMember);
            // This first save lets the database assign newMember.MemberId, which the email row
            // needs as its foreign key.
            await db.SaveChangesAsync();

            EmailAddressEntity newEmailAddress = new EmailAddressEntity()
            {
                MemberId = newMember.MemberId,
                Email = localEmail,
                IsPrimary = true,
                SendNotification = true
            };

            db.EmailAddresses.Add(newEmailAddress);
            await db.SaveChangesAsync();

            // Neither insert becomes visible until this commit, so a failure in either insert
            // leaves neither row stored.
            await transaction.CommitAsync();
            return (true, null);
        }
        catch (Exception ex)
        {
            // Errors from the rollback itself are swallowed so that the caller gets the original
            // exception's message.
            try { await transaction.RollbackAsync(); } catch { }
            return (false, ex.Message);
        }
    }

    private static async Task<bool> ValidateOrgRoleAsync(string roleId, CharitySyncDbContext db)
    {
        // AnyAsync only asks whether a matching mapping exists where neither the mapping nor the
        // view is deleted. Edit-or-higher means any ViewAccessLevel value that compares greater
        // than or equal to Edit.
        return await (from mapping in db.RoleToViewXrefs.AsNoTracking()
                      join view in db.ViewNames.AsNoTracking() on mapping.ViewNameId equals view.ViewNameId
                      where mapping.RoleId == roleId
                            && mapping.AccessLevel >= ViewAccessLevel.Edit
                            && view.ViewName == "OrganizationAccessView"
                            && !mapping.IsDeleted
                            && !view.IsDeleted
                      select mapping.RoleToViewXrefId).AnyAsync().ConfigureAwait(false);
    }

    public async Task<List<DistinctEmailAddressesEntity>> GetAllDistinctEmailAddresses()
    {
        await using var db = await _factory.CreateDbContextAsync();
        // The awaited List is fully loaded before db is disposed.
        List<DistinctEmailAddressesEntity> distinctEmails = await db.GetAllDistinctEmailAddresses();
        return distinctEmails;
    }
}
