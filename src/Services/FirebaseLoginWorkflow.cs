/*
 * Runs a member login in stages: Firebase password sign-in, linking the signed-in user to a member
 * identity, hydrating that member's data, resolving the member id, then purging cached data for
 * revoked organizations. Each stage can end the attempt early with a FirebaseLoginResult, and
 * every failed exit after sign-in signs the session out first. Connectivity failures from linking
 * and hydration are rethrown to the caller instead of becoming a result, and no sign-out happens
 * on that path. Cleanup and logging are optional dependencies.
 */
using CharitySync.Data;
using Microsoft.Extensions.Logging;

namespace CharitySync.Services;

/// <summary>
/// Success is true only on the final return, which always carries a MemberId; the password-reset
/// outcome has Success false but still a MemberId; other failures carry user-facing text in Notice,
/// except a rejected password, which has none.
/// </summary>
public sealed record FirebaseLoginResult(
    bool Success,
    string? MemberId = null,
    bool RequiresPasswordReset = false,
    string? Notice = null);

public sealed class FirebaseLoginWorkflow : IFirebaseLoginWorkflow
{
    private readonly DatabaseContext _context;
    private readonly IFirebaseUserSession _userSession;
    private readonly IFirebaseIdentityLinkService _identityLinkService;
    private readonly IFirebaseMemberBootstrapService _memberBootstrapService;
    /// <summary>
    /// When null, the cache purge step is skipped and login can still succeed.
    /// </summary>
    private readonly ILocalDataCleanupService? _cleanupService;
    private readonly ILogger<FirebaseLoginWorkflow>? _logger;

    public FirebaseLoginWorkflow(
        DatabaseContext context,
        IFirebaseUserSession userSession,
        IFirebaseIdentityLinkService identityLinkService,
        IFirebaseMemberBootstrapService memberBootstrapService,
        ILocalDataCleanupService? cleanupService = null,
        ILogger<FirebaseLoginWorkflow>? logger = null)
    {
        _context = context;
        _userSession = userSession;
        _identityLinkService = identityLinkService;
        _memberBootstrapService = memberBootstrapService;
        _cleanupService = cleanupService;
        _logger = logger;
    }

    public async Task<FirebaseLoginResult> AuthenticateAsync(
        string email,
        string password,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Only FirebaseAuthenticationException becomes a result here; any other exception from
            // sign-in propagates to the caller.
            await _userSession.SignInAsync(email, password, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (FirebaseAuthenticationException exception)
        {
            _logger?.LogInformation(
                exception,
                "Firebase rejected a login attempt for email reference {EmailReference} with {Code}.",
                DiagnosticPrivacy.Reference(email),
                exception.Code);
            // No sign-out is needed because sign-in did not succeed.
            return new FirebaseLoginResult(false);
        }

        FirebaseIdentityLinkStatus identityStatus;
        try
        {
            identityStatus = await _identityLinkService
                .LinkCurrentUserAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (IsTransientConnectivityFailure(exception))
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger?.LogWarning(
                exception,
                "Firebase identity linking failed for email reference {EmailReference}.",
                DiagnosticPrivacy.Reference(email));
            return FailAndSignOut(
                "Your password was accepted, but CharitySync could not verify your member access. Please retry.");
        }

        // The session is signed out whether or not the email goes out; a send failure only changes
        // the notice wording.
        if (identityStatus == FirebaseIdentityLinkStatus.EmailVerificationRequired)
        {
            string notice;
            try
            {
                await _userSession.SendVerificationEmailAsync(cancellationToken)
                    .ConfigureAwait(false);
                notice =
                    "Your password is correct. A verification email was sent. Open it and select Verify Email, then return here and choose Retry.";
            }
            catch (Exception exception)
            {
                _logger?.LogWarning(
                    exception,
                    "Firebase verification email could not be sent for email reference {EmailReference}.",
                    DiagnosticPrivacy.Reference(email));
                notice =
                    "Your password is correct, but Firebase requires email verification. Check for an earlier verification email, then choose Retry.";
            }

            return FailAndSignOut(notice);
        }

        if (identityStatus == FirebaseIdentityLinkStatus.MemberMappingRequired)
        {
            return FailAndSignOut(
                "Your verified email is not mapped to exactly one active CharitySync member. An administrator must repair this member login.");
        }

        // Any status other than the three handled here fails the login.
        if (identityStatus != FirebaseIdentityLinkStatus.Linked)
        {
            return FailAndSignOut(
                "Firebase authenticated the password, but CharitySync could not establish the member identity link.");
        }

        FirebaseMemberBootstrapResult bootstrap;
        try
        {
            bootstrap = await _memberBootstrapService
                .HydrateCurrentMemberAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (IsTransientConnectivityFailure(exception))
        {
            throw;
        }
        catch (Exception exception)
        {
            _logger?.LogWarning(
                exception,
                "Firebase member data could not be refreshed for email reference {EmailReference}.",
                DiagnosticPrivacy.Reference(email));
            return FailAndSignOut(
                "Your password was accepted, but CharitySync could not refresh your member and organization access. Please retry.");
        }

        if (!bootstrap.Hydrated)
        {
            return FailAndSignOut(
                "Your password was accepted, but Firebase did not return an active CharitySync member record.");
        }

        var memberId = bootstrap.MemberId;
        // The local lookup by email runs only when the bootstrap returned a blank or whitespace
        // id.
        if (string.IsNullOrWhiteSpace(memberId))
            memberId = await _context.GetMemberIdByEmailAsync(email).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(memberId))
        {
            return FailAndSignOut(
                "Firebase verified your account, but CharitySync did not receive its member identity. Please retry.");
        }

        // This is checked after the id is resolved, so the caller gets the member id. The sign-out
        // is done inline because FailAndSignOut cannot carry a MemberId or the reset flag.
        if (bootstrap.RequiresPasswordReset)
        {
            _userSession.SignOut();
            return new FirebaseLoginResult(
                false,
                memberId,
                RequiresPasswordReset: true);
        }

        // Cleanup runs only after every other check passes. Any exception here, cancellation
        // included, fails the login, so stale offline data for revoked organizations is not left
        // in place behind a successful result.
        try
        {
            if (_cleanupService is not null)
            {
                await _cleanupService.PurgeRevokedOrganizationCachesAsync(
                        memberId,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            _logger?.LogWarning(
                exception,
                "Revoked organization cache cleanup failed for member reference {MemberReference}.",
                DiagnosticPrivacy.Reference(memberId));
            return FailAndSignOut(
                "Your access was refreshed, but old offline organization data could not be removed safely. Please retry.");
        }

        return new FirebaseLoginResult(true, memberId);
    }

    /// <summary>
    /// Signs out before building the failure result, which has a Notice but no member id.
    /// </summary>
    private FirebaseLoginResult FailAndSignOut(string notice)
    {
        _userSession.SignOut();
        return new FirebaseLoginResult(false, Notice: notice);
    }

    /// <summary>
    /// Example: a TaskCanceledException whose token is not cancelled counts as transient. One
    /// raised because the caller's own token was cancelled does not, so the general catch above
    /// turns it into a signed-out failure result.
    /// </summary>
    private static bool IsTransientConnectivityFailure(Exception exception)
    {
        return exception is HttpRequestException or TimeoutException ||
            exception is TaskCanceledException { CancellationToken.IsCancellationRequested: false };
    }
}
