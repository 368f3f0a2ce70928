/*
 * Retires a member across the whole app after a fixed chain of checks. A session must exist, the
 * target must not be the actor, the actor must be an application administrator, and their password
 * must be re-entered correctly. Any failed check returns Success false with no backup. Only after
 * all four pass is a verified backup created and then the retirement run. The backup path is
 * returned with either outcome.
 */
using CharitySync.Data;

namespace CharitySync.Services;

/// <summary>
/// BackupPath is null on every early failure. It is set only once the backup step has returned.
/// </summary>
public sealed record MemberRetirementResult(
    bool Success,
    string Message,
    string? BackupPath = null);

/// <summary>
/// Orchestrates password re-authentication, a verified backup, and the
/// database service's global member retirement.
/// </summary>
public sealed class MemberRetirementService : IMemberRetirementService
{
    private readonly DatabaseContext _database;
    private readonly AuthService _auth;
    private readonly IVerifiedDatabaseBackupService _backups;

    public MemberRetirementService(
        DatabaseContext database,
        AuthService auth,
        IVerifiedDatabaseBackupService backups)
    {
        _database = database;
        _auth = auth;
        _backups = backups;
    }

    public async Task<MemberRetirementResult> RetireAsync(
        string memberId,
        string currentPassword,
        CancellationToken cancellationToken = default)
    {
        var actorMemberId = _auth.GetCurrentMemberId();
        if (string.IsNullOrWhiteSpace(actorMemberId))
            return new(false, "The current administrator session is unavailable. Log in again.");

        // The comparison is ordinal, so ids that differ only in letter case count as different
        // members.
        if (string.Equals(actorMemberId, memberId, StringComparison.Ordinal))
            return new(false, "You cannot globally retire your own signed-in member record.");

        if (!await _database.IsApplicationAdminAsync(actorMemberId).ConfigureAwait(false))
            return new(false, "Only an application administrator can globally retire a member.");

        if (!await _auth.ReauthenticateCurrentUserAsync(currentPassword, cancellationToken).ConfigureAwait(false))
            return new(false, "Global retirement cancelled: re-authentication failed.");

        // The backup is taken before any change. If `CreateAsync` throws, the exception propagates
        // and no retirement is attempted.
        var backupPath = await _backups.CreateAsync(cancellationToken).ConfigureAwait(false);

        var success = await _database
            .RetireMemberGloballyAsync(actorMemberId, memberId)
            .ConfigureAwait(false);

        // A false result from the retirement call is reported as the member already being
        // inactive. The backup made just before is still returned.
        return success
            ? new(true, "The member was globally retired and can no longer log in.", backupPath)
            : new(false, "The member is no longer active; no changes were made.", backupPath);
    }
}
