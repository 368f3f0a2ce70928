/*
 * Supplies the onboarding context for the current account, with cancellation support.
 */
namespace CharitySync.Services;

public interface IAccountOnboardingGateway
{
    Task<AccountOnboardingContext> GetContextAsync(CancellationToken cancellationToken = default);
}
