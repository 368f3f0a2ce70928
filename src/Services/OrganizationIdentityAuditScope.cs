using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CharitySync.Services;

/// <summary>
/// Keeps display-only identity enrichment scoped to the organization selected
/// when the asynchronous lookup was issued. Invalidating the revision also
/// prevents a late completion from reactivating a page that has already closed.
/// </summary>
public sealed class OrganizationIdentityAuditScope
{
    /// <summary>
    /// Only changed through Interlocked and read with Volatile, so a lookup completing on another
    /// thread compares against the latest generation rather than a cached value.
    /// </summary>
    private long _revision;

    /// <summary>
    /// Marks previously issued identity requests as stale and returns the new
    /// generation. The revision wraps at Int64.MaxValue, which is unreachable in
    /// any practical organization-management session.
    /// </summary>
    public long Invalidate()
        => Interlocked.Increment(ref _revision);

    /// <summary>
    /// A matching organization keeps the authenticated secondary admin read
    /// current. A generation change or organization switch makes it stale.
    /// </summary>
    public bool IsCurrent(
        long revision,
        string organizationId,
        string? selectedOrganizationId)
        => revision == Volatile.Read(ref _revision)
            && !string.IsNullOrWhiteSpace(organizationId)
            && string.Equals(organizationId, selectedOrganizationId, StringComparison.Ordinal);

    /// <summary>
    /// Only identities for the organization being edited may be applied. Unknown,
    /// legacy, or cross-organization identifiers cannot change visible fallbacks.
    /// </summary>
    public static IReadOnlyList<FirebaseIdentityAuditItem> FilterIdentities(
        IEnumerable<FirebaseIdentityAuditItem> identities,
        IEnumerable<string> organizationMemberIds)
    {
        // Ordinal comparison matches IsCurrent; identifiers differing only in case or culture are
        // treated as different members. Duplicate member ids collapse harmlessly.
        var ids = organizationMemberIds.ToHashSet(StringComparer.Ordinal);
        // Items with a null member id are dropped, and an empty member list yields an empty
        // result, so nothing is applied when membership is unknown.
        return identities
            .Where(item => item.MemberId is not null && ids.Contains(item.MemberId))
            .ToList();
    }
}
