/*
 * Maps one row of CommerceSetupCommands. A new entity starts with Outcome "Pending", so saving a
 * second one for the same ActorUid and Kind hits that table's pending-only unique index.
 */
namespace CharitySync.Data.Entities;

public sealed class CommerceSetupCommandEntity
{
	public string CommandId { get; set; } = string.Empty;
	public string ActorUid { get; set; } = string.Empty;
	/// <summary>"Checkout" or "Provision".</summary>
	public string Kind { get; set; } = string.Empty;
	public string PayloadJson { get; set; } = string.Empty;
	public string Outcome { get; set; } = "Pending";
	public long CreatedUtc { get; set; }
	public string? ServerResponseJson { get; set; }
	public long? CompletedUtc { get; set; }
	public string? LastError { get; set; }
}
