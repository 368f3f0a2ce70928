/*
 * Declares sealed classes that only hold data: users, donors, gifts, events, attendance, lookup
 * lists, activities and saved reports, each made of public auto-properties for other code to read
 * and fill. Initializers start most strings as empty strings and the array and list properties as
 * empty arrays, so a new object can be read without null checks on those members. Integer
 * properties ending in Id hold keys. The nullable ones mark optional references, where null means
 * none and is kept apart from zero.
 */
using System;
using System.Collections.Generic;

namespace CharitySync.Data.Entities
{
    public sealed class UserEntity
    {
        /// <summary>
        /// A new Guid is made at every construction, so each user object gets its own Id unless the
        /// caller assigns one.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string? Username { get; set; }
        public string? DisplayName { get; set; }
        public string? PasswordHash { get; set; }
        public string? PasswordSalt { get; set; }
        /// <summary>
        /// New users default to the User role and to active, and both JSON text properties start as
        /// an empty JSON object, so parsing them yields no entries instead of meeting null.
        /// </summary>
        public string Role { get; set; } = "User";
        public string PermissionsJson { get; set; } = "{}";
        public string ScopesJson { get; set; } = "{}";
        public bool IsActive { get; set; } = true;
        /// <summary>
        /// Each timestamp is read on its own at construction, in UTC, so the two can differ by a
        /// few ticks; nothing here moves UpdatedUtc when other properties change.
        /// </summary>
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Donor contact details, notes and contact-block flags; every string starts empty, and the
    /// per-category event attendance blocks sit in a read-only list.
    /// </summary>
    public sealed class DonorEntity
    {
        public int DonorId { get; set; }
        public string DonorName { get; set; } = string.Empty;
        public string NameFirst { get; set; } = string.Empty;
        public string NameLast { get; set; } = string.Empty;
        public string Address1 { get; set; } = string.Empty;
        public string Address2 { get; set; } = string.Empty;
        public string HomePhone { get; set; } = string.Empty;
        public string WorkPhone { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string ZipCode { get; set; } = string.Empty;
        public bool ContributionsYN { get; set; }
        public string Notes { get; set; } = string.Empty;
        public string DonorBlockEmail { get; set; } = string.Empty;
        public bool DonorBlockMailing { get; set; }
        public bool DonorBlockEmailing { get; set; }
        public bool DonorBlockCalling { get; set; }
        public bool DonorBlockSoliciting { get; set; }
        public int BlockReasonId { get; set; }
        /// <summary>
        /// Defaults to an empty array so callers can enumerate it at once; through IReadOnlyList
        /// the list can only be changed by assigning a whole new one.
        /// </summary>
        public IReadOnlyList<DonorEventAttendanceBlockEntity> EventAttendanceBlocks { get; set; } = Array.Empty<DonorEventAttendanceBlockEntity>();
        /// <summary>
        /// Starts as an empty byte array, not null, and DonorEventAttendanceBlockEntity uses the
        /// same default.
        /// </summary>
        public byte[] RowVersion { get; set; } = Array.Empty<byte>();
    }

    /// <summary>
    /// One block flag for a donor and category pair, with its own integer id and the donor's id
    /// kept as a plain integer.
    /// </summary>
    public sealed class DonorEventAttendanceBlockEntity
    {
        public int DonorEventAttendanceBlockId { get; set; }
        public int DonorId { get; set; }
        public int CategoryId { get; set; }
        public bool IsBlocked { get; set; }
        public byte[] RowVersion { get; set; } = Array.Empty<byte>();
    }

    public sealed class FundingCategoryEntity
    {
        public int FundingCategoryId { get; set; }
        public string FundingCategoryName { get; set; } = string.Empty;
        public bool IsManaged { get; set; }
    }

    public sealed class FundingItemEntity
    {
        public int FundingItemId { get; set; }
        public string FundingItemName { get; set; } = string.Empty;
        /// <summary>
        /// The category is referenced only by FundingCategoryId; no navigation property leads to
        /// FundingCategoryEntity.
        /// </summary>
        public int FundingCategoryId { get; set; }
    }

    public sealed class ReportingCategoryEntity
    {
        public int ReportingCategoryId { get; set; }
        public string ReportingCategoryName { get; set; } = string.Empty;
    }

    public sealed class IncomeTypeEntity
    {
        public int IncomeTypeId { get; set; }
        public string IncomeTypeName { get; set; } = string.Empty;
    }

    public sealed class IncomeDescriptionEntity
    {
        public int IncomeDescriptionId { get; set; }
        /// <summary>
        /// Descriptions are grouped under an income type by this id.
        /// </summary>
        public int IncomeTypeId { get; set; }
        public string IncomeDescriptionName { get; set; } = string.Empty;
    }

