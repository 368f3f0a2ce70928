namespace CharitySync.Services;

/// <summary>
/// Adds the Firebase App Check token to each outgoing request when the provider has one; without a
/// token the request goes out unchanged.
/// </summary>
public sealed class FirebaseAppCheckHandler : DelegatingHandler
{
    private readonly IFirebaseAppCheckTokenProvider _tokenProvider;

    public FirebaseAppCheckHandler(IFirebaseAppCheckTokenProvider tokenProvider, HttpMessageHandler innerHandler)
        : base(innerHandler)
    {
        _tokenProvider = tokenProvider;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var token = await _tokenProvider.GetTokenAsync(cancellationToken);
        if (!string.IsNullOrWhiteSpace(token))
            request.Headers.TryAddWithoutValidation("X-Firebase-AppCheck", token);

        return await base.SendAsync(request, cancellationToken);
    }
}
