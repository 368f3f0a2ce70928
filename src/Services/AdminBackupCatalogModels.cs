/*
 * Turns raw facts about one backup file into a display-ready catalog entry, and defines a snapshot
 * record that holds such entries with totals and a recovery status. Build derives retention from
 * file age against a supplied clock and integrity from the verification flags, then fills an
 * AdminBackupCatalogItem whose computed properties format its date, size and restore eligibility.
 */
namespace CharitySync.Services;

public sealed record AdminBackupCatalogSnapshot(
    IReadOnlyList<AdminBackupCatalogItem> Backups,
    string BackupDirectory,
    int VerifiedCount,
    int AttentionCount,
    int RetentionReviewCount,
    bool IsLimited,
    string RecoveryStatus);

public sealed record AdminBackupCatalogItem(
    string BackupId,
    string FullPath,
    string FileName,
    DateTimeOffset CreatedAtUtc,
    long SizeBytes,
    string Source,
    string IntegrityStatus,
    string RetentionStatus,
    bool IsVerified,
    bool NeedsAttention,
    bool CanPrepareRestore)
{
    public string CreatedText => CreatedAtUtc.ToLocalTime().ToString("g");
    /// <summary>
    /// Sizes of 1,048,576 bytes or more show in MiB and smaller ones in KiB, with at most one
    /// decimal: 1536 bytes gives 1.5 KiB.
    /// </summary>
    public string SizeText => SizeBytes >= 1024 * 1024
        ? $"{SizeBytes / 1024.0 / 1024.0:0.#} MiB"
        : $"{SizeBytes / 1024.0:0.#} KiB";
    public string RestoreEligibilityText => CanPrepareRestore
        ? "Eligible for a controlled restore"
        : "Not eligible for restore";
}

public sealed record BackupFileFacts(
    string Path,
    DateTimeOffset CreatedAtUtc,
    long SizeBytes,
    string Source,
    bool EncryptedAndVerified,
    bool UnencryptedAndVerified,
    bool ContainsRetiredCredentials);

public static class AdminBackupCatalogBuilder
{
    public static AdminBackupCatalogItem Build(BackupFileFacts facts, DateTimeOffset nowUtc)
    {
        // A creation time after nowUtc gives a negative age, which counts as Current; a backup 45
        // days old gives Review retention.
        var age = nowUtc.ToUniversalTime() - facts.CreatedAtUtc.ToUniversalTime();
        var retention = age <= TimeSpan.FromDays(30) ? "Current"
            : age <= TimeSpan.FromDays(90) ? "Review retention"
            : "Archive or retire after review";
        // Retired credential data is checked before the verified flags, so it blocks even an
        // encrypted, verified backup.
        var integrity = facts.ContainsRetiredCredentials ? "Blocked: retired credential data"
            : facts.EncryptedAndVerified ? "Verified and encrypted"
            : facts.UnencryptedAndVerified ? "Unsecured plaintext backup"
            : "Unreadable or corrupt";
        // This one flag feeds IsVerified and CanPrepareRestore, and its negation feeds
        // NeedsAttention, so a verified plaintext backup still needs attention.
        var restorable = facts.EncryptedAndVerified && !facts.ContainsRetiredCredentials;
        return new AdminBackupCatalogItem(
            Path.GetFileNameWithoutExtension(facts.Path), facts.Path, Path.GetFileName(facts.Path),
            facts.CreatedAtUtc, facts.SizeBytes,
            string.IsNullOrWhiteSpace(facts.Source) ? "Verified application backup" : facts.Source,
            integrity, retention, restorable, !restorable, restorable);
    }
}
