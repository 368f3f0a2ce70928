/*
 * Holds the contents of a seed pack as plain data classes that use System.Text.Json types: generic
 * table rows plus typed lists of groups, recurring events and initial logins. Every collection
 * starts empty rather than null, and the classes hold no behaviour of their own.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CharitySync.Services;

public sealed class SeedPack
{
    public int SchemaVersion { get; init; }
    public string Id { get; init; } = string.Empty;
    public string DisplayName { get; init; }
    public string Description { get; init; }
    /// <summary>
    /// Table names are looked up ignoring case, and each row keeps its column values as raw
    /// JsonElement, so whoever reads a row decides how to convert each value.
    /// </summary>
    public Dictionary<string, List<Dictionary<string, JsonElement>>> Tables { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);
    public List<GroupSeed> Groups { get; init; } = new();
    public List<RecurringEventSeed> RecurringEvents { get; init; } = new();
    public List<InitialLoginSeed> InitialLogins { get; init; } = new();
}

public sealed class InitialLoginSeed
{
    public string Email { get; init; } = string.Empty;
    public string TemporaryPassword { get; init; } = string.Empty;
}

public sealed class RecurringEventSeed
{
    public string Organization { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Unless a pack overrides them, an event is all-day and lasts 1440 minutes (one day), with a
    /// window of 2 years before and 5 after.
    /// </summary>
    public bool IsAllDay { get; init; } = true;
    public int DurationMinutes { get; init; } = 1440;
    public int YearsBefore { get; init; } = 2;
    public int YearsAfter { get; init; } = 5;
    public EventDateRule Date { get; init; } = new();
    public string Notes { get; init; }
    public string Summary { get; init; }
}

public sealed class EventDateRule
{
    public string Type { get; init; } = string.Empty;
    /// <summary>
    /// Month, Day and Nth are nullable so a rule can leave unset whichever parts its Type does not
    /// use.
    /// </summary>
    public int? Month { get; init; }
    public int? Day { get; init; }
    public string DayOfWeek { get; init; }
    public int? Nth { get; init; }
    public int OffsetDays { get; init; }
}

public sealed class GroupSeed
{
    public string Organization { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; }
    public string Address1 { get; init; }
    public string Address2 { get; init; }
    public string City { get; init; }
    public string State { get; init; }
    public string Zip { get; init; }
    public List<string> PhoneNumbers { get; init; } = new();
    public List<string> MembershipDefinitions { get; init; } = new();
}
