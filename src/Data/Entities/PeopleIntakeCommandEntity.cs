/*
 * Queues a People intake request for an organization and actor, holding the request JSON, outcome,
 * timestamps, server response and last error.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace CharitySync.Data.Entities;

public sealed class PeopleIntakeCommandEntity
{
	/// <summary>
	/// CommandId defaults to empty and is not generated here, and Outcome starts as "Pending".
	/// </summary>
	public string CommandId { get; set; } = string.Empty;
	public string OrganizationId { get; set; } = string.Empty;
	public string ActorMemberId { get; set; } = string.Empty;
	public string ActorUid { get; set; } = string.Empty;
	public string RequestJson { get; set; } = string.Empty;
	public string Outcome { get; set; } = "Pending";
	public long CreatedUtc { get; set; }
	public string? ServerResponseJson { get; set; }
	public long? CompletedUtc { get; set; }
	public string? LastError { get; set; }
}
