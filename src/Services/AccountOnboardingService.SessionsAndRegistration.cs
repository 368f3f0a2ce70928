/*
 * Runs account-setup sign-in, refresh and registration against a Firebase user session and a
 * gateway, and keeps at most one onboarding context. A semaphore lets only one of these async
 * operations run at a time, while a lock guards the generation counter, the session cancellation
 * source, the owned session revision and the current context. Each sign-in or registration starts
 * a new session that bumps the generation and replaces the cancellation source. Later steps
 * re-check that generation and the owned revision, so a sign-out or a competing sign-in turns
 * stale work into cancellation. A failure ends the session only while its generation is still
 * current.
 */
using System.Threading;

namespace CharitySync.Services;

/// <summary>
/// Authenticates by email only and never falls back to a username.
/// </summary>
public sealed class AccountOnboardingService : IAccountOnboardingService
{
    private readonly IFirebaseUserSession _firebaseSession;
    private readonly IAccountOnboardingGateway _gateway;
    private readonly AuthService _authService;
    /// <summary>
    /// Lets only one of SignInAsync, RefreshAsync and RegisterAsync run its body at a time; SignOut
    /// does not wait on it.
    /// </summary>
    private readonly SemaphoreSlim _operation = new(1, 1);
    /// <summary>
    /// Guards every mutable field below and is never held across an await.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// BeginSession replaces it, and sign-out or failure cancels it; its token is linked into the
    /// running operation, so cancelling it stops that work.
    /// </summary>
    private CancellationTokenSource _sessionCancellation = new();
    /// <summary>
    /// Every session start, sign-out and current failed session increments it; an operation holding
    /// an older value is treated as superseded.
    /// </summary>
    private long _generation;
    /// <summary>
    /// The Firebase session revision reported by the sign-in or enrollment callback for the current
    /// generation, or null when none is owned.
    /// </summary>
    private long? _ownedSessionRevision;
    private AccountOnboardingContext? _current;

    public AccountOnboardingService(
        IFirebaseUserSession userSession,
        IAccountOnboardingGateway gateway,
        AuthService authService)
    {
        _firebaseSession = userSession;
        _gateway = gateway;
        _authService = authService;
    }

    public AccountOnboardingContext? Current { get { lock (_gate) return _current; } }
    public bool OwnsSession(string uid, long revision)
    {
        // True only when the stored context, the captured revision and the live Firebase session
        // all agree on uid and revision, and the session token is not cancelled; after SignOut it
        // is false.
        lock (_gate) return _current?.Identity.Uid == uid && _ownedSessionRevision == revision
                           && _firebaseSession.UserId == uid && _firebaseSession.SessionRevision == revision
                           && !_sessionCancellation.IsCancellationRequested;
    }
    public bool SignOutIfOwned(string uid, long revision)
    {
        lock (_gate)
        {
            // Monitor locks are re-entrant, so OwnsSession and SignOut can take _gate again here;
            // checking and signing out under one lock stops ownership changing in between.
            if (!OwnsSession(uid, revision)) return false;
            SignOut();
            return true;
        }
    }

