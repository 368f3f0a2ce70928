/*
 * Records a pending-restore flag with a message, and a restore attempt's outcome.
 */
namespace CharitySync.Data;

internal sealed record DatabaseRestoreStatus(bool IsRestorePending, string Message);

internal sealed record DatabaseRestoreAttemptResult(bool WasRequested, bool Succeeded, string Message, string? PreservedBackupPath);
