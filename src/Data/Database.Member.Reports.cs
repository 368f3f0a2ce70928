/*
 * Builds recipient lists by joining email addresses to their members and collapsing them to one
 * row per member and lowercased address, after dropping null or blank addresses. A row counts as
 * notified, and starts selected, when any address in its group has SendNotification set. The
 * group-filtered variant first collects the selected group ids, then keeps only members of those
 * groups who are not flagged DoNotContact.
 */
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

#nullable enable

namespace CharitySync.Data;

#region Member-specific Reports
public partial class DatabaseContext
{
	/// <summary>
	/// Get a list of distinct emails for all members
	/// </summary>
	/// <returns></returns>
	public async Task<List<DistinctEmailAddressesEntity>> GetDistinctEmailAddressesAsync()
	{
		await using var context = await _factory.CreateDbContextAsync();

		return await (from email in context.EmailAddresses
					  join member in context.Members on email.MemberId equals member.MemberId
					  where email.Email != null && email.Email.Trim() != ""
					  group new { email, member } by new { email.MemberId, member.FirstName, member.LastName, NormalizedEmail = email.Email!.ToLower() } into recipients
					  select new DistinctEmailAddressesEntity
					  {
						  MemberId = recipients.Key.MemberId,
						  FirstName = recipients.Key.FirstName,
						  LastName = recipients.Key.LastName,
						  EmailAddress = recipients.Select(item => item.email.Email).First(),
						  SendNotification = recipients.Any(item => item.email.SendNotification),
						  IsSelected = recipients.Any(item => item.email.SendNotification)
					  })
				.AsNoTracking()
				.ToListAsync();
	}

	/// <summary>
	/// Get a list of emails for all members who belong to the specified groups
	/// </summary>
	/// <param name="groupId"></param>
	/// <param name="organizationId"></param>
	/// <returns></returns>
	public async Task<List<DistinctEmailAddressesEntity>> GetDistinctEmailAddressesByGroupsAsync(string? groupId = "*", string? organizationId = null)
	{
		await using var context = await _factory.CreateDbContextAsync();

		// Only group links marked IsSelected count, and a blank organization id lets groups from
		// every organization through.
		var selectedGroupIds = await (from gu in context.GroupUsers
					   join g in context.Groups on gu.GroupId equals g.GroupId
					   where string.IsNullOrWhiteSpace(organizationId) || g.OrganizationId == organizationId
					   where gu.IsSelected
					   where groupId == null || groupId == "*" || gu.GroupId == groupId
					   select gu.GroupId)
				   .AsNoTracking()
				   .ToListAsync();

		try
		{
			return await context.EmailAddresses
				.Join(context.Members,
					email => email.MemberId,
					member => member.MemberId,
					(email, member) => new { email, member })
				.Where(x => x.email.Email != null && x.email.Email.Trim() != "" && x.member.DoNotContact == false)
				.Where(x => selectedGroupIds.Contains(x.member.GroupId))
				.GroupBy(x => new { x.email.MemberId, x.member.FirstName, x.member.LastName, NormalizedEmail = x.email.Email!.ToLower() })
				.Select(recipients => new DistinctEmailAddressesEntity
				{
					MemberId = recipients.Key.MemberId,
					FirstName = recipients.Key.FirstName,
					LastName = recipients.Key.LastName,
					EmailAddress = recipients.Select(item => item.email.Email).First(),
					SendNotification = recipients.Any(item => item.email.SendNotification),
					IsSelected = recipients.Any(item => item.email.SendNotification)
				})
				.AsNoTracking()
				.ToListAsync();
		}
		catch (Exception)
		{
			// Any failure while running the query returns an empty list instead of throwing.
			return [];
		}
	}
}
#endregion
