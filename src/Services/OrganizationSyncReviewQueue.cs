using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

/// <summary>Redacted sync review summary for a single queued/changed record.</summary>
public sealed record OrganizationSyncReviewItem(
    string ItemId,
    long OccurredUtc,
    int? AttemptCount,
    OrganizationSyncReviewStatus Status)
{
    /// <summary>
    /// OccurredUtc is a Unix time value; the readable text is derived on each read and never
    /// stored.
    /// </summary>
    public string OccurredDisplay => UnixTimeDisplay.Format(OccurredUtc);

    /// <summary>
    /// Any status outside the four named values, including ones added to the enum later, falls to
    /// the generic metadata text, so the display never throws on an unknown status.
    /// </summary>
    public string StatusDisplay => Status switch
    {
        OrganizationSyncReviewStatus.Queued => "Pending local change",
        OrganizationSyncReviewStatus.Retrying => "A previous attempt failed",
        OrganizationSyncReviewStatus.NeedsAttention => "Retry limit reached — needs review",
        OrganizationSyncReviewStatus.Conflict => "Record conflict — needs review",
        _ => "Queue metadata needs review"
    };
}

/// <summary>Keyset cursor for sync review pagination.</summary>
public sealed record OrganizationSyncReviewCursor(
    string? OrganizationId,
    string TableName,
    OrganizationSyncReviewSource Source,
    AuthAccessScope Actor,
    string? AfterId);

/// <summary>A page of sync review results with an optional continuation cursor.</summary>
public sealed record OrganizationSyncReviewPage(
    IReadOnlyList<OrganizationSyncReviewItem> Items,
    OrganizationSyncReviewCursor? Next);
