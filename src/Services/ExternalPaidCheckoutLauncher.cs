namespace CharitySync.Services;

/// <summary>
/// Opens a verified checkout address in the platform's own browser, outside the app, so payment
/// details are never entered into the app.
/// </summary>
public sealed class ExternalPaidCheckoutLauncher : IPaidCheckoutLauncher
{
    public async Task OpenAsync(string url, CancellationToken cancellationToken = default)
    {
        if (!PaidOrganizationSetupGateway.HostedUrl(url))
            throw new InvalidOperationException("This checkout address could not be verified. Check payment status instead.");
        cancellationToken.ThrowIfCancellationRequested();
        if (!await Browser.Default.OpenAsync(new Uri(url), BrowserLaunchMode.External).ConfigureAwait(false))
            throw new InvalidOperationException("The browser could not be opened. Check payment status after completing checkout another way.");
    }
}
