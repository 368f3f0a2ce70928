/*
 * Defines the records for an organization closure request and for the remote lifecycle state;
 * StatusText turns the known status codes into display text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace CharitySync.Services;

public sealed record OrganizationClosureRequest(
    string RequestId, string OrganizationId, string Status, string RequestedByMemberId,
    long RequestedAtUtc, long UpdatedAtUtc, string BackupSha256, string AssessmentSha256,
    string Reason, string? ReviewedByMemberId, long? ReviewedAtUtc,
    string? ArchivedByMemberId = null, long? ArchivedAtUtc = null,
    string? RestoredByMemberId = null, long? RestoredAtUtc = null)
{
    /// <summary>
    /// Any status not listed falls through to the raw code, so an unknown status still shows
    /// something.
    /// </summary>
    public string StatusText => Status switch
    {
        "ApprovedForClosure" => "Approved for closure review; the organization is still active",
        "Pending" => "Pending Application Admin review", "Cancelled" => "Cancelled", "Rejected" => "Rejected",
        "Archived" => "Archived; normal organization access is suspended", _ => Status
    };
}

public sealed record OrganizationLifecycleRemoteState(
    OrganizationClosureRequest? Current, int HistoryCount, bool ArchiveExecuted, bool IsAvailable);
