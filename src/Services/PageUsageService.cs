/*
 * Keeps per-member navigation data in app preferences: the last route, visit counts for a fixed
 * set of primary pages, the last organization and the startup destination. Each member has one
 * JSON snapshot under a key built from a hash of the trimmed member id. Every write reads the
 * snapshot, changes one field and writes it back while holding a lock, so calls on the same
 * instance cannot overwrite each other's changes. Missing or unreadable snapshots read as empty,
 * so getters fall back to defaults instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace CharitySync.Services;

public sealed class PageUsageService : IPageUsageService
{
    private const string PreferencePrefix = "navigation.usage.v1.";
    private static readonly HashSet<string> PrimaryRoutes = new(StringComparer.OrdinalIgnoreCase)
    {
        "MemberView", "MessagingView", "IncomeView", "BudgetView", "ExpensesView", "BankAccountView",
        "FinancialReportsView", "AttendanceView", "MinutesPage", "TrainingView", "EventsCalendarView",
        "BylawsPage", "MaintenanceView", "AdminDataExplorerView", "OrganizationAccessView"
    };

    private readonly IPreferences _preferences;
    private readonly object _gate = new();

    public PageUsageService(IPreferences preferences) { _preferences = preferences; }

    public void RecordVisit(string memberId, string route)
    {
        // Only LandingPage and the primary routes are recorded; a blank member id is ignored.
        if (string.IsNullOrWhiteSpace(memberId) || !IsRestorableRoute(route)) return;
        lock (_gate)
        {
            var key = BuildPreferenceKey(memberId);
            var snapshot = ReadSnapshot(key);
            snapshot.LastRoute = route;
            // LandingPage becomes the last route but is never counted.
            if (IsPrimaryRoute(route))
            {
                snapshot.Counts.TryGetValue(route, out var count);
                // Stops at int.MaxValue instead of overflowing; a route seen twice before goes
                // from 2 to 3.
                snapshot.Counts[route] = count == int.MaxValue ? count : count + 1;
            }
            _preferences.Set(key, JsonSerializer.Serialize(snapshot));
        }
    }

    public IReadOnlyList<string> GetMostUsedRoutes(string memberId, int maximumCount)
    {
        if (string.IsNullOrWhiteSpace(memberId) || maximumCount <= 0) return Array.Empty<string>();
        lock (_gate) return RankRoutes(ReadSnapshot(BuildPreferenceKey(memberId)).Counts, maximumCount);
    }

    public string? GetLastRoute(string memberId)
    {
        if (string.IsNullOrWhiteSpace(memberId)) return null;
        lock (_gate)
        {
            var route = ReadSnapshot(BuildPreferenceKey(memberId)).LastRoute;
            return IsRestorableRoute(route) ? route : null;
        }
    }

    public void SetLastOrganization(string memberId, string organizationId, string? organizationName = null)
    {
        if (string.IsNullOrWhiteSpace(memberId) || string.IsNullOrWhiteSpace(organizationId)) return;
        lock (_gate)
        {
            var key = BuildPreferenceKey(memberId);
            var snapshot = ReadSnapshot(key);
            snapshot.LastOrganizationId = organizationId;
            // A blank name keeps the previously stored name.
            if (!string.IsNullOrWhiteSpace(organizationName))
                snapshot.LastOrganizationName = organizationName.Trim();
            _preferences.Set(key, JsonSerializer.Serialize(snapshot));
        }
    }

    public string? GetLastOrganization(string memberId)
    {
        if (string.IsNullOrWhiteSpace(memberId)) return null;
        lock (_gate) return ReadSnapshot(BuildPreferenceKey(memberId)).LastOrganizationId;
    }

    public string? GetLastOrganizationName(string memberId)
    {
        if (string.IsNullOrWhiteSpace(memberId)) return null;
        lock (_gate) return ReadSnapshot(BuildPreferenceKey(memberId)).LastOrganizationName;
    }

    public AppStartupDestination GetStartupDestination(string memberId)
    {
        // A blank id gives Dashboard, but a member with no stored snapshot gets the enum's default
        // value.
        if (string.IsNullOrWhiteSpace(memberId)) return AppStartupDestination.Dashboard;
        lock (_gate) return ReadSnapshot(BuildPreferenceKey(memberId)).StartupDestination;
    }

    public void SetStartupDestination(string memberId, AppStartupDestination destination)
    {
        if (string.IsNullOrWhiteSpace(memberId)) return;
        lock (_gate)
        {
            var key = BuildPreferenceKey(memberId);
            var snapshot = ReadSnapshot(key);
            snapshot.StartupDestination = destination;
            _preferences.Set(key, JsonSerializer.Serialize(snapshot));
        }
    }

    public bool IsRestorableRoute(string? route) =>
        string.Equals(route, "LandingPage", StringComparison.OrdinalIgnoreCase) || IsPrimaryRoute(route);

    internal static bool IsPrimaryRoute(string? route) =>
        !string.IsNullOrWhiteSpace(route) && PrimaryRoutes.Contains(route);

    /// <summary>
    /// Example: counts MemberView 7, IncomeView 5, BudgetView 5, LandingPage 9 with a maximum of 2
    /// give MemberView then BudgetView; LandingPage is dropped as not primary and the tie is broken
    /// by name.
    /// </summary>
    internal static IReadOnlyList<string> RankRoutes(IReadOnlyDictionary<string, int> counts, int maximumCount)
    {
        return counts
            .Where(pair => pair.Value > 0 && IsPrimaryRoute(pair.Key))
            .OrderByDescending(pair => pair.Value)
            .ThenBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(0, maximumCount))
            .Select(pair => pair.Key)
            .ToArray();
    }

    private UsageSnapshot ReadSnapshot(string key)
    {
        try
        {
            var raw = _preferences.Get(key, string.Empty);
            var snapshot = string.IsNullOrWhiteSpace(raw) ? null : JsonSerializer.Deserialize<UsageSnapshot>(raw);
            if (snapshot is not null)
            {
                // The deserializer builds a case-sensitive dictionary, so counts are copied into a
                // case-insensitive one; keys differing only in case, or null Counts, throw here
                // and reset the snapshot to empty.
                snapshot.Counts = new Dictionary<string, int>(snapshot.Counts, StringComparer.OrdinalIgnoreCase);
                return snapshot;
            }
        }
        catch { }
        return new UsageSnapshot();
    }

    private static string BuildPreferenceKey(string memberId)
    {
        // Only the first 12 bytes of the SHA-256 digest are kept, giving 24 hex characters; ids
        // differing only by surrounding whitespace share a key.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(memberId.Trim()));
        return PreferencePrefix + Convert.ToHexString(digest.AsSpan(0, 12));
    }

    /// <summary>
    /// Property names are the stored JSON keys, so renaming one makes existing saved values read
    /// back as defaults.
    /// </summary>
    private sealed class UsageSnapshot
    {
        public string? LastRoute { get; set; }
        public string? LastOrganizationId { get; set; }
        public string? LastOrganizationName { get; set; }
        public AppStartupDestination StartupDestination { get; set; }
        public Dictionary<string, int> Counts { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
