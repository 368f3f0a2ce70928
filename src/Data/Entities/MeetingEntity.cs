/*
 * Holds a meeting in a group and organization, with recurrence settings and helpers that render
 * its date in local time.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace CharitySync.Data.Entities
{
    public class MeetingEntity : AuditableEntity
    {
        public string MeetingId { get; set; } = Helpers.UlidGenerator.NewUlid();
        public string GroupId { get; set; } = string.Empty;
        public string OrganizationId { get; set; } = string.Empty;
        public string MeetingName { get; set; } = string.Empty;
        public DateTime MeetingDate { get; set; }
        public string? RecurrenceSeriesId { get; set; }

        public bool IsRecurring { get; set; }

        public string RecurrencePattern { get; set; } = "None";

        public int RecurrenceIntervalWeeks { get; set; } = 1;

        public DateTime? RecurrenceEndsOn { get; set; }

        public string? RecurrenceTimeZoneId { get; set; }

        /// <summary>
        /// Only a UTC-kind date is converted to local time; Local and Unspecified dates are
        /// returned unchanged.
        /// </summary>
        public DateTime LocalMeetingDate => MeetingDate.Kind == DateTimeKind.Utc ? MeetingDate.ToLocalTime() : MeetingDate;

        /// <summary>
        /// A blank name yields just the date in the "g" short format. The name "Board " yields
        /// "Board - " followed by that date, because the name is trimmed.
        /// </summary>
        public string DisplayText => string.IsNullOrWhiteSpace(MeetingName) ? LocalMeetingDate.ToString("g") : $"{MeetingName.Trim()} - {LocalMeetingDate:g}";

    }
}
