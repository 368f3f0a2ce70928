/*
 * Collects the email addresses of a group's members and collapses repeated addresses per member.
 * Member ids come from the group cross-reference. When an organization id is given, they are
 * narrowed in memory to that organization's matching, non-deleted memberships. A single database
 * query then joins emails to members, drops blank addresses and groups the rows.
 */
using System.Runtime.CompilerServices;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Data
{
    public partial class DatabaseContext : IAsyncDisposable
    {
        /// <summary>
        /// Returns the distinct list of email addresses associated with the members of the given group.
        /// </summary>
        public async Task<List<DistinctEmailAddressesEntity>> GetDistictEmailAddressesAsync(string groupId, string? organizationId = null)
        {
            // A fresh context from the factory is used for this call only and is disposed
            // asynchronously when the method returns.
            await using CharitySyncDbContext charitySyncDbContext = await _factory.CreateDbContextAsync();

            List<string> memberIds = await charitySyncDbContext.GroupToMemberXrefs
                .AsNoTracking()
                .Where(item => item.GroupId == groupId)
                .Select(item => item.MemberId)
                .ToListAsync();

            // Null, empty or whitespace-only ids skip the organization filter entirely.
            if (!string.IsNullOrWhiteSpace(organizationId))
            {
                List<string> organizationMemberIds = await charitySyncDbContext.OrganizationMemberships
                    .AsNoTracking()
                    .Where(item =>
                        item.OrganizationId == organizationId &&
                        (int)item.Status == 1 &&
                        item.DirectoryActivityStatus == "Active" &&
                        !item.IsDeleted)
                    .Select(item => item.MemberId)
                    .Distinct()
                    .ToListAsync();

                // Intersect also removes duplicates. For example, group ids [a,b,b,c] and
                // organization ids [b,c,d] give [b,c]. An empty result makes the final query
                // return an empty list.
                memberIds = memberIds.Intersect(organizationMemberIds).ToList();
            }

            return await charitySyncDbContext.EmailAddresses
                .Join(
                    charitySyncDbContext.Members,
                    email => email.MemberId,
                    member => member.MemberId,
                    (email, member) => new { email, member })
                .Where(recipients =>
                    recipients.email.Email != null &&
                    recipients.email.Email.Trim() != string.Empty &&
                    memberIds.Contains(recipients.email.MemberId))
                .GroupBy(recipients => new
                {
                    recipients.email.MemberId,
                    recipients.member.FirstName,
                    recipients.member.LastName,
                    NormalizedEmail = recipients.email.Email.ToLower()
                }, recipients => new { recipients.email, recipients.member })
                .Select(recipients => new DistinctEmailAddressesEntity
                {
                    MemberId = recipients.Key.MemberId,
                    FirstName = recipients.Key.FirstName,
                    LastName = recipients.Key.LastName,
                    EmailAddress = recipients.Select(item => item.email.Email).First(),
                    SendNotification = recipients.Any(item => item.email.SendNotification),
                    IsSelected = recipients.Any(item => item.email.SendNotification)
                }).AsNoTracking().ToListAsync();
        }
    }
}
