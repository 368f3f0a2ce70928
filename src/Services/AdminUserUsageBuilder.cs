/*
 * Builds an admin usage report by joining sign-in identities with a sample of recorded change
 * activity from the 30 days before a caller-supplied clock. Activity inside that window is grouped
 * per member ID into a count, a latest change time and a top-three table breakdown, which is then
 * copied onto each identity through a record `with` expression. Identities are sorted by their
 * latest change or sign-in. The report also gives totals for active users and never-signed-in
 * users, and says whether the sample reached its size limit.
 */
namespace CharitySync.Services;

/// <summary>
/// Correlates one bounded change-activity sample with the sign-in identities so
/// an inactive account can be told apart from an account that has no recorded
/// activity. The activity summary covers recorded changes only.
/// </summary>
public static class AdminUserUsageBuilder
{
    /// <summary>
    /// The report marks the sample as limited when the supplied list holds at least this many
    /// items; the builder never trims the list itself.
    /// </summary>
    public const int MaximumActivitySample = 200;

    public static AdminUserUsageReport Build(
        IReadOnlyList<FirebaseIdentityAuditItem> identities,
        IReadOnlyList<BackendAuditActivity> activity,
        DateTimeOffset nowUtc,
        bool activityAvailable = true)
    {
        ArgumentNullException.ThrowIfNull(identities);
        ArgumentNullException.ThrowIfNull(activity);

        // The cutoff is in Unix milliseconds to match ChangedAtUtc, so an item stamped exactly 30
        // days before nowUtc is still counted; items without a member ID are dropped because no
        // identity could match them.
        var cutoff = nowUtc.ToUniversalTime().AddDays(-30).ToUnixTimeMilliseconds();
        var scoped = activity
            .Where(item => item.ChangedAtUtc >= cutoff && !string.IsNullOrWhiteSpace(item.ChangedByMemberId))
            .ToList();

        // Member keys match case-sensitively, while table names group ignoring case; the breakdown
        // keeps the three busiest tables with ties sorted by name, so counts tasks 5, notes 5,
        // logs 2, jobs 1 give "notes: 5, tasks: 5, logs: 2".
        var usageByMember = scoped
            .GroupBy(item => item.ChangedByMemberId, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => (
                    Count: group.Count(),
                    LastUsageAt: group.Max(item => item.ChangedAtUtc),
                    Breakdown: string.Join(", ",
                        group.GroupBy(item => item.TableName, StringComparer.OrdinalIgnoreCase)
                            .Select(table => new { Name = table.Key, Count = table.Count() })
                            .OrderByDescending(table => table.Count)
                            .ThenBy(table => table.Name, StringComparer.CurrentCultureIgnoreCase)
                            .Take(3)
                            .Select(table => $"{table.Name}: {table.Count:N0}"))),
                StringComparer.Ordinal);

        var enriched = identities
            .Select(identity =>
            {
                // An identity with no member ID or no activity in the window gets the default
                // tuple: Count 0 and a null breakdown.
                var scoreRecord = identity.MemberId is not null && usageByMember.TryGetValue(identity.MemberId, out var value)
                    ? value
                    : default;

                // Zero changes map to a null timestamp instead of the tuple's default value.
                return identity with
                {
                    RecordedChangesLast30Days = scoreRecord.Count,
                    LastRecordedChangeAtUtc = scoreRecord.Count == 0 ? null : scoreRecord.LastUsageAt,
                    RecordedChangeBreakdown = activityAvailable
                        ? scoreRecord.Count == 0 ? "No recorded changes" : scoreRecord.Breakdown ?? "No recorded changes"
                        : "Recorded activity unavailable",
                    IsRecordedActivityAvailable = activityAvailable
                };
            })
            .OrderByDescending(LastUsageAtUtc)
            .ThenBy(identity => identity.AccountName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // An identity counts as active if it has any change in the window or a parseable sign-in
        // at or after the cutoff; a missing or unparseable sign-in counts as never signed in.
        var cutoffTime = nowUtc.ToUniversalTime().AddDays(-30);
        var active = enriched.Count(identity => identity.RecordedChangesLast30Days > 0
            || (TryParseUtc(identity.LastSignInAtUtc, out var signIn) && signIn >= cutoffTime));
        var neverSignedIn = enriched.Count(identity => !TryParseUtc(identity.LastSignInAtUtc, out _));

        // The recorded-change total is the filtered count, while the sampled count is the full
        // list passed in before filtering.
        return new AdminUserUsageReport(
            enriched,
            active,
            scoped.Count,
            neverSignedIn,
            activity.Count,
            activity.Count >= MaximumActivitySample,
            activityAvailable);
    }

    /// <summary>
    /// Sort key is the later of the last change and the last sign-in; a missing value becomes
    /// DateTimeOffset.MinValue, so identities with neither sort last, ordered by account name.
    /// </summary>
    private static DateTimeOffset LastUsageAtUtc(FirebaseIdentityAuditItem identity)
    {
        var recordedChange = identity.LastRecordedChangeAtUtc is > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(identity.LastRecordedChangeAtUtc.Value)
            : DateTimeOffset.MinValue;
        var signIn = TryParseUtc(identity.LastSignInAtUtc, out var parsed) ? parsed : DateTimeOffset.MinValue;
        return recordedChange > signIn ? recordedChange : signIn;
    }

    /// <summary>
    /// Null or unparseable text returns false.
    /// </summary>
    private static bool TryParseUtc(string? value, out DateTimeOffset timestamp)
        => DateTimeOffset.TryParse(value, out timestamp);
}

public sealed record AdminUserUsageReport(
    IReadOnlyList<FirebaseIdentityAuditItem> Users,
    int ActiveUsersLast30Days,
    int RecordedChangesLast30Days,
    int NeverSignedInUsers,
    int SampledActivityCount,
    bool IsActivitySampleLimited,
    bool IsActivityAvailable);
