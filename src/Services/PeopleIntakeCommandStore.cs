/*
 * Persists person-intake commands and guards their changes; each command tracks one actor's
 * request within an organization through the outcomes Pending, AcceptedPending, Applied and
 * Rejected. CreateAsync stores a fresh Pending row, and RecordProofAsync attaches the server
 * response and moves the row to AcceptedPending or Rejected. Complete marks an accepted row
 * Applied without saving it. ValidateMutation checks change-tracker entries so that identity
 * fields, stored proof and completed rows cannot change. Every path ends in Validate, which checks
 * the row against its parsed request JSON and checks the proof using PeopleIntakeGateway's
 * parsers.
 */
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

internal static class PeopleIntakeCommandStore
{
    /// <summary>
    /// Finds the actor's open command, meaning CompletedUtc is null, or returns null.
    /// SingleOrDefaultAsync throws if more than one open row matches, so there should be at most
    /// one open command per organization, user id and member id.
    /// </summary>
    internal static Task<PeopleIntakeCommandEntity?> GetPendingAsync(
        CharitySyncDbContext db, string organizationId, AuthAccessScope actor,
        CancellationToken token)
        => db.PeopleIntakeCommands.SingleOrDefaultAsync(
            row => row.OrganizationId == organizationId
                && row.ActorUid == actor.UserId
                && row.ActorMemberId == actor.MemberId
                && row.CompletedUtc == null,
            token);

    internal static async Task CreateAsync(
        CharitySyncDbContext db, PeopleIntakeCommandEntity command, CancellationToken token)
    {
        // Validate runs before the Pending-only check, so a row whose ids disagree with its
        // request JSON fails on that first.
        Validate(command);
        if (command.Outcome != "Pending" || command.ServerResponseJson != null
            || command.CompletedUtc.HasValue || command.LastError != null)
        {
            throw new InvalidOperationException("A new person request cannot presume a server result.");
        }
        db.PeopleIntakeCommands.Add(command);
        await db.SaveChangesAsync(token).ConfigureAwait(false);
    }

