/*
 * Account data operations: export the account's data as a string, and request deletion, which
 * returns a result.
 */
namespace CharitySync.Services;

public interface IAccountDataService
{
    Task<string> ExportAsync(CancellationToken cancellationToken = default);
    Task<AccountDeletionRequestResult> RequestDeletionAsync(CancellationToken cancellationToken = default);
}
