/*
 * Declares the contract a client uses to read and change conflict groups of financial records.
 * Only GetAsync has no default body, so it is the one member every implementation must supply. The
 * two statement reads fall back to GetAsync on the BankStatementCycles table, and every other
 * default throws InvalidOperationException, so an implementation enables each repair, restore,
 * inspect, resolve, submit or save path by overriding it. The defaults are not async methods, so
 * the exception comes from the call itself rather than from a returned task.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace CharitySync.Services;

public interface IFinancialConflictGroupGateway
{
    /// <summary>
    /// expectedFingerprint is optional and defaults to null; the statement defaults below always
    /// call this with it left null.
    /// </summary>
    Task<FinancialConflictGroupSnapshot> GetAsync(
        string organizationId,
        string tableName,
        string recordId,
        string? expectedFingerprint = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The three protected-history reads share one parameter list and differ in which source proof
    /// they fetch; each default throws before any request is made.
    /// </summary>
    Task<FinancialProtectedHistoricalSnapshot> GetProtectedHistoricalRepairAsync(
        string organizationId,
        string tableName,
        string recordId,
        string kind,
        string groupId,
        string sourceCommandId,
        CancellationToken cancellationToken = default) =>
        throw new InvalidOperationException(
            "Protected-history source proof is unavailable. Keep the original accepted-operation evidence.");

    Task<FinancialProtectedHistoricalSnapshot> GetProtectedHistoricalStatementRepairAsync(
        string organizationId,
        string tableName,
        string recordId,
        string kind,
        string groupId,
        string sourceCommandId,
        CancellationToken cancellationToken = default) =>
        throw new InvalidOperationException(
            "Protected statement-batch source proof is unavailable. Keep the original accepted-operation evidence.");

    /// <summary>
    /// Unlike the other two, this read also takes the extra source command ids beyond
    /// sourceCommandId, and its failure message asks callers to keep every source.
    /// </summary>
    Task<FinancialProtectedHistoricalSnapshot> GetProtectedHistoricalMultiStatementRepairAsync(
        string organizationId,
        string tableName,
        string recordId,
        string kind,
        string groupId,
        string sourceCommandId,
        IReadOnlyList<string> additionalSourceCommandIds,
        CancellationToken cancellationToken = default) =>
        throw new InvalidOperationException(
            "Protected multi-statement source proof is unavailable. Keep every original accepted-operation source.");

    /// <summary>
    /// Takes the saved request as a raw JSON string; the failure text asks callers to keep that
    /// exact text, so it should be passed through unchanged rather than rebuilt.
    /// </summary>
    Task<FinancialProtectedHistoricalRepairResult> SubmitProtectedHistoricalRepairAsync(
        string exactPayloadJson,
        CancellationToken cancellationToken = default) =>
        throw new InvalidOperationException(
            "Protected-history restoration is unavailable. Keep the exact saved request.");

    /// <summary>
    /// Takes the reference keys to review; its submit counterpart below takes only the exact JSON
    /// payload.
    /// </summary>
    Task<FinancialHistoricalReferenceSnapshot> GetHistoricalReferencesAsync(
        string organizationId,
        string tableName,
        string recordId,
        string kind,
        string groupId,
        IReadOnlyList<FinancialHistoricalRepairKey> referenceKeys,
        CancellationToken cancellationToken = default) =>
        throw new InvalidOperationException(
            "This server connection does not support archived historical-reference review.");

    Task<FinancialHistoricalReferenceResult> SubmitHistoricalReferencesAsync(
        string exactPayloadJson,
        CancellationToken cancellationToken = default) =>
        throw new InvalidOperationException(
            "This server connection does not support archived historical-reference restoration. Keep the exact request.");

    /// <summary>
    /// proposedKeys bound what the review covers; the default says nothing was submitted.
    /// </summary>
    Task<FinancialHistoricalRawSnapshot> GetHistoricalRepairAsync(
        string organizationId,
        string tableName,
        string recordId,
        string kind,
        string groupId,
        IReadOnlyList<FinancialHistoricalRepairKey> proposedKeys,
        CancellationToken cancellationToken = default) =>
        throw new InvalidOperationException(
            "This server connection does not support bounded historical repair review. No operation was submitted.");

    /// <summary>
    /// Its failure message calls this check read-only; with the default, a caller gets no status
    /// and is told to keep the original request instead of recreating it.
    /// </summary>
    Task<FinancialSavedCommandStatus> InspectSavedCommandAsync(
        string exactPayloadJson,
        CancellationToken cancellationToken = default) =>
        throw new InvalidOperationException(
            "Read-only saved-operation checks are unavailable. Keep the original request; do not recreate it.");

    /// <summary>
    /// The default ignores originalCycle and reads the cycle as a BankStatementCycles record
    /// through GetAsync, with no expected fingerprint.
    /// </summary>
    Task<FinancialConflictGroupSnapshot> GetStatementAsync(
        string organizationId,
        string bankStatementCycleId,
        JsonElement? originalCycle,
        CancellationToken cancellationToken = default) =>
        GetAsync(organizationId, "BankStatementCycles", bankStatementCycleId,
            cancellationToken: cancellationToken);

    /// <summary>
    /// The default drops originalTargets and forwards to GetStatementAsync, so overriding that
    /// method also changes what this one returns.
    /// </summary>
    Task<FinancialConflictGroupSnapshot> GetStatementConfirmationAsync(
        string organizationId,
        string bankStatementCycleId,
        JsonElement? originalCycle,
        JsonElement? originalTargets,
        CancellationToken cancellationToken = default) =>
        GetStatementAsync(organizationId, bankStatementCycleId, originalCycle,
            cancellationToken);

    /// <summary>
    /// Sends whole-group resolution commands in order, each as its exact saved text; the default
    /// throws before anything is sent.
    /// </summary>
    Task<FinancialConflictGroupSubmissionResult> ResolveAsync(
        IReadOnlyList<JsonDocument> commands,
        CancellationToken cancellationToken = default) =>
        throw new InvalidOperationException(
            "Whole-transaction resolution is not available in this installation. Nothing was sent.");

    /// <summary>
    /// Whole-group counterpart of the protected-history submit: one exact JSON payload in, one
    /// command result out.
    /// </summary>
    Task<FinancialGroupCommandResult> SubmitAsync(
        string exactPayloadJson,
        CancellationToken cancellationToken = default) =>
        throw new InvalidOperationException(
            "Whole-transaction local replacement is not available in this installation. The saved operation must be retained.");

    /// <summary>
    /// Sends a saved whole-group request again, unchanged; the default throws before anything is
    /// sent.
    /// </summary>
    Task<FinancialGroupCommandResult> SaveAsync(
        string organizationId,
        FinancialConflictGroupSaveRequest request,
        CancellationToken cancellationToken = default) =>
        throw new InvalidOperationException(
            "Whole-transaction saving is not available in this installation. The saved operation must be retained.");
}