    internal static async Task RecordProofAsync(
        CharitySyncDbContext db, PeopleIntakeCommandEntity command, string proof,
        bool rejected, CancellationToken token)
    {
        // A completed command, whether Rejected or Applied, cannot take new proof.
        if (command.CompletedUtc.HasValue)
        {
            throw new InvalidOperationException("The completed person request cannot be replaced.");
        }
        // Recording the identical proof string again is allowed, so a retry with the same server
        // response succeeds; a different string throws.
        if (command.ServerResponseJson != null && command.ServerResponseJson != proof)
        {
            throw new InvalidOperationException("The accepted person proof cannot be replaced.");
        }
        command.ServerResponseJson = proof;
        command.Outcome = rejected ? "Rejected" : "AcceptedPending";
        // Rejection completes the command at once. Math.Max keeps CompletedUtc, in Unix
        // milliseconds, at or after CreatedUtc, which Validate requires: CreatedUtc 1000 and a
        // clock reading 900 give 1000.
        command.CompletedUtc = rejected
            ? Math.Max(command.CreatedUtc, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) : null;
        command.LastError = null;
        // If Validate throws here, the entity has already been changed in memory but nothing has
        // been saved.
        Validate(command);
        await db.SaveChangesAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Only changes the tracked entity, so the caller must save. Only an AcceptedPending row that
    /// holds proof can become Applied, and the Math.Max keeps the completion time no earlier than
    /// creation.
    /// </summary>
    internal static void Complete(PeopleIntakeCommandEntity command)
    {
        if (command.Outcome != "AcceptedPending" || command.ServerResponseJson == null)
        {
            throw new InvalidOperationException("A person request needs committed server proof before completion.");
        }
        command.Outcome = "Applied";
        command.CompletedUtc = Math.Max(command.CreatedUtc, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        command.LastError = null;
    }

    /// <summary>
    /// Deleted entries always throw. Modified entries go through the immutability checks, and both
    /// Added and Modified entries then run the full Validate.
    /// </summary>
    internal static void ValidateMutation(
        Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry<PeopleIntakeCommandEntity> entry)
    {
        if (entry.State == Microsoft.EntityFrameworkCore.EntityState.Deleted)
        {
            throw new InvalidOperationException(
                "Saved person requests and their evidence cannot be deleted through a record editor.");
        }
        if (entry.State == Microsoft.EntityFrameworkCore.EntityState.Modified)
        {
            foreach (var immutable in new[]
            {
                nameof(PeopleIntakeCommandEntity.CommandId),
                nameof(PeopleIntakeCommandEntity.OrganizationId),
                nameof(PeopleIntakeCommandEntity.ActorMemberId),
                nameof(PeopleIntakeCommandEntity.ActorUid),
                nameof(PeopleIntakeCommandEntity.RequestJson),
                nameof(PeopleIntakeCommandEntity.CreatedUtc)
            })
            {
                // Equals(object, object) compares the boxed values, so value-type fields such as
                // CreatedUtc compare by value rather than by reference.
                if (!Equals(entry.Property(immutable).OriginalValue,
                    entry.Property(immutable).CurrentValue))
                {
                    throw new InvalidOperationException(
                        "The confirmed person request is immutable. Recover the original request before starting another.");
                }
            }
            // Once a row was completed, any modified property at all throws, even one the later
            // checks would allow.
            if ((long?)entry.Property(nameof(PeopleIntakeCommandEntity.CompletedUtc)).OriginalValue is not null
                && entry.Properties.Any(property => property.IsModified))
            {
                throw new InvalidOperationException("A completed person request cannot be changed.");
            }
            var originalProof = (string?)entry.Property(
                nameof(PeopleIntakeCommandEntity.ServerResponseJson)).OriginalValue;
            // Proof can be set only while the original value is null; after that, the current
            // value must stay exactly the same.
            if (originalProof != null && originalProof != entry.Entity.ServerResponseJson)
            {
                throw new InvalidOperationException("Accepted person proof cannot be changed.");
            }
            // From AcceptedPending the only allowed outcomes are Applied or AcceptedPending
            // itself, so the row cannot fall back to Pending or Rejected.
            if ((string?)entry.Property(
                    nameof(PeopleIntakeCommandEntity.Outcome)).OriginalValue == "AcceptedPending"
                && entry.Entity.Outcome is not ("Applied" or "AcceptedPending"))
            {
                throw new InvalidOperationException("An accepted person cannot be reclassified as uncommitted.");
            }
        }
        if (entry.State is Microsoft.EntityFrameworkCore.EntityState.Added
            or Microsoft.EntityFrameworkCore.EntityState.Modified)
        {
            Validate(entry.Entity);
        }
    }

    private static void Validate(PeopleIntakeCommandEntity row)
    {
        var request = PeopleIntakeGateway.ParseRequest(row.RequestJson);
        // && binds tighter than ||, so each outcome test pairs with its own condition. Pending
        // needs no completion and no proof. AcceptedPending needs proof but no completion. Applied
        // and Rejected need proof and a CompletedUtc no earlier than CreatedUtc. LastError may be
        // at most 500 characters.
        var invalid = row.CommandId != request.CommandId
            || row.OrganizationId != request.OrganizationId
            || !PeopleIntakeGateway.Key(row.ActorUid)
            || !PeopleIntakeGateway.Key(row.ActorMemberId)
            || !PeopleIntakeGateway.Time(row.CreatedUtc)
            || row.Outcome is not ("Pending" or "AcceptedPending" or "Applied" or "Rejected")
            || (row.LastError?.Length ?? 0) > 500
            || row.Outcome is "Pending" or "AcceptedPending"
                && row.CompletedUtc != null
            || row.Outcome is "Applied" or "Rejected"
                && (row.CompletedUtc == null || row.CompletedUtc < row.CreatedUtc
                    || row.ServerResponseJson == null)
            || row.Outcome == "Pending" && row.ServerResponseJson != null
            || row.Outcome == "AcceptedPending" && row.ServerResponseJson == null;
        if (invalid)
        {
            throw new InvalidOperationException("Person intake evidence is incomplete or belongs to another request.");
        }
        // Only Pending rows reach this point without proof, since every other outcome requires it.
        if (row.ServerResponseJson == null)
        {
            return;
        }
        // The access scope is rebuilt from the actor ids stored on the row, so the proof is
        // checked against the stored actor rather than whoever makes the current change.
        var actor = new AuthAccessScope(row.ActorMemberId, row.ActorUid, 0);
        if (row.Outcome == "Rejected")
        {
            using var document = PeopleIntakeGateway.ParseDocument(
                row.ServerResponseJson, 65536);
            // A Rejected row is valid only if its stored response is a rejection of this exact
            // request by this actor.
            if (!PeopleIntakeGateway.IsRejection(document.RootElement, request, actor))
            {
                throw new InvalidOperationException(
                    "Only exact, server-confirmed rejection can release a person request.");
            }
        }
        else
        {
            // AcceptedPending and Applied rows pass their proof to ParseAccepted with the same
            // request and actor.
            PeopleIntakeGateway.ParseAccepted(row.ServerResponseJson, request, actor);
        }
    }
}
