/*
 * Builds the email recipient list for one organization, using a single short-lived context for two
 * queries. The first collects the IDs of members whose membership is accepted, active and not
 * deleted. The second joins those members' non-blank email addresses to their names and collapses
 * duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using CharitySync.Data.Entities;
using CharitySync.Data.Models;

namespace CharitySync.Data
{
    public partial class DatabaseContext : IAsyncDisposable
    {
        /// <summary>
        /// Rows come back with IsSelected set to false.
        /// </summary>
        public async Task<List<DistinctEmailAddressesEntity>> GetDistinctEmailAddresses(string organizationId)
        {
            #region Object Query

            // The context is disposed when the method returns, so it must outlive both queries.
            await using var dbContext = await _factory.CreateDbContextAsync();
            // If no membership matches, this list is empty and the Contains filter below lets no
            // address through.
            var memberIds = await dbContext.OrganizationMemberships
                .AsNoTracking()
                .Where(item => item.OrganizationId == organizationId &&
                               item.Status == (int)EnumOrganizationMembershipStatus.Accepted &&
                               item.DirectoryActivityStatus == "Active" &&
                               !item.IsDeleted)
                .Select(item => item.MemberId)
                .Distinct()
                .ToListAsync();

            var emails = await dbContext.EmailAddresses
                .Join(dbContext.Members,
                      email => email.MemberId,
                      member => member.MemberId,
                      (email, member) => new { email, member })
                .Where(item => item.email.Email != null &&
                               item.email.Email.Trim() != "" &&
                               memberIds.Contains(item.email.MemberId))
                .GroupBy(item => new
                {
                    MemberId = item.email.MemberId,
                    FirstName = item.member.FirstName,
                    LastName = item.member.LastName,
                    NormalizedEmail = item.email.Email.ToLower(),
                },
                item => new { item.email, item.member })
                .Select(recipients => new DistinctEmailAddressesEntity
                {
                    MemberId = recipients.Key.MemberId,
                    FirstName = recipients.Key.FirstName,
                    LastName = recipients.Key.LastName,
                    EmailAddress = recipients.Select(item => item.email.Email).First(),
                    SendNotification = recipients.Any(item => item.email.SendNotification),
                    IsSelected = false
                })
                .AsNoTracking()
                .ToListAsync();

            #endregion

            return emails;
        }
    }
}
