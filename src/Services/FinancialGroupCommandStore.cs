/*
 * Stores one recovery row per atomic financial group request and enforces the rules that keep that
 * row replay-safe. CreateAsync saves a new pending command, or returns the pending one for the
 * same organization, member, kind and group when the request matches. RecordResponseAsync,
 * Complete and CompleteAsync then attach the committed server response and a completion time.
 * WriteAuditAsync marks an unknown outcome in an audit entry, and RemoveOrganizationAsync clears
 * an organization's rows. ValidateMutation lets a tracked-entity check reject edits to the request
 * fields and overwrites of a recorded response or completion time.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Text;
using System.Text.Json;

namespace CharitySync.Services;

/// <summary>
/// Replay-safe recovery rows for the atomic financial group endpoints.
/// The command id remains stable and the first confirmed request payload stays
/// immutable after a network result is unavailable, preventing a second
/// decision for the same conflict while preserving both offline versions.
/// </summary>
internal static class FinancialGroupCommandStore
{
    internal const int MaximumJsonBytes = 524_288;
    internal const int MaximumStatementJsonBytes = 2_097_152;

    /// <summary>
    /// The comparison is ordinal, so only the exact kind "Statement" gets the 2 MiB limit; every
    /// other kind, including "statement", is held to 512 KiB.
    /// </summary>
    internal static int JsonLimit(string kind) => string.Equals(kind, "Statement", StringComparison.Ordinal)
        ? MaximumStatementJsonBytes
        : MaximumJsonBytes;

    /// <summary>
    /// SingleOrDefaultAsync throws if more than one uncompleted row matches, so at most one pending
    /// command may exist per organization, member, kind and group.
    /// </summary>
    internal static Task<FinancialGroupCommandEntity?> GetPendingAsync(
        CharitySyncDbContext db,
        string organizationId,
        string memberId,
        string kind,
        string groupId,
        CancellationToken cancellationToken = default) =>
        db.FinancialGroupCommands.SingleOrDefaultAsync(
            command => command.OrganizationId == organizationId && command.MemberId == memberId
                && command.Kind == kind && command.GroupId == groupId && command.CompletedUtc == null,
            cancellationToken);

    internal static async Task<FinancialGroupCommandEntity> CreateAsync(
        CharitySyncDbContext db,
        FinancialGroupCommandEntity command,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        Validate(command);
        // A new command must be unsent: no response, no completion time and an unused retry count.
        if (command.CompletedUtc.HasValue || command.ServerResponseJson is not null || command.RetryAttemptCount != 0)
        {
            throw new InvalidOperationException("A new financial group command cannot start with a server result, completed status or spent retry budget.");
        }
        var pending = await GetPendingAsync(db, command.OrganizationId, command.MemberId, command.Kind, command.GroupId, cancellationToken).ConfigureAwait(false);
        if (pending is not null)
        {
            // A replay counts as the same request when its identifiers, payload and fingerprint
            // match; CreatedUtc, the retry count and LastError are ignored. The returned instance
            // is the stored one, not the argument, so callers should use the result.
            if (!SameRequest(pending, command))
            {
                throw new InvalidOperationException("A previously confirmed whole-transaction command is still pending. Recover that exact command before making another decision; both versions remain saved.");
            }
            return pending;
        }
        db.FinancialGroupCommands.Add(command);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return command;
    }

    internal static async Task RecordResponseAsync(
        CharitySyncDbContext db,
        FinancialGroupCommandEntity command,
        string serverResponseJson,
        CancellationToken cancellationToken = default)
    {
        ValidateJson(serverResponseJson, "server response", JsonLimit(command.Kind));
        // Recording the identical response again is accepted, so a repeated confirmation is
        // harmless; only a different response is refused.
        if (command.ServerResponseJson is not null && command.ServerResponseJson != serverResponseJson)
        {
            throw new InvalidOperationException("A confirmed financial command already has a different server response. Its recovery evidence was not overwritten.");
        }
        command.ServerResponseJson = serverResponseJson;
        command.LastError = null;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    internal static void Complete(FinancialGroupCommandEntity command)
    {
        if (command.ServerResponseJson is null)
        {
            throw new InvalidOperationException("A financial group command cannot complete without its committed server response.");
        }
        // The ??= keeps the first completion time on repeated calls, which ValidateMutation
        // requires because it rejects any change to a stored CompletedUtc. The value is in Unix
        // seconds, like CreatedUtc.
        command.CompletedUtc ??= DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        command.LastError = null;
    }

    /// <summary>
    /// Keeps a request whose outcome is not known as recovery evidence: the command is staged if it
    /// is not saved yet, its last error names the outcome, and an audit entry records it. The
    /// caller saves.
    /// </summary>
    internal static async Task WriteAuditAsync(CharitySyncDbContext db, FinancialGroupCommandEntity command, string outcome, CancellationToken cancellationToken = default)
    {
        // A detached command goes through CreateAsync, which saves it, returns the matching
        // pending command, or throws if a different request is pending. The reassignment puts
        // LastError on the tracked instance.
        if (db.Entry(command).State == EntityState.Detached)
        {
            command = await CreateAsync(db, command, cancellationToken).ConfigureAwait(false);
        }
        command.LastError = outcome;
        db.ChangeHistory.Add(new ChangeHistoryEntity { OrganizationId = command.OrganizationId, EntityType = "FinancialGroupCommand", EntityId = command.CommandId, Action = "FinancialGroupCommand:" + outcome, Summary = "The whole-transaction request's outcome is " + outcome + "; its exact request is kept for recovery.", BeforeJson = command.PayloadJson, ChangedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ChangedByMemberId = command.MemberId, IsRestorable = false });
    }

    /// <summary>
    /// Records the committed server response of a command and completes it, staging a command that
    /// was never saved so the completed decision stays on record. The caller saves.
    /// </summary>
    internal static Task<FinancialGroupCommandEntity> CompleteAsync(CharitySyncDbContext db, FinancialGroupCommandEntity command, string serverResponseJson, CancellationToken cancellationToken = default)
    {
        ValidateJson(serverResponseJson, "server response", JsonLimit(command.Kind));
        // Unlike WriteAuditAsync, a detached command is added directly without the pending-command
        // lookup in CreateAsync.
        if (db.Entry(command).State == EntityState.Detached)
        {
            db.FinancialGroupCommands.Add(command);
        }
        // This assigns the response even when one is already set; on a tracked command, a
        // different value is rejected when ValidateMutation checks the entry.
        command.ServerResponseJson = serverResponseJson;
        Complete(command);
        return Task.FromResult(command);
    }

    internal static async Task RemoveOrganizationAsync(CharitySyncDbContext db, string organizationId, CancellationToken cancellationToken = default)
    {
        var stored = await db.FinancialGroupCommands.Where(command => command.OrganizationId == organizationId).ToListAsync(cancellationToken).ConfigureAwait(false);
        // Local adds tracked commands that have not been queried, including ones added but not
        // saved. Distinct drops instances that appear in both lists, because queried rows are the
        // same tracked objects. Nothing is saved here.
        db.FinancialGroupCommands.RemoveRange(stored.Concat(db.FinancialGroupCommands.Local.Where(command => command.OrganizationId == organizationId)).Distinct().ToList());
    }

    internal static void ValidateMutation(EntityEntry<FinancialGroupCommandEntity> entry)
    {
        // Added rows get the full validation; Unchanged, Deleted and other states pass without
        // checks.
        if (entry.State == EntityState.Added)
        {
            Validate(entry.Entity);
            return;
        }
        if (entry.State != EntityState.Modified)
        {
            return;
        }
        // These nine fields make up the confirmed request; any difference between original and
        // current value fails the update.
        foreach (var immutable in new[] { nameof(FinancialGroupCommandEntity.CommandId), nameof(FinancialGroupCommandEntity.OrganizationId), nameof(FinancialGroupCommandEntity.MemberId), nameof(FinancialGroupCommandEntity.ConflictId), nameof(FinancialGroupCommandEntity.Kind), nameof(FinancialGroupCommandEntity.GroupId), nameof(FinancialGroupCommandEntity.PayloadJson), nameof(FinancialGroupCommandEntity.LocalFingerprint), nameof(FinancialGroupCommandEntity.CreatedUtc) })
        {
            var property = entry.Property(immutable);
            if (!Equals(property.OriginalValue, property.CurrentValue))
            {
                throw new InvalidOperationException("The confirmed financial command request is immutable. Retry its original command ID and payload; do not replace recovery evidence.");
            }
        }
        // ServerResponseJson may go from null to a value once but never change after that;
        // CompletedUtc follows the same rule below.
        var original = entry.Property<string?>(command => command.ServerResponseJson).OriginalValue;
        if (original is not null && original != entry.Entity.ServerResponseJson)
        {
            throw new InvalidOperationException("The committed server response for a financial group command is immutable.");
        }
        var completed = entry.Property<long?>(command => command.CompletedUtc).OriginalValue;
        if (completed is not null && completed != entry.Entity.CompletedUtc)
        {
            throw new InvalidOperationException("A completed financial group command cannot be reopened or retimed.");
        }
        Validate(entry.Entity);
    }

    private static bool SameRequest(FinancialGroupCommandEntity left, FinancialGroupCommandEntity right) =>
        left.CommandId == right.CommandId && left.OrganizationId == right.OrganizationId && left.MemberId == right.MemberId
            && left.ConflictId == right.ConflictId && left.Kind == right.Kind && left.GroupId == right.GroupId
            && left.PayloadJson == right.PayloadJson && left.LocalFingerprint == right.LocalFingerprint;

    private static void Validate(FinancialGroupCommandEntity command)
    {
        // Six identifier strings must be non-blank, Kind must be one of six names, CreatedUtc must
        // be positive and RetryAttemptCount must be 0 to 5.
        if (new[] { command.CommandId, command.OrganizationId, command.MemberId, command.ConflictId, command.GroupId, command.LocalFingerprint }.Any(string.IsNullOrWhiteSpace)
            || command.Kind is not ("Receipt" or "Payment" or "Deposit" or "Statement" or "Period" or "Adjustment") || command.CreatedUtc <= 0
            || command.RetryAttemptCount is < 0 or > 5)
        {
            throw new InvalidOperationException("Financial group recovery requires an identified organization, member, conflict and complete receipt, payment, deposit, statement or accounting period.");
        }
        ValidateJson(command.PayloadJson, "confirmed request", JsonLimit(command.Kind));
        if (command.ServerResponseJson is not null)
        {
            ValidateJson(command.ServerResponseJson, "server response", JsonLimit(command.Kind));
        }
        // Completion needs a response and a time not earlier than creation; for example,
        // CreatedUtc 1000 with CompletedUtc 999 throws, while 1000 with 1000 passes.
        if (command.CompletedUtc is not null && (command.ServerResponseJson is null || command.CompletedUtc < command.CreatedUtc))
        {
            throw new InvalidOperationException("A financial group command cannot complete before creation or without its committed server response.");
        }
    }

    private static void ValidateJson(string json, string description, int maximumBytes = MaximumJsonBytes)
    {
        // The limit counts UTF-8 bytes, not characters, so "é" counts as two bytes.
        if (string.IsNullOrWhiteSpace(json) || Encoding.UTF8.GetByteCount(json) > maximumBytes)
        {
            throw new InvalidOperationException($"The financial group {description} is missing or exceeds the safe recovery size limit.");
        }
        try
        {
            using var document = JsonDocument.Parse(json);
            // Valid JSON whose root is not an object, such as an array, is rejected. That
            // exception is not a JsonException, so it leaves the catch below untouched.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidOperationException($"The financial group {description} must be a JSON object.");
            }
        }
        catch (JsonException inner)
        {
            throw new InvalidOperationException($"The financial group {description} is not valid JSON.", inner);
        }
    }
}
