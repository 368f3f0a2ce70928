/*
 * Works like the records listing, but each page read also takes a review source. Paging uses its
 * own cursor type, which defaults to null.
 */
namespace CharitySync.Services;

public interface IOrganizationSyncReviewService
{
    Task<IReadOnlyList<OrganizationRecordTable>> GetTablesAsync(
        string organizationId,
        CancellationToken token = default);

    Task<OrganizationSyncReviewPage> ReadPageAsync(
        string organizationId,
        string tableName,
        OrganizationSyncReviewSource source,
        OrganizationSyncReviewCursor? after = null,
        CancellationToken token = default);
}
