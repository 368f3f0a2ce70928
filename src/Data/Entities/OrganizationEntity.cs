/*
 * Holds an organization with its lifecycle state, archive and restore audit fields, sync polling
 * interval and saved People list column settings.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CharitySync.Data.Entities;

public class OrganizationEntity : AuditableEntity
{
	public string OrganizationId { get; set; } = Helpers.UlidGenerator.NewUlid();
	public required string Name { get; set; }
	public string? City { get; set; }
	public string? State { get; set; }
	public string? Description { get; set; }

	public string LifecycleStatus { get; set; } = "Active"; // Active, Archived
	public long? ArchivedAtUtc { get; set; }
	public string? ArchivedByMemberId { get; set; }
	public long? RestoredAtUtc { get; set; }
	public string? RestoredByMemberId { get; set; }
	/// <summary>
	/// The "Archived" comparison ignores case, so "archived" also adds the suffix.
	/// </summary>
	public string DisplayName => string.Equals(LifecycleStatus, "Archived", StringComparison.OrdinalIgnoreCase)
		? $"{Name} (Archived)"
		: Name;
	/// <summary>
	/// Defaults to 3600 seconds, which is one hour.
	/// </summary>
	public int SyncPollIntervalSeconds { get; set; } = 3600;
	public string? PeopleListColumnsJson { get; set; }
}
