/*
 * Records describing a possible duplicate member pair and the result of merging two members.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed record DuplicateMemberCandidate(
    string FirstMemberId,
    string FirstMemberName,
    string SecondMemberId,
    string SecondMemberName,
    IReadOnlyList<string> MatchReasons)
{
    /// <summary>
    /// Joins the match reasons with commas, e.g. "Ann ↔ Anne: email, phone".
    /// </summary>
    public string DisplayText => $"{FirstMemberName} ↔ {SecondMemberName}: {string.Join(", ", MatchReasons)}";
}

public sealed record MemberMergeResult(
    string PrimaryMemberId,
    string DuplicateMemberId,
    int MembershipsCombined,
    int ReferencesMoved,
    IReadOnlyCollection<string> TouchedTables);
