/*
 * Builds a choice list of income types by dropping deleted entries and merging entries whose
 * organization and trimmed, case-insensitive name match. Each group keeps the currently selected
 * entry if it is present. Unnamed entries group by their own id, so they are never merged.
 */
using CharitySync.Data.Entities;

namespace CharitySync.Services;

public static class IncomeTypeChoices
{
    public static List<IncomeTypeEntity> Build(IEnumerable<IncomeTypeEntity> types, IncomeTypeEntity selected)
    {
        return (types ?? [])
            .Where(type => !type.IsDeleted)
            .GroupBy(type => (type.OrganizationId, string.IsNullOrWhiteSpace(type.Name)
                ? type.IncomeTypeId
                : type.Name.Trim().ToUpperInvariant()))
            .Select(group => group.FirstOrDefault(type => type.IncomeTypeId == selected?.IncomeTypeId)
                ?? group.OrderBy(type => type.IncomeTypeId, StringComparer.Ordinal).First())
            .OrderBy(type => type.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(type => type.OrganizationId, StringComparer.Ordinal)
            .ThenBy(type => type.IncomeTypeId, StringComparer.Ordinal)
            .ToList();
    }
}
