/*
 * Records creation and update times for each table. The table name is the primary key, so each
 * table has at most one row.
 */
using System.ComponentModel.DataAnnotations;

namespace CharitySync.Data.Entities
{
    public class SyncTableStateEntity
    {
        [Key]
        public string TableName { get; set; } = string.Empty;
        public long CreatedUtc { get; set; }
        public long UpdatedUtc { get; set; }
        public string? UpdatedBy { get; set; }
    }
}
