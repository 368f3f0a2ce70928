/*
 * Administers daily sync usage. It loads an overall report and loads request details for one uid.
 * It also sets that uid's daily request limit (int) and response byte limit (long), together with
 * a useDefault flag.
 */
namespace CharitySync.Services;

public interface IFirebaseSyncUsageAdministrationService
{
    Task<FirebaseSyncUsageReport> LoadAsync(
        CancellationToken cancellationToken = default);

    Task<FirebaseSyncUsageRequestDetails> LoadDetailsAsync(
        string uid,
        CancellationToken cancellationToken = default);

    Task SetLimitAsync(
        string uid,
        int dailyRequestLimit,
        long dailyResponseByteLimit,
        bool useDefault,
        CancellationToken cancellationToken = default);
}
