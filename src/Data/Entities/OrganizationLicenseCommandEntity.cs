/*
 * Queues a license command for an organization and member, holding its JSON payload, review data,
 * outcome, timestamps, server response and last error.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace CharitySync.Data.Entities;

public sealed class OrganizationLicenseCommandEntity
{
	/// <summary>
	/// CommandId defaults to an empty string instead of a generated ULID, so the caller must assign
	/// it.
	/// </summary>
	public string CommandId { get; set; } = string.Empty;
	public string OrganizationId { get; set; } = string.Empty;
	public string MemberId { get; set; } = string.Empty;
	public string ActorUid { get; set; } = string.Empty;
	public string PayloadJson { get; set; } = string.Empty;
	public string ReviewJson { get; set; } = string.Empty;
	/// <summary>
	/// Outcome starts as "Pending"; CompletedUtc and ServerResponseJson stay null until set.
	/// </summary>
	public string Outcome { get; set; } = "Pending";
	public long CreatedUtc { get; set; }
	public string? ServerResponseJson { get; set; }
	public long? CompletedUtc { get; set; }
	public string? LastError { get; set; }
}
