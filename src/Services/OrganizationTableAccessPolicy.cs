/*
 * Maps each business table to the views listed for it in an embedded JSON catalog, loaded once on
 * first use of the class, and turns a user's per-view levels into one level for a table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using CharitySync.Data.Entities;

namespace CharitySync.Services;

public static class OrganizationTableAccessPolicy
{
    private static readonly IReadOnlyDictionary<string, string[]> Sources = Load();

    public static IReadOnlyList<string> KnownTableNames { get; } = Array.AsReadOnly(Sources.Keys.Order(System.StringComparer.Ordinal).ToArray());
    public static bool IsKnown(string tableName) => Sources.ContainsKey(tableName);

    public static ViewAccessLevel LocalAccess(string tableName, IReadOnlyDictionary<string, ViewAccessLevel> views)
    {
        if (!Sources.TryGetValue(tableName, out var required)) return ViewAccessLevel.None;
        // Takes the highest level among the table's views; views absent from the map, or a table
        // with no views, give the enum's default value.
        var result = required.Select(view => views.GetValueOrDefault(view)).DefaultIfEmpty().Max();
        if (views.GetValueOrDefault("AdminDataExplorerView") >= ViewAccessLevel.Read && result < ViewAccessLevel.Read)
            result = ViewAccessLevel.Read;
        if (tableName == "Funds" && views.GetValueOrDefault("BankAccountView") >= ViewAccessLevel.Read && result < ViewAccessLevel.Read)
            result = ViewAccessLevel.Read;
        // Runs last, so these two tables are capped at Read whatever their views grant.
        if ((tableName == "PhoneCarriers" || tableName == "TypesOfPhoneLines") && result > ViewAccessLevel.Read)
            result = ViewAccessLevel.Read;
        return result;
    }

    /// <summary>
    /// Called from the static initializer, so a missing or null catalog throws
    /// TypeInitializationException on first use.
    /// </summary>
    private static Dictionary<string, string[]> Load()
    {
        using var stream = typeof(OrganizationTableAccessPolicy).Assembly
            .GetManifestResourceStream("CharitySync.Security.TableProjections.json")
            ?? throw new InvalidOperationException("The business table permission catalog is unavailable.");
        return JsonSerializer.Deserialize<Dictionary<string, string[]>>(stream)
            ?? throw new InvalidOperationException("The business table permission catalog is invalid.");
    }
}
