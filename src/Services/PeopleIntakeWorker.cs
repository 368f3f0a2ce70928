/*
 * Holds the shapes a people-intake command returns: an accepted result listing its records, a
 * reply wrapping that result with an unknown flag and proof text, and an exception carrying the
 * failure kind.
 */
using System;
using System.Collections.Generic;

namespace CharitySync.Services
{
    public sealed record PeopleIntakeAccepted(
        int SchemaVersion,
        bool Accepted,
        string CommandId,
        string RequestHash,
        string OrganizationId,
        string ActorUid,
        string ActorMemberId,
        string MemberId,
        string MembershipId,
        long CommittedAtUtc,
        IReadOnlyList<PeopleIntakeRecord> Records,
        bool Duplicate = false);

    public sealed record PeopleIntakeServerReply(
        PeopleIntakeAccepted Accepted,
        bool Unknown,
        string ProofJson);

    public sealed class PeopleIntakeException : InvalidOperationException
    {
        public PeopleIntakeException(
            PeopleIntakeFailure failure,
            string message,
            bool commandSaved = false,
            string proofJson = null) : base(message)
        {
            Failure = failure;
            CommandSaved = commandSaved;
            ProofJson = proofJson;
        }

        public PeopleIntakeFailure Failure { get; }
        public bool CommandSaved { get; }
        public string ProofJson { get; }
    }
}
