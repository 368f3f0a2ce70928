/*
 * Turns an exception raised while saving, editing or deleting income into a guidance message for
 * the user, or null when no guidance fits and the caller must handle the error another way. The
 * public For picks a branch by exception type. Entity Framework concurrency failures map to a
 * fixed "changed" message. SQLite errors, whether raw or wrapped in a DbUpdateException, go to
 * DatabaseGuidance. InvalidOperationException messages are matched as text by the private
 * overload. No state is shared; every member is a constant or a static method.
 */
namespace CharitySync.Services;

internal static class IncomeEditErrorGuidance
{
    /// <summary>
    /// These guidance texts are reused by several match arms, so one edit here changes the wording
    /// for every message that maps to them.
    /// </summary>
    private const string PostingPending = "A bank or accounting change is waiting for confirmation. Open Account information to check saved bank changes, or Data administration to check saved repairs. Check that change before editing the income.";
    private const string Changed = "This income changed or is no longer available. Reopen Income, then select the latest record before making changes.";
    private const string SplitIncomplete = "This receipt is missing part of its fund split. Run Sync now, then reopen Income and check the full receipt. If any part is still missing, ask an administrator to review it in Data administration.";
    private const string InvalidSelections = "A selection on this income is no longer available. Reopen Income and choose an available fund, income type, payment method, bank account, or donor where needed.";

    /// <summary>
    /// These are prefixes of thrown messages, checked with ordinal StartsWith. The closed and
    /// reconciled prefixes end with "ending " because the full message goes on with the period's
    /// end date, so an exact match would never succeed.
    /// </summary>
    private const string PostedTransaction = "Cleared, posted or reconciled income cannot be edited or deleted directly.";
    private const string ClosedPeriod = "This transaction is in the closed accounting period ending ";
    private const string ReconciledPeriod = "This transaction is in a reconciled period ending ";
    private const string ActiveDeposit = "This receipt has active or unverified deposit evidence.";
    private const string ProtectedEvidence = "This receipt has deposit, bank-statement or financial-adjustment evidence.";

    /// <summary>
    /// This is SQLite's extended result code for a foreign-key constraint failure. Its primary code
    /// is the generic constraint code, so it has to be read from SqliteExtendedErrorCode.
    /// </summary>
    private const int SqliteForeignKeyConstraint = 787;

    /// <summary>
    /// This is internal rather than private and is also returned for the protected-evidence prefix.
    /// Changing it affects both cases.
    /// </summary>
    internal const string Posted = "This income has already been cleared, deposited, or reconciled. Open Account information, choose its bank account, and use History to find the transaction. A finance administrator can review the correction there.";

    internal static string? For(Exception exception)
    {
        // Arms are tested top to bottom. DbUpdateConcurrencyException derives from
        // DbUpdateException, so it comes first and always yields Changed. Otherwise a concurrency
        // failure that wraps a SqliteException would get database guidance instead.
        return exception switch
        {
            FinancialPostingPendingException => PostingPending,
            Microsoft.EntityFrameworkCore.DbUpdateConcurrencyException => Changed,
            Microsoft.EntityFrameworkCore.DbUpdateException { InnerException: Microsoft.Data.Sqlite.SqliteException database } => DatabaseGuidance(database),
            Microsoft.Data.Sqlite.SqliteException database => DatabaseGuidance(database),
            InvalidOperationException invalid => For(invalid),
            _ => null
        };
    }

