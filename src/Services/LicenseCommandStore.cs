/*
 * Stores licensing commands in SQLite, and each call opens and disposes its own context from the
 * factory. A command is saved once as Pending. It then gets a final outcome with server proof, or
 * an error note while it stays Pending. SameRequest ties each later call to the exact saved
 * request fields. ValidateMutation checks a tracked entry so that request fields and completed
 * rows stay unchanged. Validate re-parses the payload, review and proof JSON to check that the
 * columns and the outcome agree.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Linq.Expressions;

namespace CharitySync.Services;

public sealed class SqliteOrganizationLicenseCommandStore(
    IDbContextFactory<CharitySyncDbContext> factory) : IOrganizationLicenseCommandStore
{
    public async Task<OrganizationLicenseCommandEntity?> GetPendingAsync(
        string organizationId, string memberId, string uid, CancellationToken cancellationToken = default)
    {
        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // SingleOrDefaultAsync returns null when no Pending row matches and throws if more than
        // one does, so at most one Pending command per organization, member and actor is expected;
        // the read is untracked because nothing is saved.
        return await db.Set<OrganizationLicenseCommandEntity>().AsNoTracking().SingleOrDefaultAsync(row =>
            row.OrganizationId == organizationId && row.MemberId == memberId &&
            row.ActorUid == uid && row.Outcome == "Pending", cancellationToken).ConfigureAwait(false);
    }

    public async Task SaveAsync(
        OrganizationLicenseCommandEntity command, CancellationToken cancellationToken = default)
    {
        Validate(command);
        // A new command must carry no result; any outcome, completion time, proof or error is
        // refused before the database is opened.
        if (command.Outcome != "Pending" || command.CompletedUtc is not null ||
            command.ServerResponseJson is not null || command.LastError is not null)
            throw new InvalidOperationException("A new licensing command must start without a result.");
        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var existing = await db.Set<OrganizationLicenseCommandEntity>().SingleOrDefaultAsync(row =>
            row.OrganizationId == command.OrganizationId && row.MemberId == command.MemberId &&
            row.ActorUid == command.ActorUid && row.Outcome == "Pending", cancellationToken)
            .ConfigureAwait(false);
        if (existing is not null)
        {
            // A retried save with identical request fields returns without inserting a second row;
            // a different request for the same triple is refused while the pending one exists.
            if (SameRequest(existing, command)) return;
            throw new InvalidOperationException("Check the existing saved licensing command before confirming a different request.");
        }
        db.Add(command);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task RecordOutcomeAsync(
        OrganizationLicenseCommandEntity command, string outcome, string proofJson,
        CancellationToken cancellationToken = default)
    {
        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // SingleAsync throws when no row has this CommandId, so an outcome can only be recorded
        // for a command that was already saved.
        var existing = await db.Set<OrganizationLicenseCommandEntity>()
            .SingleAsync(row => row.CommandId == command.CommandId, cancellationToken).ConfigureAwait(false);
        if (!SameRequest(existing, command))
            throw new InvalidOperationException("The saved licensing evidence does not match this request.");
        if (existing.Outcome != "Pending")
        {
            // Reporting the same outcome and proof again returns without writing; any different
            // result for a completed row throws.
            if (existing.Outcome != outcome || existing.ServerResponseJson != proofJson)
                throw new InvalidOperationException("A completed licensing result cannot be replaced.");
            return;
        }
        existing.Outcome = outcome; existing.ServerResponseJson = proofJson;
        // Clamped to CreatedUtc so a clock that moved backwards cannot give CompletedUtc below
        // CreatedUtc, which Validate rejects; created 1000 with now 990 stores 1000.
        existing.CompletedUtc = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), existing.CreatedUtc);
        // Validate runs after the new fields are set, so the outcome and proof are checked before
        // anything is written.
        existing.LastError = null; Validate(existing);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task RecordUncertaintyAsync(
        OrganizationLicenseCommandEntity command, CancellationToken cancellationToken = default)
    {
        await using var db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var existing = await db.Set<OrganizationLicenseCommandEntity>()
            .SingleAsync(row => row.CommandId == command.CommandId, cancellationToken).ConfigureAwait(false);
        if (!SameRequest(existing, command))
            throw new InvalidOperationException("The saved licensing evidence does not match this request.");
        // Only a Pending row gets the note and keeps its Pending outcome; a completed row is left
        // as it is.
        if (existing.Outcome == "Pending")
        {
            existing.LastError = "No correlated server result was received. Confirm only the exact saved request.";
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// For Modified entries, the seven request fields must keep their original values, and a row
    /// whose original Outcome was not Pending may have no modified property at all; Added and
    /// Modified entries then go through Validate, and other states pass unchecked.
    /// </summary>
    public static void ValidateMutation(EntityEntry<OrganizationLicenseCommandEntity> entry)
    {
        if (entry.State == EntityState.Modified)
        {
            foreach (var name in new[] {
                nameof(OrganizationLicenseCommandEntity.CommandId), nameof(OrganizationLicenseCommandEntity.OrganizationId),
                nameof(OrganizationLicenseCommandEntity.MemberId), nameof(OrganizationLicenseCommandEntity.ActorUid),
                nameof(OrganizationLicenseCommandEntity.PayloadJson), nameof(OrganizationLicenseCommandEntity.ReviewJson),
                nameof(OrganizationLicenseCommandEntity.CreatedUtc) })
                if (!Equals(entry.Property(name).OriginalValue, entry.Property(name).CurrentValue))
                    throw new InvalidOperationException("The confirmed licensing command is immutable. Only its exact original request can be checked.");
            // Using the original Outcome allows the single move from Pending to a final outcome
            // but refuses any edit after that.
            if (entry.Property<string>(row => row.Outcome).OriginalValue != "Pending" &&
                entry.Properties.Any(property => property.IsModified))
                throw new InvalidOperationException("A completed licensing command cannot be changed.");
        }
        if (entry.State is EntityState.Added or EntityState.Modified) Validate(entry.Entity);
    }

    /// <summary>
    /// Compares the seven request fields only; outcome, proof, error and completion time are
    /// ignored.
    /// </summary>
    private static bool SameRequest(
        OrganizationLicenseCommandEntity a, OrganizationLicenseCommandEntity b) =>
        a.CommandId == b.CommandId && a.OrganizationId == b.OrganizationId &&
        a.MemberId == b.MemberId && a.ActorUid == b.ActorUid &&
        a.PayloadJson == b.PayloadJson && a.ReviewJson == b.ReviewJson && a.CreatedUtc == b.CreatedUtc;

    private static void Validate(OrganizationLicenseCommandEntity row)
    {
        var data = OrganizationLicensingGateway.ParseRequest(row.PayloadJson);
        // The review JSON is parsed only to check it, and the document is disposed when the block
        // ends.
        using (OrganizationLicensingGateway.ParseDocument(row.ReviewJson, 524_288))
        {
            // Pending rows must have no completion time or proof; Accepted or Rejected rows need
            // both, with CompletedUtc not before CreatedUtc.
            if (row.CommandId != data.CommandId || row.OrganizationId != data.OrganizationId ||
                !AccountOnboardingGateway.SafeIdentity(row.MemberId) ||
                !AccountOnboardingGateway.SafeIdentity(row.ActorUid) || row.CreatedUtc <= 0 ||
                row.Outcome is not ("Pending" or "Accepted" or "Rejected") || row.LastError?.Length > 500 ||
                row.Outcome == "Pending" && (row.CompletedUtc is not null || row.ServerResponseJson is not null) ||
                row.Outcome != "Pending" && (row.CompletedUtc is null || row.CompletedUtc < row.CreatedUtc || row.ServerResponseJson is null))
                throw new InvalidOperationException("Licensing recovery evidence is incomplete or inconsistent.");
        }
        // A Pending row has no proof, so its checks end here.
        if (row.ServerResponseJson is null) return;
        using var proof = OrganizationLicensingGateway.ParseDocument(row.ServerResponseJson, 65_536);
        // Accepted proof is deserialized as an issue result and checked against the request and
        // actor; any other outcome here must pass IsRejectionProof.
        if (row.Outcome == "Accepted")
        {
            OrganizationLicensingGateway.ValidateResult(
                OrganizationLicensingGateway.Deserialize<OrganizationLicenseIssueResult>(row.ServerResponseJson), data, row.ActorUid);
        }
        else if (!OrganizationLicensingGateway.IsRejectionProof(proof.RootElement, data, row.ActorUid))
            throw new InvalidOperationException("A rejected licensing command needs exact, correlated server proof.");
    }
}
