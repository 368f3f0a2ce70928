/*
 * Loads and saves the signed-in member's profile, and reads their donation totals by year and
 * their single donations in a date range. Each public method first takes the member id from the
 * auth service. The profile methods fall back to the passed id when no one is signed in, while the
 * donation methods then return an empty result. The organization comes from the shell page
 * currently shown. When there is none, donation queries cover only the member, across all
 * organizations. Otherwise the household service resolves which member ids are counted, and the
 * query reads them through a fresh context without tracking.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.ViewModels;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CharitySync.Services
{
    /// <summary>
    /// Loads a member's profile and donation history via EF Core.
    /// </summary>
    public class MemberProfileProvider
    {
        private readonly AuthService _auth;
        private readonly DatabaseContext _db;
        private readonly IHouseholdDonationReportService _householdDonations;

        public MemberProfileProvider(AuthService auth, DatabaseContext db, IHouseholdDonationReportService householdDonations)
        {
            _auth = auth;
            _db = db;
            _householdDonations = householdDonations;
        }

        /// <summary>
        /// Returns a read-only view model for the given member.
        /// </summary>
        public async Task<MemberProfile?> GetMemberProfileAsync(string memberId)
        {
            var currentMemberId = _auth?.GetCurrentMemberId();
            // The signed-in member's id overrides the argument. The argument is used only when
            // `_auth` is null or reports no current member.
            memberId = currentMemberId ?? memberId;
            if (string.IsNullOrWhiteSpace(memberId)) return null;

            var organizationId = GetSelectedOrganizationId();
            // Use the primary view to populate profile
            var list = await _db.SelectMembersAsync(organizationId);
            // This is a linear search over the organization's member rows. It gives null, and so a
            // null profile, when the list is null or has no row with this id.
            var r = list?.FirstOrDefault(m => m.MemberId == memberId);
            if (r == null) return null;

            return new MemberProfile
            {
                FirstName = r.FirstName,
                LastName = r.LastName,
                Email = r.EmailAddress,
                Phone = r.PhoneNumber,
                Address = r.Address1,
                City = r.City,
                State = r.State,
                HouseholdName = r.HouseholdName,
                HouseholdRelationship = r.HouseholdRelationship,
                DateOfBirth = r.DateOfBirth,
                HouseholdGivingAccess = r.HouseholdGivingAccess,
                PhoneCarrierId = r.PhoneCarrierId,
                TypeOfPhoneLineId = r.TypeOfPhoneLineId
            };
        }

        /// <summary>
        /// Updates a member's profile (primary email/phone).
        /// </summary>
        public async Task UpdateMemberProfileAsync(string memberId, MemberProfile profile)
        {
            var currentMemberId = _auth?.GetCurrentMemberId();
            memberId = currentMemberId ?? memberId;
            if (string.IsNullOrWhiteSpace(memberId))
                return;

            // The update looks the member up through `GetMembersAsync`, which takes no
            // organization id. Unlike the read above, it does not filter on the selected
            // organization.
            var list = await _db.GetMembersAsync();
            var member = list?.FirstOrDefault(x => x.MemberId == memberId);
            if (member == null) return;

            // Null name and address fields become empty strings and are trimmed. The phone number
            // and email below are only null-coalesced, not trimmed.
            member.FirstName = (profile.FirstName ?? string.Empty).Trim();
            member.LastName = (profile.LastName ?? string.Empty).Trim();
            // A member with no address gets a new one here, so the three assignments after it do
            // not dereference null.
            member.Address ??= new Address();
            member.Address.Address1 = (profile.Address ?? string.Empty).Trim();
            member.Address.City = (profile.City ?? string.Empty).Trim();
            member.Address.State = (profile.State ?? string.Empty).Trim();

            // The primary phone and email are built from the profile each time without an id, so
            // they replace the member's main rows; a null phone number or line type becomes an
            // empty string, while a null carrier id is kept as null.
            var phone = new PhoneNumberEntity
            {
                PhoneNumberId = string.Empty,
                MemberId = memberId,
                Number = profile.Phone ?? string.Empty,
                PhoneCarrierId = profile.PhoneCarrierId, // may be null
                TypeOfPhoneLineId = profile.TypeOfPhoneLineId ?? string.Empty,
                IsPrimary = true
            };

            // The email is built the same way as the phone: an empty id, marked as primary, with
            // notifications always switched on whatever the member chose before.
            var email = new EmailAddressEntity
            {
                EmailAddressId = string.Empty,
                MemberId = memberId,
                Email = profile.Email ?? string.Empty,
                IsPrimary = true,
                SendNotification = true
            };

            // The member, phone and email are handed over in a single call. How the rows are
            // stored depends on `UpdateMemberAsync`.
            await _db.UpdateMemberAsync(member, phone, email);
        }

        /// <summary>
        /// Summed donations per year for the last N years. For a primary,
        /// includes their own givings plus non-primary members in any
        /// household where the primary has elected to share their history.
        /// </summary>
        public async Task<IEnumerable<YearDonation>> GetDonationsByYearAsync(int lastNYears, bool includeHousehold = false)
        {
            // Totals cover only the signed-in member, and any household members the scope adds.
            // There is no fallback id here.
            var memberId = _auth?.GetCurrentMemberId();
            if (string.IsNullOrWhiteSpace(memberId)) return Enumerable.Empty<YearDonation>();

            var organizationId = GetSelectedOrganizationId();
            // This is a separate context from the factory behind `_db`. It is disposed when the
            // method returns.
            await using var db = await _db.GetFactory().CreateDbContextAsync();
            HouseholdDonationScope scope;
            // With no selected organization, the scope is just this member at the own-only level.
            // The organization test in the query below is then skipped, so gifts to every
            // organization are summed. Otherwise the household service decides the ids from
            // `includeHousehold`, at the household-summary level.
            if (string.IsNullOrWhiteSpace(organizationId))
                scope = new HouseholdDonationScope(null, new[] { memberId }, CharitySync.Data.Entities.HouseholdGivingAccessLevel.OwnOnly);
            else
                scope = await _householdDonations.ResolveScopeAsync(organizationId, memberId, includeHousehold, CharitySync.Data.Entities.HouseholdGivingAccessLevel.HouseholdSummary);
            // For a current year Y and lastNYears = 3, startYear is Y - 2. A value of 1 gives only
            // the current year. A value of 0 or less puts startYear after the current year, and
            // the loop below then adds nothing.
            var startYear = DateTime.Today.Year - (lastNYears - 1);

            // Grouping and summing run in the database, one row per calendar year with gifts. Rows
            // dated after the current year are summed here but never read by the loop below.
            var byYear = await db.Incomes.AsNoTracking()
                .Where(i => scope.MemberIds.Contains(i.DonorId)
                            && (string.IsNullOrWhiteSpace(organizationId)
                                || i.OrganizationId == organizationId)
                            && i.DonationDate.Year >= startYear)
                .GroupBy(i => i.DonationDate.Year)
                .Select(g => new
                {
                    Year  = g.Key,
                    Total = g.Sum(x => x.Amount)
                })
                .ToListAsync();

            var result = new List<YearDonation>();
            // The loop walks from the current year down to startYear, so results are newest first.
            // Any year with no donations is filled with 0m, which gives exactly lastNYears entries
            // when that value is positive.
            for (int y = DateTime.Today.Year; y >= startYear; y--)
            {
                var row = byYear.FirstOrDefault(r => r.Year == y);
                result.Add(new YearDonation
                {
                    Year = y,
                    TotalAmount = row?.Total ?? 0m
                });
            }
            return result;
        }

        /// <summary>
        /// Returns individual donations (entries) for the specified member within the provided range.
        /// Includes an adjacent start/end when provided by UI (caller decides).
        /// </summary>
        public async Task<IEnumerable<DonationEntry>> GetDonationEntriesAsync(DateTime from, DateTime to, bool includeHousehold = false)
        {
            var memberId = _auth?.GetCurrentMemberId();
            if (string.IsNullOrWhiteSpace(memberId)) return Enumerable.Empty<DonationEntry>();

            var organizationId = GetSelectedOrganizationId();
            await using var db = await _db.GetFactory().CreateDbContextAsync();
            var scope = string.IsNullOrWhiteSpace(organizationId)
                ? new HouseholdDonationScope(null, new[] { memberId }, CharitySync.Data.Entities.HouseholdGivingAccessLevel.OwnOnly)
                : await _householdDonations.ResolveScopeAsync(organizationId, memberId, includeHousehold);
            // Times of day are dropped. The end is the day after `to`, so all of that day is
            // included. For example, from day D at 14:00 to day D+2 at 09:00 becomes D 00:00 up
            // to, but not including, D+3 00:00. If `to` falls before `from`, nothing matches.
            var rangeStart = new DateTime(from.Year, from.Month, from.Day);
            var endExclusive = new DateTime(to.Year, to.Month, to.Day).AddDays(1);

            // Entries are ordered oldest first. Fund, payment method and income type names are
            // looked up by id through subqueries in the same query, and each is an empty string
            // when no row matches. Null notes also become empty.
            return await db.Incomes.AsNoTracking()
                .Where(i => scope.MemberIds.Contains(i.DonorId)
                            && (string.IsNullOrWhiteSpace(organizationId)
                                || i.OrganizationId == organizationId)
                            && i.DonationDate >= rangeStart
                            && i.DonationDate < endExclusive)
                .OrderBy(i => i.DonationDate)
                .Select(i => new DonationEntry
                {
                    Date = i.DonationDate.Date,
                    Fund = db.Funds.Where(f => f.FundId == i.FundId).Select(f => f.Name).FirstOrDefault() ?? string.Empty,
                    Amount = i.Amount,
                    PaymentMethod = db.PaymentMethods.Where(m => m.PaymentMethodId == i.PaymentMethodId).Select(m => m.Name).FirstOrDefault() ?? string.Empty,
                    IncomeType = db.IncomeTypes.Where(t => t.IncomeTypeId == i.IncomeTypeId).Select(t => t.Name).FirstOrDefault() ?? string.Empty,
                    Description = i.Notes ?? string.Empty
                })
                .ToListAsync();
        }

        /// <summary>
        /// Returns null when the current page is not an AppShell, when no organization is selected,
        /// or when reading the page throws. Callers treat null as "no organization".
        /// </summary>
        private static string? GetSelectedOrganizationId()
        {
            try
            {
                return (AppPage.Current as AppShell)?.SelectedOrganization?.OrganizationId;
            }
            catch
            {
                return null;
            }
        }

        #region Lookups

        /// <summary>
        /// Pass-throughs that return the lookup rows whose ids are stored in `PhoneCarrierId` and
        /// `TypeOfPhoneLineId`.
        /// </summary>
        public async Task<List<PhoneCarrierEntity>> GetPhoneCarriersAsync() => await _db.GetPhoneCarriersAsync();
        public async Task<List<TypeOfPhoneLineEntity>> GetTypesOfPhoneLinesAsync() => await _db.GetTypesOfPhoneLinesAsync();
        #endregion
    }

    /// <summary>
    /// A flat view model filled from a member row. `UpdateMemberProfileAsync` reads back only the
    /// names, address, city, state, phone, email, carrier and line type. Household fields and date
    /// of birth are never written.
    /// </summary>
    public class MemberProfile
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string HouseholdName { get; set; }
        public HouseholdRelationshipType HouseholdRelationship { get; set; }
        public DateTime? DateOfBirth { get; set; }
        public HouseholdGivingAccessLevel HouseholdGivingAccess { get; set; }
        public string PhoneCarrierId { get; set; }
        public string TypeOfPhoneLineId { get; set; }
    }
}
