namespace CharitySync.Services;

/// <summary>
/// Account setup session: signs an email account in (or registers one) without opening an
/// organization, and reads that account's plans and licences.
/// </summary>
public interface IAccountOnboardingService
{
    AccountOnboardingContext? Current { get; }

    bool OwnsSession(string uid, long revision);

    bool SignOutIfOwned(string uid, long revision);

    Task<AccountOnboardingContext> SignInAsync(string email, string password, CancellationToken cancellationToken = default);

    Task<AccountOnboardingContext> RefreshAsync(CancellationToken cancellationToken = default);

    Task<AccountOnboardingRegistrationResult> RegisterAsync(string email, string password, CancellationToken cancellationToken = default);

    void SignOut();
}

public sealed record AccountOnboardingRegistrationResult(bool Success, string Message);
