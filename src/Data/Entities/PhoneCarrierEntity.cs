/*
 * Holds a phone carrier's name, its domain, a text type number and a popularity rating.
 */
using System.ComponentModel.DataAnnotations;

namespace CharitySync.Data.Entities;

public class PhoneCarrierEntity : AuditableEntity
{
	public string PhoneCarrierId { get; set; } = Helpers.UlidGenerator.NewUlid();

	public required string CellCarrier { get; set; }

    public required string Domain { get; set; }

	public int TextTypeId { get; set; }

	public int PopularityRating { get; set; }
}
