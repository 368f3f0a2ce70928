/*
 * Holds attendance for one meeting: a general count, additional attendees, and a flag for meetings
 * recorded only by headcount.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace CharitySync.Data.Entities
{
    public class MeetingHeadcountEntity : AuditableEntity
    {
        public string MeetingHeadcountId { get; set; } = Helpers.UlidGenerator.NewUlid();
        public string MeetingId { get; set; } = string.Empty;
        public int GeneralCount { get; set; }
        public int AdditionalAttendees { get; set; }
        public bool IsHeadcountOnly { get; set; }
    }
}
