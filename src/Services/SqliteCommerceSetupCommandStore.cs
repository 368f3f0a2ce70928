/*
 * Keeps one row per purchase or organization-setup command, scoped to the acting account, with an
 * Outcome of Pending, Accepted or Rejected. SaveAsync records a new Pending intent,
 * RecordProofAsync attaches the server's result, and RecordUncertaintyAsync marks a Pending row as
 * needing confirmation. Every write goes through Validate, which re-parses the payload and checks
 * that the stored proof agrees with it. ValidateMutation applies the same rules to an entity entry
 * before it is saved. Each method opens and disposes its own context, so no tracked state is
 * shared between calls.
 */
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

/// <summary>Durable per-account store for purchase/setup intent and server outcomes.</summary>
public sealed class SqliteCommerceSetupCommandStore : ICommerceSetupCommandStore
{
    private readonly IDbContextFactory<CharitySyncDbContext> factory;
    public SqliteCommerceSetupCommandStore(IDbContextFactory<CharitySyncDbContext> factory) => this.factory = factory;

    public async Task<IReadOnlyList<CommerceSetupCommandEntity>> GetPendingAsync(string uid, CancellationToken cancellationToken = default)
    {
        RequireUid(uid);
        await using CharitySyncDbContext db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Rows come back detached and oldest first, so changing them has no effect unless they are
        // passed back through this store.
        return await db.Set<CommerceSetupCommandEntity>().AsNoTracking().Where(row => row.ActorUid == uid && row.Outcome == "Pending").OrderBy(row => row.CreatedUtc).ToListAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<CommerceSetupCommandEntity?> GetLatestAsync(string uid, string kind, CancellationToken cancellationToken = default)
    {
        RequireUid(uid);
        // Kind is checked before the database is opened; any value other than the two known kinds
        // throws.
        if (kind is not ("Checkout" or "Provision"))
            throw new InvalidOperationException("The setup command type is unsupported.");
        await using CharitySyncDbContext db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // CommandId breaks ties between rows with the same CreatedUtc, so the chosen row does not
        // depend on storage order.
        return await db.Set<CommerceSetupCommandEntity>().AsNoTracking()
            .Where(row => row.ActorUid == uid && row.Kind == kind)
            .OrderByDescending(row => row.CreatedUtc)
            .ThenByDescending(row => row.CommandId)
            .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task SaveAsync(CommerceSetupCommandEntity command, CancellationToken cancellationToken = default)
    {
        Validate(command);
        // A new intent must be bare: Pending, with no proof, completion time or error.
        if (command.Outcome != "Pending" || command.ServerResponseJson != null || command.CompletedUtc is not null || command.LastError != null)
            throw new InvalidOperationException("A new purchase/setup intent cannot contain a presumed server result.");
        await using CharitySyncDbContext db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // At most one Pending row may exist per account and kind; SingleOrDefault throws if that
        // rule has already been broken.
        CommerceSetupCommandEntity? pending = await db.Set<CommerceSetupCommandEntity>().SingleOrDefaultAsync(row => row.ActorUid == command.ActorUid && row.Kind == command.Kind && row.Outcome == "Pending", cancellationToken).ConfigureAwait(false);
        if (pending != null)
        {
            // Saving an identical intent again returns without writing, while a different intent
            // of the same kind is refused until the pending one is resolved.
            if (!Same(pending, command)) throw new InvalidOperationException("Check the original saved request before starting a different purchase or organization setup.");
            return;
        }
        db.Add(command);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task RecordProofAsync(CommerceSetupCommandEntity command, string outcome, string proofJson, CancellationToken cancellationToken = default)
    {
        await using CharitySyncDbContext db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        CommerceSetupCommandEntity row = await db.Set<CommerceSetupCommandEntity>().SingleAsync(candidate => candidate.CommandId == command.CommandId, cancellationToken).ConfigureAwait(false);
        // Only the identity fields are compared here, so the caller's copy may differ in outcome
        // or proof.
        if (!Same(row, command)) throw new InvalidOperationException("The server result does not belong to this saved request.");
        if (row.Outcome != "Pending")
        {
            // Replaying the exact stored outcome and proof is a no-op; any other result for a
            // completed row throws.
            if (row.Outcome != outcome || row.ServerResponseJson != proofJson) throw new InvalidOperationException("A completed setup result cannot be replaced.");
            return;
        }
        // A Pending row that already holds proof, which only a provision awaiting access setup can
        // have, may only receive a proof that changes AuthSetupStatus.
        if (row.ServerResponseJson != null) RequireStableProvisionProof(row, proofJson);
        row.Outcome = outcome;
        row.ServerResponseJson = proofJson;
        // CompletedUtc is never earlier than CreatedUtc: with CreatedUtc 1000 and a clock reading
        // 900, 1000 is stored, which keeps Validate's ordering check passing.
        row.CompletedUtc = outcome == "Pending" ? null : Math.Max(row.CreatedUtc, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        row.LastError = null;
        // If validation throws, SaveChanges is never reached and the context is disposed, so the
        // row stays as it was.
        Validate(row);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task RecordUncertaintyAsync(CommerceSetupCommandEntity command, CancellationToken cancellationToken = default)
    {
        await using CharitySyncDbContext db = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        CommerceSetupCommandEntity row = await db.Set<CommerceSetupCommandEntity>().SingleAsync(candidate => candidate.CommandId == command.CommandId, cancellationToken).ConfigureAwait(false);
        if (!Same(row, command)) throw new InvalidOperationException("The saved request changed and cannot be retried.");
        // Completed rows are left untouched; only a Pending row gets the message telling the user
        // to check rather than repeat the request.
        if (row.Outcome == "Pending")
        {
            row.LastError = "The exact request needs confirmation. Refresh or check it without creating another purchase or organization.";
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public static void ValidateMutation(Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry<CommerceSetupCommandEntity> entry)
    {
        if (entry.State == EntityState.Deleted) throw new InvalidOperationException("Purchase/setup evidence cannot be deleted through a record editor.");
        if (entry.State == EntityState.Modified)
        {
            // Identity fields and the original payload can never change once the row exists.
            foreach (string name in new[] { nameof(CommerceSetupCommandEntity.CommandId), nameof(CommerceSetupCommandEntity.ActorUid), nameof(CommerceSetupCommandEntity.Kind), nameof(CommerceSetupCommandEntity.PayloadJson), nameof(CommerceSetupCommandEntity.CreatedUtc) })
                if (!Equals(entry.Property(name).OriginalValue, entry.Property(name).CurrentValue)) throw new InvalidOperationException("Confirmed purchase/setup details are immutable. Check only their exact original request.");
            // Once the stored outcome is no longer Pending, any modified property makes the whole
            // update fail.
            if (entry.Property(row => row.Outcome).OriginalValue != "Pending" && entry.Properties.Any(property => property.IsModified))
                throw new InvalidOperationException("Completed purchase/setup evidence cannot be changed.");
            string? previousProof = entry.Property(row => row.ServerResponseJson).OriginalValue;
            // The stored proof is wrapped in a temporary entity so the same stability rule as in
            // RecordProofAsync decides whether the new proof may replace it.
            if (previousProof != null && previousProof != entry.Entity.ServerResponseJson) RequireStableProvisionProof(new CommerceSetupCommandEntity { Kind = entry.Entity.Kind, ServerResponseJson = previousProof }, entry.Entity.ServerResponseJson);
        }
        // Entries in other states, such as Unchanged, pass without checks.
        if (entry.State is EntityState.Added or EntityState.Modified) Validate(entry.Entity);
    }

    private static void Validate(CommerceSetupCommandEntity row)
    {
        RequireUid(row.ActorUid);
        object request = row.Kind switch
        {
            "Checkout" => PaidOrganizationSetupGateway.ParseCheckout(row.PayloadJson),
            "Provision" => PaidOrganizationSetupGateway.ParseProvision(row.PayloadJson),
            _ => throw new InvalidOperationException("The purchase/setup command type is unsupported.")
        };
        // The CommandId inside the parsed payload must match the row's, tying the stored request
        // to its key.
        string requestId = request is PaidCheckoutRequest checkout ? checkout.CommandId : ((LicensedOrganizationRequest)request).CommandId;
        // Pending rows have no completion time; completed rows need a completion time not before
        // creation and a server proof; LastError is capped at 500 characters.
        if (row.CommandId != requestId || !PaidOrganizationSetupGateway.Time(row.CreatedUtc) || row.Outcome is not ("Pending" or "Accepted" or "Rejected") || row.LastError?.Length > 500 || (row.Outcome == "Pending" && row.CompletedUtc is not null) || (row.Outcome != "Pending" && (row.CompletedUtc is null || row.CompletedUtc < row.CreatedUtc || row.ServerResponseJson is null)))
            throw new InvalidOperationException("Purchase/setup recovery evidence is incomplete or inconsistent.");
        // A Pending row without proof is valid at this point.
        if (row.ServerResponseJson == null) return;
        using JsonDocument document = PaidOrganizationSetupGateway.ParseDocument(row.ServerResponseJson, 131072);
        if (row.Outcome == "Rejected")
        {
            // Rejection needs proof matching this kind, request and account.
            if (!PaidOrganizationSetupGateway.IsRejectionProof(document.RootElement, row.Kind, request, row.ActorUid)) throw new InvalidOperationException("A rejected purchase/setup request requires exact server-confirmed absence proof.");
            return;
        }
        if (row.Kind == "Checkout")
        {
            // Rejected rows returned above, so this refuses a checkout that stays Pending while
            // holding proof.
            if (row.Outcome != "Accepted") throw new InvalidOperationException("A checkout response must confirm its durable order before completing the local request.");
            PaidOrganizationSetupGateway.ValidateCheckoutResult(PaidOrganizationSetupGateway.Deserialize<PaidCheckoutResult>(row.ServerResponseJson, true), (PaidCheckoutRequest)request, row.ActorUid);
        }
        else
        {
            LicensedOrganizationResult result = PaidOrganizationSetupGateway.Deserialize<LicensedOrganizationResult>(row.ServerResponseJson, true);
            PaidOrganizationSetupGateway.ValidateProvisionResult(result, (LicensedOrganizationRequest)request, row.ActorUid);
            // A provision may stay Pending with proof only while access setup is "Pending", and
            // becomes Accepted only when it reports "Ready".
            if ((row.Outcome == "Accepted" && result.AuthSetupStatus != "Ready") || (row.Outcome == "Pending" && result.AuthSetupStatus != "Pending"))
                throw new InvalidOperationException("Organization creation needs its matching access-setup result before being marked complete.");
        }
    }

    private static void RequireStableProvisionProof(CommerceSetupCommandEntity before, string? afterJson)
    {
        // Proof can never be cleared, and only provision rows may have their proof replaced.
        if (before.Kind != "Provision" || afterJson == null) throw new InvalidOperationException("Retained organization creation proof cannot be erased or replaced.");
        LicensedOrganizationResult first = PaidOrganizationSetupGateway.Deserialize<LicensedOrganizationResult>(before.ServerResponseJson, true)!;
        LicensedOrganizationResult second = PaidOrganizationSetupGateway.Deserialize<LicensedOrganizationResult>(afterJson, true)!;
        // The two results must match in every field except AuthSetupStatus, and the old one must
        // be "Pending": moving from Pending to Ready passes, but a change after Ready throws.
        if (first with { AuthSetupStatus = second.AuthSetupStatus } != second || first.AuthSetupStatus != "Pending") throw new InvalidOperationException("Only the original organization's pending access setup may be confirmed.");
    }

    /// <summary>
    /// Compares only the five identity fields; outcome, proof, completion time and error are
    /// ignored.
    /// </summary>
    private static bool Same(CommerceSetupCommandEntity a, CommerceSetupCommandEntity b) => a.CommandId == b.CommandId && a.ActorUid == b.ActorUid && a.Kind == b.Kind && a.PayloadJson == b.PayloadJson && a.CreatedUtc == b.CreatedUtc;
    private static void RequireUid(string uid) { if (!PaidOrganizationSetupGateway.Key(uid)) throw new InvalidOperationException("Sign in to the original purchase account before checking its saved request."); }
}
