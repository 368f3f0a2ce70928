/*
 * Supports duplicate member cleanup. It finds potential duplicate candidates and lists member
 * choices. It then merges a duplicate member with a primary one, naming the acting member.
 */
using CharitySync.Data.Entities;

namespace CharitySync.Services;

public interface IMemberAdministrationService
{
    Task<IReadOnlyList<DuplicateMemberCandidate>> FindPotentialDuplicatesAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MemberMergeChoice>> GetMemberChoicesAsync(CancellationToken cancellationToken = default);

    Task<MemberMergeResult> MergeAsync(string actorMemberId,
        string primaryMemberId,
        string duplicateMemberId,
        CancellationToken cancellationToken = default);
}
