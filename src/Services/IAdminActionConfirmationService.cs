namespace CharitySync.Services;

/// <summary>
/// A deliberate, modal confirmation boundary for an explicitly requested server-side administrative action.
/// It does not submit the action; callers retain ownership of cancellation and the completion report.
/// </summary>
public sealed record AdminActionConfirmation(string Password);

/// <summary>
/// Asks for confirmation of a destructive action by typing the required phrase.
/// </summary>
public interface IAdminActionConfirmationService
{
    Task<AdminActionConfirmation> RequestAsync(string title, string warning, string requiredPhrase, string confirmButtonText = "Confirm destructive action", CancellationToken cancellationToken = default);
}