    public async Task<AccountOnboardingContext> SignInAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        // Invalid input throws ArgumentException before any session state is touched.
        ValidateCredentials(email, password);
        // Read before queueing on the semaphore, so a SignOut that happens while this call waits
        // makes BeginSession throw instead of starting over it.
        var requestedGeneration = ReadGeneration();
        await _operation.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Stays -1 if waiting or BeginSession throws, so the catch skips EndFailedSession for a
        // session this call never started.
        long generation = -1;
        try
        {
            (generation, var sessionToken) = BeginSession(requestedGeneration, cancellationToken);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, sessionToken);
            // The callback stores the revision only while this generation is current and not
            // cancelled.
            await _firebaseSession.SignInForOnboardingAsync(email.Trim(), password,
                revision => CaptureOwnedRevision(generation, revision, linked.Token),
                linked.Token).ConfigureAwait(false);
            RequireGeneration(generation, linked.Token);
            RequireOwnedRevision();
            // Captured right after sign-in, so the gateway context is checked against the user who
            // just signed in.
            var signedInUid = _firebaseSession.UserId;
            try
            {
                var context = await _gateway.GetContextAsync(linked.Token).ConfigureAwait(false);
                RequireGeneration(generation, linked.Token);
                RequireIdentity(context, signedInUid, email.Trim());
                lock (_gate)
                {
                    // Re-checked under the lock so a SignOut between the last check and this
                    // assignment cannot be overwritten by a stale context.
                    RequireGeneration(generation, linked.Token);
                    _current = context;
                }
                return context;
            }
            catch (AccountOnboardingException exception)
                when (exception.Code == "verified_email_required")
            {
                // Any failure except cancellation is ignored, so the user gets the same message
                // whether or not the email was sent.
                try { await _firebaseSession.SendVerificationEmailAsync(linked.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; }
                catch { /* Preserve the account-neutral requirement for setup after verification. */ }
                // Caught by the outer catch, which ends the session, so an unverified account
                // keeps no context.
                throw new InvalidOperationException(
                    "Verify your email before continuing. Check your verification email, then sign in to account setup again.");
            }
        }
        catch
        {
            if (generation >= 0) EndFailedSession(generation);
            throw;
        }
        finally { _operation.Release(); }
    }

    public async Task<AccountOnboardingContext> RefreshAsync(CancellationToken cancellationToken = default)
    {
        // Refresh starts no new session; it reuses the current generation.
        var generation = ReadGeneration();
        await _operation.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            RequireGeneration(generation, cancellationToken);
            CancellationToken sessionToken;
            AccountOnboardingContext current;
            lock (_gate)
            {
                sessionToken = _sessionCancellation.Token;
                current = _current ?? throw new InvalidOperationException(
                    "Sign in to account setup before refreshing your license information.");
            }
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, sessionToken);
            // The stored context must still match the live Firebase uid and email before the
            // gateway is called.
            RequireIdentity(current, _firebaseSession.UserId, _firebaseSession.Email);
            var context = await _gateway.GetContextAsync(linked.Token).ConfigureAwait(false);
            RequireGeneration(generation, linked.Token);
            // The refreshed context must keep the uid and email of the previous one.
            RequireIdentity(context, current.Identity.Uid, current.Identity.Email);
            lock (_gate)
            {
                RequireGeneration(generation, linked.Token);
                _current = context;
            }
            return context;
        }
        catch
        {
            // Any failure, including the caller cancelling, ends the session if this generation is
            // still current.
            EndFailedSession(generation);
            throw;
        }
        finally { _operation.Release(); }
    }

    public async Task<AccountOnboardingRegistrationResult> RegisterAsync(
        string email,
        string password,
        CancellationToken cancellationToken = default)
    {
        var requestedGeneration = ReadGeneration();
        await _operation.WaitAsync(cancellationToken).ConfigureAwait(false);
        long generation = -1;
        try
        {
            (generation, var sessionToken) = BeginSession(requestedGeneration, cancellationToken);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, sessionToken);
            var result = await RegisterIdentityAsync(_firebaseSession, email, password, linked.Token,
                revision => CaptureOwnedRevision(generation, revision, linked.Token)).ConfigureAwait(false);
            RequireGeneration(generation, linked.Token);
            return result;
        }
        finally
        {
            // Runs on success too, so registration never leaves a signed-in session; the user must
            // verify and then use SignInAsync.
            if (generation >= 0) EndFailedSession(generation);
            _operation.Release();
        }
    }
    public void SignOut()
    {
        lock (_gate)
        {
            // Incrementing the generation makes in-flight operations fail their next
            // RequireGeneration; the cancellation source is replaced only by the next
            // BeginSession.
            _generation++;
            _current = null;
            _sessionCancellation.Cancel();
            ReleaseOwnedIdentity();
        }
    }

    private long ReadGeneration() { lock (_gate) return _generation; }

    /// <summary>
    /// Example: generation 4 is read, then a SignOut makes it 5 while the caller waits, so this
    /// throws; with no change it returns generation 5 and a fresh token. The owned revision is
    /// dropped without calling TrySignOut.
    /// </summary>
    private (long Generation, CancellationToken SessionToken) BeginSession(
        long requestedGeneration,
        CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            RequireGeneration(requestedGeneration, cancellationToken);
            _sessionCancellation.Cancel();
            _sessionCancellation.Dispose();
            _sessionCancellation = new CancellationTokenSource();
            _current = null;
            _authService.Logout();
            _ownedSessionRevision = null;
            _generation++;
            return (_generation, _sessionCancellation.Token);
        }
    }

    private void EndFailedSession(long generation)
    {
        lock (_gate)
        {
            // Example: sign-in A runs at 5, a sign-out makes it 6, sign-in B makes it 7; A's late
            // failure passes 5 and returns here, leaving B intact.
            if (generation != _generation) return;
            _generation++;
            _current = null;
            _sessionCancellation.Cancel();
            ReleaseOwnedIdentity();
        }
    }

    private void ReleaseOwnedIdentity()
    {
        // Cleared before TrySignOut so the same revision is not signed out twice; callers already
        // hold _gate.
        var revision = _ownedSessionRevision;
        _ownedSessionRevision = null;
        if (revision is not null) _firebaseSession.TrySignOut(revision.Value);
    }

    /// <summary>
    /// Ignoring a callback from a superseded or cancelled operation stops it claiming the current
    /// revision.
    /// </summary>
    private void CaptureOwnedRevision(long generation, long revision, CancellationToken cancellationToken)
    {
        lock (_gate)
            if (generation == _generation && !cancellationToken.IsCancellationRequested)
                _ownedSessionRevision = revision;
    }

    private void RequireGeneration(long generation, CancellationToken cancellationToken)
    {
        // Caller or session cancellation is reported first; a generation mismatch then throws
        // OperationCanceledException with its own message.
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
            if (generation != _generation)
                throw new OperationCanceledException("Account setup was closed or the identity changed.");
    }

    private void RequireIdentity(AccountOnboardingContext? context, string uid, string email)
    {
        // Emails compare case-insensitively, uids exactly; the gateway's ValidateContext runs only
        // after all of these match.
        RequireOwnedRevision();
        if (context?.Identity is null || !AccountOnboardingGateway.SafeIdentity(uid)
            || !AccountOnboardingGateway.ValidEmail(email)
            || context.Identity.Uid != uid || _firebaseSession.UserId != uid
            || !string.Equals(context.Identity.Email, email, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(_firebaseSession.Email, email, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The account changed during setup. Sign in again; no organization access was granted.");
        AccountOnboardingGateway.ValidateContext(context, uid, email);
    }

    private void RequireOwnedRevision()
    {
        // Another sign-in changes the live Firebase revision, so any mismatch with the captured
        // one means this session was replaced.
        lock (_gate)
            if (_ownedSessionRevision is null || _firebaseSession.SessionRevision != _ownedSessionRevision.Value)
                throw new OperationCanceledException("The account setup session was replaced by another sign-in.");
    }

    /// <summary>
    /// Validation errors come back as a failed result rather than an exception; the optional
    /// callback forwards the enrollment revision to the caller.
    /// </summary>
    internal static async Task<AccountOnboardingRegistrationResult> RegisterIdentityAsync(
        IFirebaseUserSession userSession,
        string email,
        string password,
        CancellationToken cancellationToken = default,
        Action<long>? onRevision = null)
    {
        try
        {
            ValidateCredentials(email, password, registration: true);
        }
        catch (ArgumentException exception)
        {
            return new AccountOnboardingRegistrationResult(false, exception.Message);
        }

        // Set by the enrollment callback so the finally block can sign out the enrollment session
        // whether enrollment succeeds or throws.
        long? revision = null;
        try
        {
            await userSession.EnrollForOnboardingAsync(
                email.Trim(), password,
                startedRevision =>
                {
                    revision = startedRevision;
                    onRevision?.Invoke(startedRevision);
                }, cancellationToken).ConfigureAwait(false);
            return new AccountOnboardingRegistrationResult(true,
                "Account setup requested. Check your verification email, then sign in to account setup. This does not create an organization or add a directory person.");
        }
        catch (FirebaseAuthenticationException)
        {
            // The message does not say whether the email is already in use; other exception types
            // propagate.
            return new AccountOnboardingRegistrationResult(false,
                "Account setup could not be completed. If you already have a sign-in, use account setup sign-in or password recovery; otherwise retry later.");
        }
        finally
        {
            if (revision is not null)
                userSession.TrySignOut(revision.Value);
        }
    }

    private static void ValidateCredentials(string email, string password, bool registration = false)
    {
        // The email is trimmed for the check but the password is not. Example: "abcdefg1" passes
        // sign-in, yet fails registration for lacking an uppercase letter.
        if (!AccountOnboardingGateway.ValidEmail(email?.Trim()) || string.IsNullOrWhiteSpace(password) || password.Length > 128
            || (registration && (password.Length < 8 || !password.Any(char.IsUpper) || !password.Any(char.IsLower) || !password.Any(char.IsDigit))))
        {
            throw new ArgumentException(registration
                ? "Use a valid email and an 8–128 character password with uppercase, lowercase and a number."
                : "Enter a valid email and password (up to 128 characters).");
        }
    }
}
