/*
 * Builds the member list's columns from a fixed default catalog merged with a saved order and
 * visibility, which is stored as JSON in MAUI Preferences under a key for each member, or for the
 * device when there is no member id. Load reads the stored string and FromJson takes one directly;
 * both apply the same merge and fall back to the defaults when anything throws. ToJson and Save
 * write only each column's key and visibility, so labels, property names and width weights always
 * come from Defaults. The two records at the end pair an enum value with a display label.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CharitySync.Data.Entities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CharitySync.ViewModels;

public static class MemberListColumnCatalog
{
    private const string PreferencePrefix = "people.list.columns.v1";

    /// <summary>
    /// A new array is built on each call, and its order is the default display order. The fourth
    /// argument is the column's relative width weight and the fifth is whether it is visible by
    /// default.
    /// </summary>
    public static IReadOnlyList<MemberListColumnOption> Defaults() =>
        new[]
        {
            new MemberListColumnOption("firstName", "First name", nameof(MembersPrimaryInformationViewEntity.FirstName), 1, true),
            new MemberListColumnOption("lastName", "Last name", nameof(MembersPrimaryInformationViewEntity.LastName), 1, true),
            new MemberListColumnOption("household", "Household", nameof(MembersPrimaryInformationViewEntity.HouseholdName), 1.25, true),
            new MemberListColumnOption("email", "Email address", nameof(MembersPrimaryInformationViewEntity.EmailAddress), 1.55, true),
            new MemberListColumnOption("fullAddress", "Full address", nameof(MembersPrimaryInformationViewEntity.FullAddress), 1.7, true),
            new MemberListColumnOption("address1", "Address line 1", nameof(MembersPrimaryInformationViewEntity.Address1), 1.4, false),
            new MemberListColumnOption("address2", "Address line 2", nameof(MembersPrimaryInformationViewEntity.Address2), 1.2, false),
            new MemberListColumnOption("city", "City", nameof(MembersPrimaryInformationViewEntity.City), 1, false),
            new MemberListColumnOption("state", "State", nameof(MembersPrimaryInformationViewEntity.State), 0.65, false),
            new MemberListColumnOption("zip", "ZIP code", nameof(MembersPrimaryInformationViewEntity.Zip), 0.75, false),
            new MemberListColumnOption("phone", "Phone number", nameof(MembersPrimaryInformationViewEntity.PhoneNumber), 1.15, true),
            new MemberListColumnOption("phoneType", "Phone type", nameof(MembersPrimaryInformationViewEntity.TypeOfPhone), 0.85, true),
            new MemberListColumnOption("carrier", "Phone carrier", nameof(MembersPrimaryInformationViewEntity.CellCarrier), 1, true),
            new MemberListColumnOption("membership", "Membership definition", nameof(MembersPrimaryInformationViewEntity.MembershipDefinitionName), 1.15, true),
            new MemberListColumnOption("notify", "Send notification", nameof(MembersPrimaryInformationViewEntity.SendNotification), 0.9, true)
        };

    public static ObservableCollection<MemberListColumnOption> Load(string? memberId)
    {
        var defaults = Defaults();
        // For example, memberId " 42 " gives "people.list.columns.v1.42", while a null or blank id
        // gives "people.list.columns.v1.device".
        var key = PreferenceKey(memberId);
        try
        {
            var json = Microsoft.Maui.Storage.Preferences.Default.Get(key, string.Empty);
            // A missing preference comes back as the empty-string default, so the catalog is used
            // unchanged.
            if (string.IsNullOrWhiteSpace(json))
            {
                return new ObservableCollection<MemberListColumnOption>(defaults);
            }

            // The JSON literal null deserializes to null, which becomes an empty list, so every
            // default is appended below.
            var saved = JsonSerializer.Deserialize<List<SavedColumn>>(json) ?? [];
            // Matching ignores case, so a saved "FirstName" matches "firstName", and the rebuilt
            // column keeps the catalog's casing.
            var byKey = defaults.ToDictionary(column => column.Key, StringComparer.OrdinalIgnoreCase);
            var columns = new List<MemberListColumnOption>();
            foreach (var item in saved)
            {
                // Removing each matched key drops both unknown keys and any later duplicate of a
                // key already placed.
                if (!byKey.Remove(item.Key, out var definition))
                {
                    continue;
                }

                columns.Add(new MemberListColumnOption(definition.Key, definition.Label, definition.PropertyName, definition.WidthWeight, item.IsVisible));
            }

            // Defaults the saved list did not mention are appended in catalog order. For example,
            // saved [email, firstName] yields email, firstName, lastName, household and so on.
            columns.AddRange(defaults.Where(column => byKey.ContainsKey(column.Key)));
            // If the saved data hid every column, the first column in merged order is shown again.
            EnsureVisibleColumn(columns);
            return new ObservableCollection<MemberListColumnOption>(columns);
        }
        catch
        {
            return new ObservableCollection<MemberListColumnOption>(defaults);
        }
    }

    /// <summary>
    /// Runs the same merge as Load on a supplied string and does not touch Preferences.
    /// </summary>
    public static ObservableCollection<MemberListColumnOption> FromJson(string? json)
    {
        var defaults = Defaults();
        if (string.IsNullOrWhiteSpace(json))
        {
            return new ObservableCollection<MemberListColumnOption>(defaults);
        }

        try
        {
            var saved = JsonSerializer.Deserialize<List<SavedColumn>>(json) ?? [];
            var byKey = defaults.ToDictionary(column => column.Key, StringComparer.OrdinalIgnoreCase);
            var columns = new List<MemberListColumnOption>();
            foreach (var item in saved)
            {
                if (byKey.Remove(item.Key, out var definition))
                {
                    columns.Add(new MemberListColumnOption(definition.Key, definition.Label, definition.PropertyName, definition.WidthWeight, item.IsVisible));
                }
            }

            columns.AddRange(defaults.Where(column => byKey.ContainsKey(column.Key)));
            EnsureVisibleColumn(columns);
            return new ObservableCollection<MemberListColumnOption>(columns);
        }
        catch
        {
            return new ObservableCollection<MemberListColumnOption>(defaults);
        }
    }

    /// <summary>
    /// Keeps the given column order, so saving and then loading restores that order.
    /// </summary>
    public static string ToJson(IEnumerable<MemberListColumnOption> columns) =>
        JsonSerializer.Serialize(columns.Select(column => new SavedColumn(column.Key, column.IsVisible)).ToList());

    public static void Save(string? memberId, IEnumerable<MemberListColumnOption> columns) =>
        Microsoft.Maui.Storage.Preferences.Default.Set(PreferenceKey(memberId), ToJson(columns));

    /// <summary>
    /// Once the key is removed, the next Load for that id returns the defaults.
    /// </summary>
    public static void Reset(string? memberId) =>
        Microsoft.Maui.Storage.Preferences.Default.Remove(PreferenceKey(memberId));

    private static string PreferenceKey(string? memberId) =>
        $"{PreferencePrefix}.{(string.IsNullOrWhiteSpace(memberId) ? "device" : memberId.Trim())}";

    /// <summary>
    /// Sets IsVisible on the existing first column object rather than replacing it, and does
    /// nothing when the list is empty.
    /// </summary>
    private static void EnsureVisibleColumn(IList<MemberListColumnOption> columns)
    {
        if (columns.Count > 0 && columns.All(column => !column.IsVisible))
        {
            columns[0].IsVisible = true;
        }
    }

    /// <summary>
    /// Serialized shape of one stored entry, with the properties Key and IsVisible.
    /// </summary>
    private sealed record SavedColumn(string Key, bool IsVisible);
}

public sealed record HouseholdRelationshipChoice(HouseholdRelationshipType Value, string Label);
public sealed record HouseholdGivingAccessChoice(HouseholdGivingAccessLevel Value, string Label);
