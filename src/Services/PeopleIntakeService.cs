/*
 * Admits a new person into an organization through a stored command row, so that a request which
 * reached the server can be recovered instead of sent again. Submit and resume run inside the sync
 * coordinator. Each captures the signed-in scope first and rechecks it after database reads and
 * before writes. View and table access are checked at Read for lookups and at Edit for new
 * requests. A new request is refused while another is pending for the same actor and organization,
 * and a repeat with the same command id is matched against the stored row instead of creating a
 * second one.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace CharitySync.Services;

public sealed partial class PeopleIntakeService : IPeopleIntakeService
{
    private readonly IDbContextFactory<CharitySyncDbContext> factory;
    private readonly AuthService auth;
    private readonly IPeopleIntakeGateway gateway;
    /// <summary>
    /// Submit and resume run their work through ExecuteAsync on this coordinator, while
    /// GetPendingAsync reads without it.
    /// </summary>
    private readonly IFirebaseSyncCoordinator coordinator;
    public PeopleIntakeService(IDbContextFactory<CharitySyncDbContext> factory, AuthService auth,
        IPeopleIntakeGateway gateway, IFirebaseSyncCoordinator coordinator)
    { this.factory = factory; this.auth = auth; this.gateway = gateway; this.coordinator = coordinator; }
    /// <summary>
    /// Returns the actor's pending request, if any, as a draft with a flag and a message. Read
    /// access is checked twice: first for Members and OrganizationMemberships so the row can be
    /// loaded, then for the full table list the stored request needs, such as PhoneNumbers when it
    /// carries a phone.
    /// </summary>
    public async Task<PeopleIntakePending?> GetPendingAsync(string organizationId, CancellationToken token = default)
    {
        var actor = Capture(organizationId);
        await RequireAccessAsync(actor, organizationId, ["Members", "OrganizationMemberships"], false, token).ConfigureAwait(false);
        await using var db = await factory.CreateDbContextAsync(token).ConfigureAwait(false);
        var row = await PeopleIntakeCommandStore.GetPendingAsync(db, organizationId, actor, token).ConfigureAwait(false);
        // The scope is rechecked after the query because the sign-in may have changed during the
        // await. A null row means nothing is pending and skips the remaining checks.
        RequireActor(actor); token.ThrowIfCancellationRequested(); if (row is null) return null;
        var request = PeopleIntakeGateway.ParseRequest(row.RequestJson);
        // Refuses a row whose actor or organization differs from the caller's before any of its
        // contents are returned.
        RequireScope(row, actor, organizationId);
        await RequireAccessAsync(actor, organizationId, Tables(request), false, token).ConfigureAwait(false);
        // AcceptedPending means the server already saved the person, so the draft is shown only
        // for a local refresh. Any other outcome needs confirmation of the same request.
        return new PeopleIntakePending(row.CommandId, organizationId, Draft(request), row.Outcome == "AcceptedPending",
            row.Outcome == "AcceptedPending" ? "The server saved this person. Complete the local refresh without changing the original request." : "This exact saved request needs confirmation before another person can be added.");
    }
    /// <summary>
    /// Capture and the null check run before the Task is created, so a missing sign-in or a null
    /// draft throws to the caller directly rather than through the returned task.
    /// </summary>
    public Task<PeopleIntakeOutcome> SubmitNewAsync(string organizationId, PeopleIntakeDraft draft, string commandId, CancellationToken token = default)
    {
        var actor = Capture(organizationId); ArgumentNullException.ThrowIfNull(draft);
        return coordinator.ExecuteAsync(async () =>
        {
            RequireActor(actor);
            var request = new PeopleIntakeRequest(1, FirebaseSyncContract.CurrentClientVersion, commandId,
                organizationId, "MemberView", draft.Person, draft.Membership, draft.Email, draft.Phone);
            await using var db = await factory.CreateDbContextAsync(token).ConfigureAwait(false);
            // Looks up this exact command id for the same organization and actor.
            // SingleOrDefaultAsync throws if more than one row matches.
            var same = await db.PeopleIntakeCommands.SingleOrDefaultAsync(row =>
                row.CommandId== commandId && row.OrganizationId == organizationId &&
                row.ActorMemberId== actor.MemberId && row.ActorUid == actor.UserId, token).ConfigureAwait(false);
            RequireActor(actor);
            // A repeat of a stored command is recovered and never stored twice. Rejected rethrows
            // the saved server response, a changed draft is refused, Applied rebuilds the outcome
            // from the stored response, and anything else is processed again.
            if (same is not null)
            {
                RequireScope(same, actor, organizationId);
                var original = PeopleIntakeGateway.ParseRequest(same.RequestJson);
                await RequireAccessAsync(actor, organizationId, Tables(original), false, token).ConfigureAwait(false);
                if (same.Outcome == "Rejected") throw new PeopleIntakeException(PeopleIntakeFailure.Rejected,
                    "This exact person request was declined without saving a person. Start a revised entry with a new request after reviewing the saved result.", true, same.ServerResponseJson);
                // Both drafts go through the same serializer options, so equal strings mean equal
                // field values. A single edited field, such as a new phone, makes them differ and
                // blocks the retry.
                if (JsonSerializer.Serialize(Draft(original), PeopleIntakeGateway.Json) !=
                    JsonSerializer.Serialize(draft, PeopleIntakeGateway.Json))
                    throw new PeopleIntakeException(PeopleIntakeFailure.PendingRequest, "This editor already has a saved person request. Recover its original result before changing the entry or starting a new person.", true);
                if (same.Outcome == "Applied")
                {
                    var accepted = PeopleIntakeGateway.ParseAccepted(same.ServerResponseJson, original, actor);
                    return new PeopleIntakeOutcome(same.CommandId, accepted.MemberId, accepted.MembershipId, true);
                }
                return await ProcessAsync(same.CommandId, organizationId, actor, true, token).ConfigureAwait(false);
            }
            // This is reached only for a command id not yet stored, and creating a new person
            // needs Edit rather than Read access.
            var requestJson = PeopleIntakeGateway.SerializeRequest(request);
            await RequireAccessAsync(actor, organizationId, Tables(request), true, token).ConfigureAwait(false);
            // Only one request per actor and organization may be pending, so an earlier, different
            // request blocks this one until it is resumed.
            var pending = await PeopleIntakeCommandStore.GetPendingAsync(db, organizationId, actor, token).ConfigureAwait(false);
            RequireActor(actor);
            if (pending is not null)
                throw new PeopleIntakeException(PeopleIntakeFailure.PendingRequest, "A previously saved person request is still pending. Review or resume that exact request before submitting a different entry.", true);
            var command = new PeopleIntakeCommandEntity
            {
                CommandId = request.CommandId, OrganizationId = organizationId,
                ActorUid = actor.UserId, ActorMemberId = actor.MemberId, RequestJson = requestJson,
                CreatedUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            // Cached access is checked again just before the row is written, because the awaits
            // above give access a chance to change.
            RequireCached(actor, organizationId, Tables(request), true);
            // The command is stored before processing, so if ProcessAsync fails the row stays
            // where GetPendingAsync and ResumeAsync can find it. This path passes false, while the
            // recovery paths pass true.
            await PeopleIntakeCommandStore.CreateAsync(db, command, token).ConfigureAwait(false); RequireActor(actor);
            return await ProcessAsync(command.CommandId, organizationId, actor, false, token).ConfigureAwait(false);
        }, token);
    }
    /// <summary>
    /// Continues the actor's pending request for the organization and throws Unavailable when none
    /// exists.
    /// </summary>
    public Task<PeopleIntakeOutcome> ResumeAsync(string organizationId, CancellationToken token = default)
    {
        var actor = Capture(organizationId);
        return coordinator.ExecuteAsync(async () =>
        {
            await RequireAccessAsync(actor, organizationId, ["Members", "OrganizationMemberships"], false, token).ConfigureAwait(false);
            await using var db = await factory.CreateDbContextAsync(token).ConfigureAwait(false);
            var row = await PeopleIntakeCommandStore.GetPendingAsync(db, organizationId, actor, token).ConfigureAwait(false) ??
                throw new PeopleIntakeException(PeopleIntakeFailure.Unavailable, "No pending person request belongs to this account and organization.");
            RequireActor(actor);
            return await ProcessAsync(row.CommandId, organizationId, actor, true, token).ConfigureAwait(false);
        }, token);
    }
    /// <summary>
    /// Fails when licensed access is off, Key rejects the organization id, or no access scope can
    /// be captured. The returned scope is what every later RequireActor call compares against.
    /// </summary>
    private AuthAccessScope Capture(string organizationId)
    {
        if (!auth.LicensedAccessEnabled || !PeopleIntakeGateway.Key(organizationId) || auth.CaptureAccessScope() is not { } actor)
            throw new PeopleIntakeException(PeopleIntakeFailure.Unavailable, "Connect and sign in to the selected organization before admitting a person. Your entry has been kept.");
        return actor;
    }
    /// <summary>
    /// Each stored request is bound to one scope, so a switch of account partway through stops the
    /// operation instead of continuing under the new sign-in.
    /// </summary>
    private void RequireActor(AuthAccessScope actor)
    { if (!auth.IsCurrentAccessScope(actor)) throw new PeopleIntakeException(PeopleIntakeFailure.AccessChanged, "Your sign-in changed. Return to the original account to resume its saved person request.", true); }
    /// <summary>
    /// Checks the MemberView level and then each listed table against a minimum of Edit for writes
    /// or Read otherwise, and finishes with the cached-access check.
    /// </summary>
    private async Task RequireAccessAsync(AuthAccessScope actor, string organizationId,
        IReadOnlyList<string> tables, bool write, CancellationToken token)
    {
        RequireActor(actor); token.ThrowIfCancellationRequested();
        var minimum = write ? ViewAccessLevel.Edit : ViewAccessLevel.Read;
        if ((await auth.GetViewAccessLevelForCurrentUserAsync("MemberView", organizationId).ConfigureAwait(false)) < minimum)
            throw new PeopleIntakeException(PeopleIntakeFailure.Unavailable, "This person action is unavailable with the current organization, role or plan. Saved work has been kept.", true);
        var grants = await auth.GetTableAccessLevelsForCurrentUserAsync(tables, organizationId, token).ConfigureAwait(false);
        // A table missing from the grants compares as the enum's default value, so it fails
        // whenever that default is below the minimum.
        if (tables.Any(table => grants.GetValueOrDefault(table) < minimum))
            throw new PeopleIntakeException(PeopleIntakeFailure.Unavailable, "The selected person fields are unavailable with the current role or plan. Saved work has been kept.", true);
        RequireCached(actor, organizationId, tables, write); token.ThrowIfCancellationRequested();
    }
    /// <summary>
    /// Runs synchronously against cached access, so it can sit immediately before a write with no
    /// await in between.
    /// </summary>
    private void RequireCached(AuthAccessScope actor, string organizationId, IReadOnlyList<string> tables, bool write)
    {
        RequireActor(actor); var level = write ? ViewAccessLevel.Edit : ViewAccessLevel.Read;
        if (auth.LimitCachedViewAccess("MemberView", organizationId, level) < level ||
            tables.Any(table => auth.LimitCachedTableAccess(table, organizationId, level) < level))
            throw new PeopleIntakeException(PeopleIntakeFailure.Unavailable, "Access changed while checking the person request. Refresh access; the original saved work remains available.", true);
    }
    private static void RequireScope(PeopleIntakeCommandEntity row, AuthAccessScope actor, string organizationId)
    { if (row.ActorUid != actor.UserId || row.ActorMemberId != actor.MemberId || row.OrganizationId != organizationId) throw new PeopleIntakeException(PeopleIntakeFailure.AccessChanged, "This saved person request belongs to another account or organization.", true); }
    private static PeopleIntakeDraft Draft(PeopleIntakeRequest request) => new(request.Person, request.Membership, request.Email, request.Phone);
    /// <summary>
    /// Members and OrganizationMemberships are always included. EmailAddresses and PhoneNumbers are
    /// added only when the request carries an email or a phone, so a request with an email and no
    /// phone gives three tables.
    /// </summary>
    private static IReadOnlyList<string> Tables(PeopleIntakeRequest request) => new[] { "Members", "OrganizationMemberships", request.Email is null ? null : "EmailAddresses", request.Phone is null ? null : "PhoneNumbers" }.OfType<string>().ToArray();
    /// <summary>
    /// Maps a table name to its entity type; an unknown name throws the LocalChangesPreserved
    /// exception.
    /// </summary>
    private static Type EntityType(string table) => table switch
    {
        "Members" => typeof(MemberEntity), "OrganizationMemberships" => typeof(OrganizationMembershipEntity),
        "EmailAddresses" => typeof(EmailAddressEntity), "PhoneNumbers" => typeof(PhoneNumberEntity), _ => throw Preserved(),
    };
    /// <summary>
    /// Looks up a row by its key with query filters ignored, so filtered rows are found too. Any
    /// type other than the first three is queried as a phone number.
    /// </summary>
    private static async Task<object?> FindAsync(CharitySyncDbContext db, Type type, string id, CancellationToken token)
    {
        if (type == typeof(MemberEntity)) return await db.Members.IgnoreQueryFilters().SingleOrDefaultAsync(row => row.MemberId == id, token).ConfigureAwait(false);
        if (type == typeof(OrganizationMembershipEntity)) return await db.OrganizationMemberships.IgnoreQueryFilters().SingleOrDefaultAsync(row => row.OrganizationMembershipId == id, token).ConfigureAwait(false);
        if (type == typeof(EmailAddressEntity)) return await db.EmailAddresses.IgnoreQueryFilters().SingleOrDefaultAsync(row => row.EmailAddressId == id, token).ConfigureAwait(false);
        return await db.PhoneNumbers.IgnoreQueryFilters().SingleOrDefaultAsync(row => row.PhoneNumberId == id, token).ConfigureAwait(false);
    }
    /// <summary>
    /// Compares two entities property by property through the model. Shadow properties are skipped
    /// except OrganizationId, which passes when the local value is null, empty or this
    /// organization. Every other property must be equal by Equals, and members also need equal
    /// addresses, compared as JSON with the canonical options.
    /// </summary>
    private static bool Matches(CharitySyncDbContext db, IEntityType model, object local, object remote, string organizationId)
    {
        var left = db.Entry(local); var right = db.Entry(remote);
        foreach (var property in model.GetProperties())
        {
            if (property.IsShadowProperty())
            {
                if (property.Name != "OrganizationId") continue;
                var value = left.Property(property.Name).CurrentValue as string;
                if (value is null || string.IsNullOrEmpty(value) || value == organizationId) continue;
                return false;
            }
            if (!Equals(left.Property(property.Name).CurrentValue, right.Property(property.Name).CurrentValue)) return false;
        }
        if (local is MemberEntity memberLocal && remote is MemberEntity memberRemote)
            return JsonSerializer.Serialize(memberLocal.Address, PeopleIntakeGateway.CanonicalEntityJson) ==
                JsonSerializer.Serialize(memberRemote.Address, PeopleIntakeGateway.CanonicalEntityJson);
        return true;
    }
    private static PeopleIntakeException Preserved() =>
        new(PeopleIntakeFailure.LocalChangesPreserved, "The server saved this person, but the local directory has changed or needs its related records refreshed. Saved local changes and accepted proof were kept. Use Sync now, then resume the saved request; nothing was overwritten.", true);
}
