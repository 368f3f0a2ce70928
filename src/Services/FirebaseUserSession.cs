/*
 * Keeps one email/password user session against the identity toolkit and secure token REST
 * endpoints. The refresh token, user id and email are persisted in a credential store, and the ID
 * token is cached in memory with an expiry. Each sign-in, enrollment and sign-out bumps a revision
 * counter and clears the in-memory state. Each async operation captures the revision and re-checks
 * it after every await through RequireRevision, so work started under an older revision ends in
 * OperationCanceledException instead of writing state. _sessionGate guards the in-memory fields,
 * _tokenLock lets one token refresh run at a time, and _credentialMutation serialises reads and
 * writes of the credential store.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CharitySync.Services;

public sealed class FirebaseUserSession : IFirebaseUserSession, IFirebaseIdTokenProvider
{
    /// <summary>
    /// These three keys hold the persisted session in the credential store; all three are written
    /// together and removed together.
    /// </summary>
    const string RefreshTokenKey = "FirebaseUserRefreshToken";
    const string UserIdKey = "FirebaseUserId";
    const string EmailKey = "FirebaseUserEmail";

    readonly HttpClient _httpClient;
    readonly FirebaseSyncOptions _options;
    readonly IFirebaseCredentialStore _credentials;
    readonly ILogger<FirebaseUserSession> _logger;
    /// <summary>
    /// Incremented only inside _sessionGate and read through SessionRevision; each new value
    /// supersedes every operation that captured an earlier one.
    /// </summary>
    long _sessionRevision;
    /// <summary>
    /// Revision of a sign-in whose new credentials are not yet saved, or -1. While it matches the
    /// current revision, the stored credentials still belong to the previous user.
    /// </summary>
    long _pendingSignInRevision = -1;
    /// <summary>
    /// Cached ID token and its local expiry; both are set together by SetToken and cleared together
    /// by ClearInMemorySession.
    /// </summary>
    string? _idToken;
    DateTimeOffset _expiresUtc;
    readonly SemaphoreSlim _tokenLock = new(1, 1);
    readonly SemaphoreSlim _credentialMutation = new(1, 1);
    readonly object _sessionGate = new();

    public FirebaseUserSession(
        HttpClient httpClient,
        IOptions<FirebaseSyncOptions> options,
        IFirebaseCredentialStore credentials,
        ILogger<FirebaseUserSession> logger)
    {
        _httpClient = httpClient;
        _options = options.Value;
        _credentials = credentials;
        _logger = logger;
    }

    public string? UserId { get; private set; }
    public string? Email { get; private set; }
    /// <summary>
    /// Interlocked.Read keeps the 64-bit read from tearing on 32-bit platforms, because the counter
    /// is written under a lock that this getter does not take.
    /// </summary>
    public long SessionRevision => Interlocked.Read(ref _sessionRevision);

    public Task SignInAsync(
        string email,
        string password,
        CancellationToken cancellationToken = default) =>
        SignInCoreAsync(email, password, onStarted: null, cancellationToken);

    /// <summary>
    /// onStarted receives the attempt's revision before the network call, so the caller can later
    /// pass it to TrySignOut without ending a newer session.
    /// </summary>
    public Task SignInForOnboardingAsync(
        string email,
        string password,
        Action<long> onStarted,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(onStarted);
        return SignInCoreAsync(email, password, onStarted, cancellationToken);
    }

    /// <summary>
    /// Sign-in keeps the previous user's stored credentials until the new ones are saved, and marks
    /// the revision as pending so that ReadCredentialsAsync returns nothing in the meantime.
    /// </summary>
    async Task SignInCoreAsync(
        string email,
        string password,
        Action<long>? onStarted,
        CancellationToken cancellationToken)
    {
        ValidateConfiguration();
        email = (email ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
            throw new ArgumentException("Firebase email and password are required.");

        var attemptRevision = BeginIdentityAttempt(removePersisted: false, cancellationToken);
        try
        {
            onStarted?.Invoke(attemptRevision);
            // The callback runs synchronously and could itself start another attempt or sign out,
            // so the revision is checked again before the request.
            RequireRevision(attemptRevision, cancellationToken);
            var uri = IdentityToolkitUri("accounts:signInWithPassword");
            using var response = await _httpClient.PostAsJsonAsync(
                uri,
                new { email, password, returnSecureToken = true },
                cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken)
                .ConfigureAwait(false);
            // A sign-out or newer attempt made while the request was in flight makes this throw,
            // and the response is dropped.
            RequireRevision(attemptRevision, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // A rejected sign-in removes the stored credentials too, so the previous user's
                // persisted session does not survive a failed attempt.
                TrySignOut(attemptRevision);
                throw CreateAuthenticationException(response.StatusCode, body);
            }

            // A JSON null body gives a null result, and missing fields keep their empty defaults,
            // so both are caught by the whitespace checks below.
            var result = JsonSerializer.Deserialize<SignInResponse>(body);
            if (string.IsNullOrWhiteSpace(result?.IdToken) ||
                string.IsNullOrWhiteSpace(result.RefreshToken) ||
                string.IsNullOrWhiteSpace(result.LocalId))
            {
                TrySignOut(attemptRevision);
                throw new InvalidOperationException(
                    "Firebase user authentication did not return the required session tokens.");
            }

            await SaveSessionAsync(
                result.RefreshToken,
                result.LocalId,
                result.Email ?? email,
                result.IdToken,
                result.ExpiresIn,
                attemptRevision,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // An attempt that ends without saving while it still owns the revision leaves the
            // previous user's stored credentials current again, as before the attempt.
            lock (_sessionGate)
            {
                if (_pendingSignInRevision == attemptRevision) _pendingSignInRevision = -1;
            }
        }
    }

    /// <summary>
    /// The revision is captured first so that a sign-out during any later await makes this throw
    /// instead of returning the old user's token. A disabled configuration returns null before the
    /// API key is checked.
    /// </summary>
    public async Task<string?> GetIdTokenAsync(CancellationToken cancellationToken = default)
    {
        var requestRevision = SessionRevision;
        if (!_options.Enabled) return null;
        ValidateConfiguration();
        lock (_sessionGate)
        {
            RequireRevision(requestRevision, cancellationToken);
            // The cached token is used only while it has more than two minutes left; for example,
            // three minutes left returns it, while ninety seconds left falls through to a refresh.
            if (!string.IsNullOrWhiteSpace(_idToken) &&
                _expiresUtc > DateTimeOffset.UtcNow.AddMinutes(2))
                return _idToken;
        }

        await _tokenLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            lock (_sessionGate)
            {
                RequireRevision(requestRevision, cancellationToken);
                // Checked again after taking _tokenLock, so callers that queued behind a refresh
                // reuse its token instead of refreshing again.
                if (!string.IsNullOrWhiteSpace(_idToken) &&
                    _expiresUtc > DateTimeOffset.UtcNow.AddMinutes(2))
                    return _idToken;
            }

            var (refreshToken, storedUserId, storedEmail) = await ReadCredentialsAsync(
                requestRevision,
                cancellationToken).ConfigureAwait(false);
            // A null here means nothing is stored, or a sign-in for this revision is still
            // pending.
            if (string.IsNullOrWhiteSpace(refreshToken)) return null;
            lock (_sessionGate)
            {
                RequireRevision(requestRevision, cancellationToken);
                // ??= fills the identity from storage only when memory holds none, for example on
                // the first call after startup, and never overwrites a value already in memory.
                UserId ??= storedUserId;
                Email ??= storedEmail;
            }

            return await RefreshAsync(
                refreshToken,
                requestRevision,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _tokenLock.Release();
        }
    }

    public Task EnrollAsync(
        string email,
        string password,
        CancellationToken cancellationToken = default) =>
        EnrollCoreAsync(email, password, onStarted: null, cancellationToken);

    public Task EnrollForOnboardingAsync(
        string email,
        string password,
        Action<long> onStarted,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(onStarted);
        return EnrollCoreAsync(email, password, onStarted, cancellationToken);
    }

    /// <summary>
    /// Unlike sign-in, enrollment removes the stored credentials at the start, so failures below
    /// need no TrySignOut.
    /// </summary>
    async Task EnrollCoreAsync(
        string email,
        string password,
        Action<long>? onStarted,
        CancellationToken cancellationToken)
    {
        ValidateConfiguration();
        email = (email ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
            throw new ArgumentException("Firebase email and password are required.");

        var attemptRevision = BeginIdentityAttempt(removePersisted: true, cancellationToken);
        onStarted?.Invoke(attemptRevision);
        RequireRevision(attemptRevision, cancellationToken);
        var createUri = IdentityToolkitUri("accounts:signUp");
        using var response = await _httpClient.PostAsJsonAsync(
            createUri,
            new { email, password, returnSecureToken = true },
            cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken)
            .ConfigureAwait(false);
        RequireRevision(attemptRevision, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw CreateAuthenticationException(response.StatusCode, body);

        var result = JsonSerializer.Deserialize<SignInResponse>(body);
        if (string.IsNullOrWhiteSpace(result?.IdToken) ||
            string.IsNullOrWhiteSpace(result.RefreshToken) ||
            string.IsNullOrWhiteSpace(result.LocalId))
            throw new InvalidOperationException(
                "Firebase enrollment did not return the required session tokens.");

        await SaveSessionAsync(
            result.RefreshToken,
            result.LocalId,
            result.Email ?? email,
            result.IdToken,
            result.ExpiresIn,
            attemptRevision,
            cancellationToken).ConfigureAwait(false);

        // The session is already saved, so if the verification email request throws, the exception
        // propagates while the new user's session stays stored.
        RequireRevision(attemptRevision, cancellationToken);
        await SendVerificationEmailAsync(result.IdToken, cancellationToken)
            .ConfigureAwait(false);
        RequireRevision(attemptRevision, cancellationToken);
    }

    /// <summary>
    /// Signing in again with the current password both checks it and starts a new revision. The
    /// revision is captured after that sign-in, so the update and its save belong to that session
    /// alone.
    /// </summary>
    public async Task ChangePasswordAsync(
        string email,
        string currentPassword,
        string newPassword,
        CancellationToken cancellationToken = default)
    {
        await SignInAsync(email, currentPassword, cancellationToken).ConfigureAwait(false);
        var updateRevision = SessionRevision;
        var idToken = await GetIdTokenAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(idToken))
            throw new InvalidOperationException("Firebase did not establish a user session for the password change.");

        var uri = IdentityToolkitUri("accounts:update");
        using var response = await _httpClient.PostAsJsonAsync(
            uri,
            new { idToken, password = newPassword, returnSecureToken = true },
            cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken)
            .ConfigureAwait(false);
        RequireRevision(updateRevision, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // A failed update signs out the session that was opened just above for it.
            TrySignOut(updateRevision);
            throw CreateAuthenticationException(response.StatusCode, body);
        }

        var result = JsonSerializer.Deserialize<SignInResponse>(body);
        if (string.IsNullOrWhiteSpace(result?.IdToken) ||
            string.IsNullOrWhiteSpace(result.RefreshToken) ||
            string.IsNullOrWhiteSpace(result.LocalId))
        {
            TrySignOut(updateRevision);
            throw new InvalidOperationException(
                "Firebase password update did not return the required session tokens.");
        }
        await SaveSessionAsync(
            result.RefreshToken,
            result.LocalId,
            result.Email ?? email,
            result.IdToken,
            result.ExpiresIn,
            updateRevision,
            cancellationToken).ConfigureAwait(false);
    }


    /// <summary>
    /// Uses no session state or revision. When a preparation endpoint is configured, it must
    /// succeed before the reset email is requested. Its failure message carries only the numeric
    /// status.
    /// </summary>
    public async Task SendPasswordResetEmailAsync(
        string email,
        CancellationToken cancellationToken = default)
    {
        ValidateConfiguration();
        email = (email ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(email))
            throw new ArgumentException("A Firebase email address is required.", nameof(email));

        if (!string.IsNullOrWhiteSpace(_options.PasswordResetPreparationEndpoint))
        {
            using var preparation = await _httpClient.PostAsJsonAsync(
                _options.PasswordResetPreparationEndpoint,
                new { email },
                cancellationToken).ConfigureAwait(false);
            if (!preparation.IsSuccessStatusCode)
                throw new InvalidOperationException(
                    $"Firebase password recovery preparation failed with status {(int)preparation.StatusCode}.");
        }

        var uri = IdentityToolkitUri("accounts:sendOobCode");
        using var response = await _httpClient.PostAsJsonAsync(
            uri,
            new { requestType = "PASSWORD_RESET", email },
            cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken)
            .ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw CreateAuthenticationException(response.StatusCode, body);
    }

    /// <summary>
    /// Unconditional: it supersedes any in-flight operation and removes the stored credentials.
    /// </summary>
    public void SignOut() => BeginIdentityAttempt(removePersisted: true);

    /// <summary>
    /// Signs out only if nothing has replaced the given revision, so a stale operation cannot end a
    /// newer session. The nested lock in BeginIdentityAttempt is allowed because Monitor locks are
    /// reentrant.
    /// </summary>
    public bool TrySignOut(long expectedRevision)
    {
        lock (_sessionGate)
        {
            if (_sessionRevision != expectedRevision) return false;
            BeginIdentityAttempt(removePersisted: true);
            return true;
        }
    }

    // Invalidates every completion admitted by an earlier revision. Credential removal and
    // in-memory clearing must be one synchronous transition so a slower write from the
    // superseded attempt cannot resurrect its user identity after a failure or sign-out.
    long BeginIdentityAttempt(
        bool removePersisted,
        CancellationToken cancellationToken = default)
    {
        lock (_sessionGate)
        {
            // Cancellation is checked inside the lock before the increment, so a cancelled call
            // leaves the revision and the credentials untouched.
            cancellationToken.ThrowIfCancellationRequested();
            _sessionRevision++;
            ClearInMemorySession();
            if (removePersisted) RemoveCredentials();
            else _pendingSignInRevision = _sessionRevision;
            return _sessionRevision;
        }
    }

    void RemoveCredentials()
    {
        _credentials.Remove(RefreshTokenKey);
        _credentials.Remove(UserIdKey);
        _credentials.Remove(EmailKey);
    }

    /// <summary>
    /// Cancellation is checked before the revision. Being superseded is reported as
    /// OperationCanceledException, so callers handle it the same way as their own cancellation.
    /// </summary>
    void RequireRevision(long revision, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (SessionRevision != revision)
            throw new OperationCanceledException(
                "The Firebase identity operation was replaced or signed out.");
    }

    void ClearInMemorySession()
    {
        _idToken = null;
        _expiresUtc = default;
        UserId = null;
        Email = null;
    }

    /// <summary>
    /// Unlike GetIdTokenAsync, this skips the cache, always calls the refresh endpoint, and throws
    /// instead of returning null when no refresh token is stored.
    /// </summary>
    public async Task ForceRefreshAsync(CancellationToken cancellationToken = default)
    {
        var requestRevision = SessionRevision;
        await _tokenLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            RequireRevision(requestRevision, cancellationToken);
            var (refreshToken, storedUserId, storedEmail) = await ReadCredentialsAsync(
                requestRevision,
                cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(refreshToken))
                throw new InvalidOperationException("No Firebase user session is available to refresh.");
            lock (_sessionGate)
            {
                RequireRevision(requestRevision, cancellationToken);
                UserId ??= storedUserId;
                Email ??= storedEmail;
            }
            await RefreshAsync(
                refreshToken,
                requestRevision,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _tokenLock.Release();
        }
    }

    // The password is deliberately never retained. The refresh token is the only
    // durable credential.
    public async Task<bool> HasPersistedSessionAsync(
        CancellationToken cancellationToken = default)
    {
        var requestRevision = SessionRevision;
        var (refreshToken, storedUserId, storedEmail) = await ReadCredentialsAsync(
            requestRevision,
            cancellationToken).ConfigureAwait(false);
        // All three stored values must be non-blank. No server call is made, so the refresh
        // token's validity is not checked here.
        if (string.IsNullOrWhiteSpace(refreshToken) ||
            string.IsNullOrWhiteSpace(storedUserId) ||
            string.IsNullOrWhiteSpace(storedEmail)) return false;
        lock (_sessionGate)
        {
            RequireRevision(requestRevision, cancellationToken);
            UserId ??= storedUserId;
            Email ??= storedEmail;
        }
        return true;
    }

    /// <summary>
    /// The refresh token is sent form-encoded as a refresh_token grant. The revision is re-checked
    /// after the response so a superseded session is never saved.
    /// </summary>
    async Task<string?> RefreshAsync(
        string refreshToken,
        long revision,
        CancellationToken cancellationToken)
    {
        var uri = SecureTokenUri("token");
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken
        });
        using var response = await _httpClient.PostAsync(uri, content, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        RequireRevision(revision, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var refreshException = CreateAuthenticationException(response.StatusCode, body);
            // Only a 400 is treated as a rejected refresh token and clears the session, if it is
            // still current. Other failures, such as server errors, leave the stored session in
            // place for a later retry.
            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                _logger.LogWarning(
                    "Firebase user refresh token was rejected with {Code}; clearing the user session.",
                    refreshException.Code);
                TrySignOut(revision);
            }
            throw refreshException;
        }

        var result = JsonSerializer.Deserialize<RefreshResponse>(body);
        if (string.IsNullOrWhiteSpace(result?.IdToken) || string.IsNullOrWhiteSpace(result.RefreshToken))
            throw new InvalidOperationException("Firebase user token refresh did not return the required session tokens.");
        // The refreshed identity must match the user already in memory, and an email must be
        // known; otherwise nothing is saved. The returned refresh token replaces the stored one.
        var refreshedUserId = result.UserId ?? UserId;
        if (string.IsNullOrWhiteSpace(refreshedUserId) || string.IsNullOrWhiteSpace(Email) ||
            (UserId is not null && refreshedUserId != UserId))
            throw new InvalidOperationException("Firebase token refresh returned a different or incomplete identity.");
        await SaveSessionAsync(
            result.RefreshToken,
            refreshedUserId,
            Email,
            result.IdToken,
            result.ExpiresIn,
            revision,
            cancellationToken).ConfigureAwait(false);
        return result.IdToken;
    }

    /// <summary>
    /// May trigger a token refresh through GetIdTokenAsync before the email request is sent.
    /// </summary>
    public async Task SendVerificationEmailAsync(
        CancellationToken cancellationToken = default)
    {
        var idToken = await GetIdTokenAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(idToken))
            throw new InvalidOperationException("A Firebase user session is required to send a verification email.");
        await SendVerificationEmailAsync(idToken, cancellationToken).ConfigureAwait(false);
    }

    async Task SendVerificationEmailAsync(
        string idToken,
        CancellationToken cancellationToken)
    {
        var uri = IdentityToolkitUri("accounts:sendOobCode");
        using var response = await _httpClient.PostAsJsonAsync(
            uri,
            new { requestType = "VERIFY_EMAIL", idToken },
            cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw CreateAuthenticationException(response.StatusCode, body);
    }

    /// <summary>
    /// Trailing slashes on the base are trimmed so that, for example, a base ending in "/v1/" with
    /// "accounts:signUp" gives ".../v1/accounts:signUp?key=" followed by the escaped API key.
    /// </summary>
    string IdentityToolkitUri(string operation) =>
        $"{_options.IdentityToolkitBaseUrl.TrimEnd('/')}/{operation}?key={Uri.EscapeDataString(_options.ApiKey)}";

    string SecureTokenUri(string operation) =>
        $"{_options.SecureTokenBaseUrl.TrimEnd('/')}/{operation}?key={Uri.EscapeDataString(_options.ApiKey)}";

    /// <summary>
    /// Holding _credentialMutation keeps these reads from interleaving with a save. A pending
    /// sign-in for this revision yields all nulls, so the previous user's refresh token is never
    /// used under the new attempt.
    /// </summary>
    async Task<(string? RefreshToken, string? UserId, string? Email)> ReadCredentialsAsync(
        long revision,
        CancellationToken cancellationToken)
    {
        await _credentialMutation.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            RequireRevision(revision, cancellationToken);
            var refresh = await _credentials.GetAsync(RefreshTokenKey).ConfigureAwait(false);
            var userId = await _credentials.GetAsync(UserIdKey).ConfigureAwait(false);
            var email = await _credentials.GetAsync(EmailKey).ConfigureAwait(false);
            RequireRevision(revision, cancellationToken);
            lock (_sessionGate)
            {
                if (_pendingSignInRevision == revision) return (null, null, null);
            }
            return (refresh, userId, email);
        }
        finally
        {
            _credentialMutation.Release();
        }
    }

    async Task SaveSessionAsync(
        string refreshToken,
        string userId,
        string email,
        string idToken,
        string? expiresIn,
        long revision,
        CancellationToken cancellationToken)
    {
        // The semaphore wait stays outside the try, so a cancelled wait neither releases the
        // semaphore nor removes credentials.
        await _credentialMutation.WaitAsync(cancellationToken).ConfigureAwait(false);
        var writeStarted = false;
        try
        {
            // The revision is re-checked before each write. If it fails before the first write,
            // writeStarted stays false and the stored credentials are left untouched.
            RequireRevision(revision, cancellationToken);
            writeStarted = true;
            await _credentials.SetAsync(RefreshTokenKey, refreshToken).ConfigureAwait(false);
            RequireRevision(revision, cancellationToken);
            await _credentials.SetAsync(UserIdKey, userId).ConfigureAwait(false);
            RequireRevision(revision, cancellationToken);
            await _credentials.SetAsync(EmailKey, email).ConfigureAwait(false);
            // In-memory state changes only after all three writes succeed, and clearing the
            // pending marker makes the new credentials readable.
            lock (_sessionGate)
            {
                RequireRevision(revision, cancellationToken);
                _pendingSignInRevision = -1;
                UserId = userId;
                Email = email;
                SetToken(idToken, expiresIn);
            }
        }
        catch when (writeStarted)
        {
            // A partially written credential set is not a valid persisted session. Remove
            // anything this attempt may have written after it has validly won the revision.
            RemoveCredentials();
            throw;
        }
        finally
        {
            _credentialMutation.Release();
        }
    }

    /// <summary>
    /// Only the API key is required; the base URLs are used as configured.
    /// </summary>
    void ValidateConfiguration()
    {
        if (string.IsNullOrWhiteSpace(_options.ApiKey))
            throw new InvalidOperationException("FirebaseSync:ApiKey is required for user authentication.");
    }

    /// <summary>
    /// A missing or unreadable error code becomes FIREBASE_AUTHENTICATION_FAILED. Any code not
    /// listed is shown inside the generic message, and the code and status stay on the exception.
    /// </summary>
    static FirebaseAuthenticationException CreateAuthenticationException(HttpStatusCode statusCode, string responseBody)
    {
        var firebaseCode = GetFirebaseErrorCode(responseBody) ?? "FIREBASE_AUTHENTICATION_FAILED";
        var message = firebaseCode switch
        {
            "EMAIL_NOT_FOUND" or "INVALID_LOGIN_CREDENTIALS" =>
                "The email or password is incorrect, or this account has not been activated yet.",
            "EMAIL_EXISTS" =>
                "A sign-in already exists for this email but its password does not match.",
            "INVALID_PASSWORD" =>
                "The password is incorrect.",
            "USER_DISABLED" =>
                "This account is disabled. Contact an administrator.",
            "OPERATION_NOT_ALLOWED" =>
                "Email and password sign-in is not available right now.",
            "TOO_MANY_ATTEMPTS_TRY_LATER" =>
                "Sign-in is temporarily paused after too many attempts. Wait a few minutes and try again.",
            _ => "Sign-in failed (" + firebaseCode + ").",
        };
        return new FirebaseAuthenticationException(firebaseCode, message, statusCode);
    }

    /// <summary>
    /// Keeps the text before the first " : ", so "INVALID_PASSWORD : extra detail" gives
    /// "INVALID_PASSWORD". It returns null for a body that is not JSON or lacks error.message.
    /// </summary>
    static string? GetFirebaseErrorCode(string responseBody)
    {
        try
        {
            using var document = JsonDocument.Parse(responseBody);
            return document.RootElement
                .GetProperty("error")
                .GetProperty("message")
                .GetString()?.Split(" : ", 2, StringSplitOptions.None)[0];
        }
        catch (Exception ex) when (
            ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    void SetToken(string idToken, string? expiresIn)
    {
        _idToken = idToken;
        // expiresIn is in seconds, with a floor of 60; null or unparseable input counts as 3600.
        // For example, "30" becomes 60 seconds, which never passes the two-minute margin in
        // GetIdTokenAsync, so such a token is refreshed on every call.
        _expiresUtc = DateTimeOffset.UtcNow.AddSeconds(int.TryParse(expiresIn, out var seconds) ? Math.Max(60, seconds) : 3600);
    }

    /// <summary>
    /// Identity toolkit responses use camelCase names. Missing strings stay empty, which fails the
    /// whitespace checks.
    /// </summary>
    sealed class SignInResponse
    {
        [JsonPropertyName("idToken")] public string IdToken { get; init; } = string.Empty;
        [JsonPropertyName("refreshToken")] public string RefreshToken { get; init; } = string.Empty;
        [JsonPropertyName("localId")] public string LocalId { get; init; } = string.Empty;
        [JsonPropertyName("email")] public string? Email { get; init; }
        [JsonPropertyName("expiresIn")] public string? ExpiresIn { get; init; }
    }

    /// <summary>
    /// Secure token responses use snake_case names, and user_id may be absent, in which case
    /// RefreshAsync falls back to the in-memory user id.
    /// </summary>
    sealed class RefreshResponse
    {
        [JsonPropertyName("id_token")] public string IdToken { get; init; } = string.Empty;
        [JsonPropertyName("refresh_token")] public string RefreshToken { get; init; } = string.Empty;
        [JsonPropertyName("user_id")] public string? UserId { get; init; }
        [JsonPropertyName("expires_in")] public string? ExpiresIn { get; init; }
    }
}
