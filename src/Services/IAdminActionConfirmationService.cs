namespace CharitySync.Services;

/// <summary>
/// Asks for confirmation of a destructive action by typing the required phrase.
/// </summary>
public interface IAdminActionConfirmationService
{
    Task<AdminActionConfirmation> RequestAsync(string title, string warning, string requiredPhrase, string confirmButtonText = "Confirm destructive action", CancellationToken cancellationToken = default);
}