    /// <summary>
    /// The prefix arms run first, in order. After them come exact, case-sensitive string matches,
    /// so any rewording of a thrown message silently drops it to null. The arm that returns
    /// exception.Message passes those messages through unchanged, because they already tell the
    /// user what to do.
    /// </summary>
    private static string? For(InvalidOperationException exception) => exception.Message switch
    {
        _ when exception.Message.StartsWith(PostedTransaction, StringComparison.Ordinal)
            => Posted,
        _ when exception.Message.StartsWith(
            ClosedPeriod,
            StringComparison.Ordinal)
            => "This income date is in a closed accounting period. In Account information, open Close books to find the period and ask a finance administrator to review the correction.",
        _ when exception.Message.StartsWith(
            ReconciledPeriod,
            StringComparison.Ordinal)
            => "This income date is on a reconciled statement. In Account information, choose its bank account and open Reconcile to find the statement. Ask a finance administrator to review the correction.",
        _ when exception.Message.StartsWith(
            ActiveDeposit,
            StringComparison.Ordinal)
            => "This receipt is linked to a deposit. In Account information, open Deposits and select the complete deposit to review its correction options.",
        _ when exception.Message.StartsWith(
            ProtectedEvidence,
            StringComparison.Ordinal)
            => Posted,
        "A saved financial posting or historical repair is awaiting confirmation. Review saved approvals on Expenses, bank postings in Account information, or saved historical repairs in Data Administration before editing, deleting or resolving these records. Keep its exact original request; an uncertain outcome is not proof of failure." => PostingPending,
        "This income record is no longer available. Refresh income before saving."
            or "The receipt's allocation group changed. Refresh income before saving the complete receipt."
            or "The original receipt changed or is unavailable. Refresh income and open the receipt again."
            or "This grouped receipt is no longer available. Refresh income first."
            or "The receipt's group identity changed. Refresh the complete receipt before saving."
            or "The original receipt belongs to another organization or was deleted. Refresh income before saving."
            => Changed,
        "The saved split is incomplete or inconsistent. Sync and review both allocations before updating it."
            or "This receipt has missing or inconsistent allocations. Review the complete original transaction before deleting it."
            or "This grouped receipt is incomplete or inconsistent. Synchronize and refresh before editing, depositing or reconciling it."
            or "The original split receipt is incomplete. Synchronize and review it before changing its allocation membership."
            => SplitIncomplete,
        "Choose an available fund and income type for every allocation."
            or "The receipt's account, donor or reference selections are not available in this organization."
            => InvalidSelections,
        "The selected fund's allocation rule is incomplete. Choose two different funds with percentages greater than zero."
            or "The selected fund's allocation rule references a fund that is not available in this organization."
            or "This fund has conflicting automatic split rules. Correct its settings first."
            or "The selected fund's automatic split rule is invalid or references an unavailable fund."
            => "This fund's automatic split setup is incomplete or invalid. Choose a different fund, or ask an administrator to check the fund's split settings.",
        "The saved fund distribution cannot be retained with these amounts or available funds."
            => "Check that each fund is available, each share is at least one cent, and all shares add up to the receipt total.",
        "Income is already being saved. Wait for it to finish."
            or "The selected receipt or organization changed during the save. Select the receipt and try again."
            or "The receipt total must give each saved allocation at least one cent."
            or "Use the multi-fund editor to apply a new split rule to this receipt."
            or "This amount is too small to give each automatic allocation at least one cent."
            or "Record in-kind gifts separately; multi-fund entries represent one monetary receipt."
            => exception.Message,
        _ => null
    };

    /// <summary>
    /// Foreign-key failures are checked before the primary code. The switch below has no arm for
    /// the constraint code, so without this check such a failure would return null rather than the
    /// invalid-selection guidance.
    /// </summary>
    private static string? DatabaseGuidance(Microsoft.Data.Sqlite.SqliteException exception)
    {
        if (exception.SqliteExtendedErrorCode == SqliteForeignKeyConstraint)
            return InvalidSelections;

        // Primary codes 5 and 6 are SQLite's busy and locked results, and 13 means the disk is
        // full. Any other code, including other constraint failures, returns null.
        return exception.SqliteErrorCode switch
        {
            5 or 6 => "The local database is busy. Wait for any save or sync to finish, then try again.",
            13 => "There is not enough storage on this device to save the change. Free some space, then try again.",
            _ => null
        };
    }
}
