using CharitySync.Helpers;

namespace CharitySync.Data.Entities;

/// <summary>
/// A queued group change held for sync; CompletedUtc stays null until it is done. CreatedUtc is in
/// Unix seconds, and LastError and RetryAttemptCount record failed attempts. CommitAttemptUtc is
/// stamped before the first send (the request may have reached the server from then on);
/// ResultKind and ErrorCode record how a finished command ended.
/// </summary>
public sealed class FinancialGroupCommandEntity
{
    public string CommandId { get; set; } = UlidGenerator.NewUlid();
    public string OrganizationId { get; set; } = string.Empty;
    public string MemberId { get; set; } = string.Empty;
    public string ConflictId { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string GroupId { get; set; } = string.Empty;
    public string PayloadJson { get; set; } = string.Empty;
    public string LocalFingerprint { get; set; } = string.Empty;
    public long CreatedUtc { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public long? CompletedUtc { get; set; }
    public string? LastError { get; set; }
    public string? ServerResponseJson { get; set; }
    public int RetryAttemptCount { get; set; }
    public long? CommitAttemptUtc { get; set; }
    public long? LastAttemptUtc { get; set; }
    public string? ResultKind { get; set; }
    public string? ErrorCode { get; set; }
}
