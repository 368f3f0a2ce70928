namespace CharitySync.Services;

/// <summary>
/// The provider used where no platform attestation is set up: it never has a token, and its
/// status says so (the health check reads it as "not enforced").
/// </summary>
public sealed class UnavailableFirebaseAppCheckTokenProvider : IFirebaseAppCheckTokenProvider
{
    public string Status => "App Check unavailable: no attestation provider is configured on this device.";

    public ValueTask<string?> GetTokenAsync(CancellationToken cancellationToken = default) =>
        ValueTask.FromResult<string?>(null);
}