    public sealed class GiftTransactionEntity
    {
        public int GiftId { get; set; }
        public int DonorId { get; set; }
        public int IncomeTypeId { get; set; }
        public int IncomeDescriptionId { get; set; }
        public decimal Amount { get; set; }
        public DateTime TransactionDate { get; set; }
        public int ReceiptMethodId { get; set; }
        public int ValuableItemCount { get; set; }
        public string ValuableItemsDescriptions { get; set; } = string.Empty;
        /// <summary>
        /// Null means no per-item value was given, which is not the same as zero; the count and the
        /// descriptions have no such null state.
        /// </summary>
        public decimal? ValuableItemsValueEach { get; set; }
        public decimal TaxDeductibleAmount { get; set; }
        public int PaymentMethodId { get; set; }
        public string CheckNumber { get; set; } = string.Empty;
        /// <summary>
        /// Null means no deposit record or accounting code set, while the non-nullable int ids
        /// above read 0 when unset.
        /// </summary>
        public int? BankDepositRecordId { get; set; }
        public int? AccountingCodeSetId { get; set; }
    }

    public sealed class EventRecordEntity
    {
        public int EventId { get; set; }
        public string EventName { get; set; } = string.Empty;
        public string EventShortDescription { get; set; } = string.Empty;
        public string EventLongDescription { get; set; } = string.Empty;
        public decimal EventBudget { get; set; }
        public string EventAlternateTitle { get; set; } = string.Empty;
        /// <summary>
        /// Null means the event has no default accounting code set.
        /// </summary>
        public int? DefaultAccountingCodeSetId { get; set; }
        public bool SuppressOrgContactFields { get; set; }
        public bool IncludeOnAttendedEventsReport { get; set; }
    }

    public sealed class EventAttendanceEntity
    {
        public int EventAttendanceId { get; set; }
        public int DonorId { get; set; }
        public int EventId { get; set; }
        /// <summary>
        /// A byte id limits the attendee type to 0 through 255; the byte ids on ActivityEntity have
        /// the same range.
        /// </summary>
        public byte AttendeeTypeId { get; set; }
        /// <summary>
        /// Only the donation can record no value, because the ticket and table amounts are not
        /// nullable; TablesPurchased is a decimal, so a count such as 0.5 fits.
        /// </summary>
        public decimal? DonationAmount { get; set; }
        public decimal TablesPurchased { get; set; }
        public int TicketCount { get; set; }
        public decimal TicketsPurchasedAmount { get; set; }
        public int TicketsUsed { get; set; }
        public bool Attended { get; set; }
        public bool TicketsOnly { get; set; }
        public bool UseHMContributionForSeatingAndMDYChart { get; set; }
        public bool ReceiveEmailNotice { get; set; }
        public bool PrintPlacecard { get; set; }
        public bool EventsGoodieBagPickedUp { get; set; }
        public bool EventsAttended { get; set; }
        public bool LeadTeam { get; set; }
        public bool SupportingMember { get; set; }
        public bool GetMarchStormReminder { get; set; }
        public bool HMEventSpecialEmailList { get; set; }
        public bool EventLiveAuctionWinner { get; set; }
        public bool EventSilentAuctionWinner { get; set; }
        public int DonorForPlacecardId { get; set; }
        public string PlacecardEntryDesc { get; set; } = string.Empty;
        public bool SaveAs { get; set; }
        public int ReceiptMethodId { get; set; }
        public int SalutationId { get; set; }
    }

    public sealed class ItemEntity
    {
        public int ItemId { get; set; }
        public string ItemName { get; set; } = string.Empty;
    }

    public sealed class ActivityEntity
    {
        public int ActivityId { get; set; }
        public string ActivityName { get; set; } = string.Empty;
        public byte ActivityTypeId { get; set; }
        public byte ActivityStatusId { get; set; }
        /// <summary>
        /// Null means no desired date is set.
        /// </summary>
        public DateTime? DateDesired { get; set; }
        public byte ActivityUrgencyId { get; set; }
        public string ActivityNotes { get; set; } = string.Empty;
        public string RecurMethod { get; set; }
        /// <summary>
        /// Null means no interval; otherwise it holds 0 through 255.
        /// </summary>
        public byte? RecurlyIn { get; set; }
        public bool VisibleThroughEmployeeBeingAssigned { get; set; }
        public string ReasonMiss { get; set; } = string.Empty;
        public bool SetOnComplete { get; set; }
    }

    public sealed class SavedReportEntity
    {
        public int ReportId { get; set; }
        public string ReportName { get; set; } = string.Empty;
        public string ReportFilterDesc { get; set; } = string.Empty;
        public int CustomReportYN { get; set; }
        public string UserName { get; set; } = string.Empty;
        /// <summary>
        /// Null means the saved report has no category.
        /// </summary>
        public int? CustomReportCategory { get; set; }
    }
}
