using System.Text.Json;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed partial class PeopleIntakeService
{
    /// <summary>
    /// Sends the saved request (inspectOnly asks the server what became of it first; a command the
    /// server never saw is then submitted), keeps the server's proof on the command row, and
    /// completes the command once every accepted record is on this device unchanged. Local person
    /// rows are not written here: until sync brings them, the command stays AcceptedPending and
    /// the outcome reports AppliedLocally = false.
    /// </summary>
    private async Task<PeopleIntakeOutcome> ProcessAsync(string commandId, string organizationId,
        AuthAccessScope actor, bool inspectOnly, CancellationToken token)
    {
        await using var db = await factory.CreateDbContextAsync(token).ConfigureAwait(false);
        var row = await db.PeopleIntakeCommands.SingleAsync(item => item.CommandId == commandId, token).ConfigureAwait(false);
        RequireScope(row, actor, organizationId); RequireActor(actor);
        var request = PeopleIntakeGateway.ParseRequest(row.RequestJson);
        PeopleIntakeAccepted accepted;
        if (row.Outcome is "AcceptedPending" or "Applied" && row.ServerResponseJson is not null)
            accepted = PeopleIntakeGateway.ParseAccepted(row.ServerResponseJson, request, actor);
        else
        {
            PeopleIntakeServerReply reply;
            try
            {
                reply = await gateway.SendAsync(row.RequestJson, actor, inspectOnly, token).ConfigureAwait(false);
                if (reply.Unknown)
                    reply = await gateway.SendAsync(row.RequestJson, actor, false, token).ConfigureAwait(false);
            }
            catch (PeopleIntakeException error) when (error.Failure is PeopleIntakeFailure.Rejected or PeopleIntakeFailure.LicensedCapacity && error.ProofJson is not null)
            {
                RequireActor(actor);
                await PeopleIntakeCommandStore.RecordProofAsync(db, row, error.ProofJson, true, token).ConfigureAwait(false);
                throw;
            }
            RequireActor(actor);
            accepted = reply.Accepted;
            await PeopleIntakeCommandStore.RecordProofAsync(db, row, reply.ProofJson, false, token).ConfigureAwait(false);
        }
        if (row.Outcome == "Applied") return new PeopleIntakeOutcome(row.CommandId, accepted.MemberId, accepted.MembershipId, true);
        foreach (var record in accepted.Records)
        {
            var type = EntityType(record.TableName);
            var local = await FindAsync(db, type, record.RecordId, token).ConfigureAwait(false);
            if (local is null) return new PeopleIntakeOutcome(row.CommandId, accepted.MemberId, accepted.MembershipId, false);
            var remote = JsonSerializer.Deserialize(record.Record.GetRawText(), type) ?? throw Preserved();
            if (!Matches(db, db.Model.FindEntityType(type)!, local, remote, organizationId)) throw Preserved();
        }
        RequireActor(actor);
        PeopleIntakeCommandStore.Complete(row);
        await db.SaveChangesAsync(token).ConfigureAwait(false);
        return new PeopleIntakeOutcome(row.CommandId, accepted.MemberId, accepted.MembershipId, true);
    }
}
