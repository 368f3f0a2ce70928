namespace CharitySync.Services;

/// <summary>
/// Presents a provider checkout on the current platform. The caller must
/// only pass a Url already verified through Stripe through Firebase.
/// </summary>
public interface IPaidCheckoutLauncher
{
    /// <summary>
    /// Opens a checkout URL on the platform.
    /// </summary>
    Task OpenAsync(string url, CancellationToken cancellationToken = default);
}
