/*
 * Reads a Realtime Database event stream line by line for one organisation's notification path, or
 * the global one, and runs an incremental sync of the active organisation for each put or patch
 * whose data is not null. It returns at once when streaming is off or no token is available.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CharitySync.Services;

/// <summary>
/// When SignalStreamingEnabled is on, listens to the organisation's sync notification
/// (sync/v3/notifications/organizations/{id}, or the global one without an organisation) and
/// synchronizes the active organisation each time the server announces a change.
/// </summary>
public sealed class FirebaseSyncSignalStreamService(
    IFirebaseSignalStreamTransport transport,
    IFirebaseIdTokenProvider tokenProvider,
    IFirebaseIncrementalSyncService incrementalSync,
    IOptions<FirebaseSyncOptions> options,
    ILogger<FirebaseSyncSignalStreamService> logger) : IFirebaseSyncSignalStreamService
{
    public async Task ListenAsync(string? organizationId, CancellationToken cancellationToken)
    {
        var settings = options.Value;
        // If any of these is off or blank, the call ends before a token is requested.
        if (!settings.Enabled || !settings.SignalStreamingEnabled || string.IsNullOrWhiteSpace(settings.BaseUrl))
            return;
        var token = await tokenProvider.GetIdTokenAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(token))
            return;
        var path = string.IsNullOrWhiteSpace(organizationId)
            ? "sync/v3/notifications/global"
            : "sync/v3/notifications/organizations/" + Uri.EscapeDataString(organizationId);
        // A trailing slash on the base URL is dropped so the path joins with exactly one slash.
        var uri = new Uri($"{settings.BaseUrl.TrimEnd('/')}/{path}.json?auth={Uri.EscapeDataString(token)}");
        using var response = await transport.OpenAsync(uri, cancellationToken).ConfigureAwait(false);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var reader = new StreamReader(stream);
        string? eventName = null;
        while (!cancellationToken.IsCancellationRequested
               && await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
        {
            if (line.StartsWith("event:", StringComparison.Ordinal))
            {
                // "event: put" yields "put". The name applies to every later data line until
                // another event line replaces it.
                eventName = line[6..].Trim();
                continue;
            }
            // The first "put" carries the current value; every later put or patch is a change.
            if (line.StartsWith("data:", StringComparison.Ordinal) && eventName is "put" or "patch"
                && line[5..].Trim() != "null")
            {
                logger.LogInformation("Firebase announced a {Event} for {Path}; synchronizing.", eventName, path);
                // The sync is awaited inline, so no further line is read until it finishes. An
                // exception from it ends the listen.
                await incrementalSync.SynchronizeActiveOrganizationAsync(includeGlobal: true, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
