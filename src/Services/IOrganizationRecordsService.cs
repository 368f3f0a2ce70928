/*
 * Lists an organization's record tables and reads one table page by page. Each read passes an
 * optional cursor as after, which defaults to null.
 */
using System.Collections.Generic;

namespace CharitySync.Services;

public interface IOrganizationRecordsService
{
    Task<IReadOnlyList<OrganizationRecordTable>> GetTablesAsync(
        string organizationId,
        CancellationToken token = default);

    Task<OrganizationRecordsPage> ReadPageAsync(
        string organizationId,
        string tableName,
        OrganizationRecordCursor? after = null,
        CancellationToken token = default);
}
