/*
 * Records how a split income is divided between one or two income rows. For each side it keeps the
 * original fund and amount, the original total, optional override funds and amounts, and the
 * selected fund, all scoped to an organization. The second side's fields are nullable, so a split
 * can reference a single row.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace CharitySync.Data.Entities
{
    public class IncomeSplitFundAllocationEntity : AuditableEntity
    {
        /// <summary>
        /// Defaults to a newly generated ULID when the object is constructed.
        /// </summary>
        public string IncomeSplitFundAllocationEntityId { get; set; } = Helpers.UlidGenerator.NewUlid();
        public string IncomeId1 { get; set; } = string.Empty;
        public string? IncomeId2 { get; set; }
        public string SelectedFundId { get; set; } = string.Empty;
        public string OriginalFundId1 { get; set; } = string.Empty;
        public string? OriginalFundId2 { get; set; }
        public decimal OriginalAmount1 { get; set; }
        public decimal? OriginalAmount2 { get; set; }
        public decimal OriginalTotalAmount { get; set; }
        public string? OverrideFundId1 { get; set; }
        public string? OverrideFundId2 { get; set; }
        public decimal? OverrideAmount1 { get; set; }
        public decimal? OverrideAmount2 { get; set; }
        public decimal? OverrideTotalAmount { get; set; }
        public string OrganizationId { get; set; } = string.Empty;
    }
}
