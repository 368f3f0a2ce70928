using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CharitySync.Services;

/// <summary>Current Firebase user session.</summary>
public interface IFirebaseUserSession : IFirebaseIdTokenProvider
{
    string UserId { get; }
    string? Email { get; }
    Task SignInAsync(string email, string password, CancellationToken cancellationToken = default);
    Task EnrollAsync(string email, string password, CancellationToken cancellationToken = default);
    /// <summary>Replaces the stored password-only session without requiring the caller to sign out first.</summary>
    Task ChangePasswordAsync(string email, string currentPassword, string newPassword, CancellationToken cancellationToken = default);
    Task SendPasswordResetEmailAsync(string email, CancellationToken cancellationToken = default);
    /// <summary>Dispatches Firebase's email-address verification for the current local account.</summary>
    Task SendVerificationEmailAsync(CancellationToken cancellationToken = default);
    Task ForceRefreshAsync(CancellationToken cancellationToken = default);
    void SignOut();

    /// <summary>
    /// Advances whenever the current account identity changes (sign-in, enrollment, or sign-out).
    /// Background Firebase work captures this before awaiting network I/O and checks it afterward,
    /// ensuring an in-flight request cannot stamp or mutate data for a newly selected account.
    /// </summary>
    long SessionRevision => 0;

    /// <summary>
    /// Signs out only when the caller still belongs to the expected account generation. Shutdown
    /// cleanup must use this rather than <see cref="SignOut"/> so a slow authentication request that
    /// finishes late cannot erase a newly authenticated administrator or collector session.
    /// </summary>
    bool TrySignOut(long expectedRevision)
    {
        // A mismatch means the account changed since the caller captured the revision, so the
        // caller's sign-out would hit someone else's session.
        if (SessionRevision != expectedRevision)
            return false;
        SignOut();
        return true;
    }

    /// <summary>
    /// Signs in for account verification while the caller defers the durable write until the
    /// authenticated user is bound to its first collector. Unlike <see cref="SignInAsync"/>, this
    /// method raises the session revision on both success and partial failure without persisting
    /// the new identity first; normal sign-in remains fully persistent.
    /// </summary>
    Task SignInForOnboardingAsync(string email, string password, Action<long> onStarted, CancellationToken cancellationToken = default) =>
        Task.FromException(new InvalidOperationException("This authentication provider does not support isolated account setup."));

    /// <summary>Creates and temporarily installs an account exactly as <see cref="SignInForOnboardingAsync"/> does.</summary>
    Task EnrollForOnboardingAsync(string email, string password, Action<long> onStarted, CancellationToken cancellationToken = default) =>
        Task.FromException(new InvalidOperationException("This authentication provider does not support isolated account setup."));

    /// <summary>Whether durable authentication material exists.</summary>
    Task<bool> HasPersistedSessionAsync(CancellationToken cancellationToken = default) => Task.FromResult(false);
}

/// <summary>Firebase Auth REST failure with a server code and whether the caller may try to enroll.</summary>
public sealed class FirebaseAuthenticationException : InvalidOperationException
{
    /// <summary>
    /// The HTTP status is kept alongside the server code so callers can tell throttling or server
    /// faults from credential errors.
    /// </summary>
    public FirebaseAuthenticationException(string code, string message, HttpStatusCode statusCode)
        : base(message)
    {
        Code = code;
        StatusCode = statusCode;
    }

    public string Code { get; }
    public HttpStatusCode StatusCode { get; }
    /// <summary>
    /// Firebase may report an unknown account as invalid credentials, so both codes allow offering
    /// enrollment; a wrong password for an existing account can therefore also match.
    /// </summary>
    public bool IsAccountMissing => Code is "EMAIL_NOT_FOUND" or "INVALID_LOGIN_CREDENTIALS";
}
