/*
 * Loads and edits an organization's reference data. It offers a full load, a financial repair that
 * reports a bool, and generic add, update and remove. It also has dedicated saves for financial
 * defaults, a fund's income type default and the people list columns JSON.
 */
using CharitySync.Data.Entities;

namespace CharitySync.Services;

public interface IOrganizationReferenceDataService
{
    Task<OrganizationReferenceData> LoadAsync(string organizationId, CancellationToken cancellationToken = default);

    Task<bool> RepairFinancialReferenceDataAsync(string organizationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The generic methods accept any class entity, so the caller chooses the entity type. The
    /// organization id is optional here.
    /// </summary>
    Task AddAsync<T>(T entity,
        string? organizationId = null,
        CancellationToken cancellationToken = default)
        where T : class;

    Task UpdateAsync<T>(T entity,
        string? organizationId = null,
        CancellationToken cancellationToken = default)
        where T : class;

    Task RemoveAsync<T>(T entity,
        string? organizationId = null,
        CancellationToken cancellationToken = default)
        where T : class;

    Task SaveFinancialDefaultsAsync(OrganizationFinancialDefaultsEntity defaults,
        CancellationToken cancellationToken = default);

    Task SaveFundIncomeTypeDefaultAsync(string organizationId,
        string fundId,
        string incomeTypeId,
        CancellationToken cancellationToken = default);

    Task SavePeopleListColumnsAsync(string organizationId,
        string? columnsJson,
        CancellationToken cancellationToken = default);
}
