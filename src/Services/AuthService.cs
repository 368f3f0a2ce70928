/*
 * Works out who is signed in and which application views and organization tables that member may
 * use. Sign-in, remembered-session restore and password changes go through the injected Firebase
 * services. On success they write the member id and authenticated flag into the shared auth-state
 * store, and every later access query reads the current member from that store. Access levels
 * start from local role data: roles linked directly, roles held through approved memberships,
 * Direct_ roles and an Application Admin role. When entitlements are enabled, those levels are
 * then passed through the entitlement service. Logout clears entitlements, flags, the store and
 * the Firebase session together.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net;

namespace CharitySync.Services;

/// <summary>
/// Sign-in state lives in the auth-state store rather than in this class, so every instance that
/// shares a store sees the same member. Only the notice and offline flags are held here.
/// </summary>
public sealed class AuthService
{
    /// <summary>
    /// Caps how many distinct table names one access query may ask about. The query reads one name
    /// past the cap, so an oversized request is detected without enumerating the whole input.
    /// </summary>
    private const int MaxRequestedTables = 54;

    /// <summary>
    /// The fixed set of view names this class reports. Application admins get Edit on every one of
    /// them. Accessible-view lists only return names from this array, so a view granted in
    /// RoleToView but missing here never appears in those lists, although GetViewAccessLevelAsync
    /// can still return its level.
    /// </summary>
    private static readonly string[] ViewCandidates =
    [
        "MemberView",
        "MessagingView",
        "IncomeView",
        "BylawsPage",
        "BudgetView",
        "ExpensesView",
        "EventsCalendarView",
        "AttendanceView",
        "MinutesPage",
        "AdminDataExplorerView",
        "OrganizationAccessView",
        "FinancialReportsView",
        "BankAccountView",
        "TrainingView",
        "MaintenanceView",
        "LandingPage",
        "SelfCheckInView"
    ];

    /// <summary>
    /// Shared context used for organization, email and admin lookups. View-access queries instead
    /// open their own short-lived context from the factory below.
    /// </summary>
    private readonly DatabaseContext _context;
    private readonly IDbContextFactory<CharitySyncDbContext> _factory;
    /// <summary>
    /// The optional services below are stored even when null. Later code checks them with null
    /// tests or null-conditional calls before use.
    /// </summary>
    private readonly IAppInitializationService _appInitializationService;
    private readonly IFirebaseUserSession _firebaseUserSession;
    private readonly IFirebaseIdentityLinkService _firebaseIdentityLinkService;
    private readonly IFirebaseMemberBootstrapService _firebaseMemberBootstrapService;
    private readonly IFirebaseLoginWorkflow _firebaseLoginWorkflow;
    private readonly IFirebasePasswordResetPolicyService _firebasePasswordResetPolicyService;
    private readonly ILogger<AuthService>? _logger;
    /// <summary>
    /// Read once from IOptions at construction, so the Firebase switches are fixed for the lifetime
    /// of this instance.
    /// </summary>
    private readonly FirebaseSyncOptions? _firebaseOptions;
    private readonly IAuthStateStore _authState;
    /// <summary>
    /// Null when licensing is not configured; LicensedAccessEnabled is then false and every
    /// licensing step is skipped.
    /// </summary>
    private readonly IOrganizationEntitlementService? _entitlements;

    /// <summary>
    /// Only the database context and context factory are required. Every other dependency may be
    /// omitted, which turns off the feature that uses it.
    /// </summary>
    public AuthService(
        DatabaseContext context,
        IDbContextFactory<CharitySyncDbContext> factory,
        IAppInitializationService? appInitializationService = null,
        IFirebaseUserSession? firebaseUserSession = null,
        IFirebaseIdentityLinkService? firebaseIdentityLinkService = null,
        IFirebaseMemberBootstrapService? firebaseMemberBootstrapService = null,
        IFirebasePasswordResetPolicyService? firebasePasswordResetPolicyService = null,
        ILogger<AuthService>? logger = null,
        IOptions<FirebaseSyncOptions>? firebaseOptions = null,
        IAuthStateStore? authState = null,
        IFirebaseLoginWorkflow? firebaseLoginWorkflow = null,
        IOrganizationEntitlementService? entitlements = null)
    {
        _context = context;
        _factory = factory;
        _appInitializationService = appInitializationService!;
        _firebaseUserSession = firebaseUserSession!;
        _firebaseIdentityLinkService = firebaseIdentityLinkService!;
        _firebaseMemberBootstrapService = firebaseMemberBootstrapService!;
        // A supplied workflow wins. Otherwise one is built only when session, link and bootstrap
        // services are all present; if not, the field stays null and AuthenticateWithFirebaseAsync
        // reports that online sign-in is unavailable.
        _firebaseLoginWorkflow = firebaseLoginWorkflow ?? (firebaseUserSession is null || firebaseIdentityLinkService is null || firebaseMemberBootstrapService is null ? null! :
            new FirebaseLoginWorkflow(
                context,
                firebaseUserSession,
                firebaseIdentityLinkService,
                firebaseMemberBootstrapService));
        _firebasePasswordResetPolicyService = firebasePasswordResetPolicyService!;
        _logger = logger;
        _firebaseOptions = firebaseOptions?.Value;
        // Without an injected store, a preferences-backed store is created, so the member id and
        // remember flag come from that store.
        _authState = authState ?? new PreferencesAuthStateStore();
        _entitlements = entitlements;
        _logger?.LogInformation(
            "Authentication configuration loaded. Firebase enabled: {FirebaseEnabled}; Firebase authoritative authentication: {FirebaseAuthoritative}; Firebase user session available: {FirebaseSessionAvailable}.",
            _firebaseOptions?.Enabled == true,
            _firebaseOptions?.FirebaseAuthoritativeAuthentication == true,
            _firebaseUserSession is not null);
    }

    /// <summary>
    /// User-facing message from the last sign-in or restore attempt. It is cleared at the start of
    /// AuthenticateUser and by Logout.
    /// </summary>
    public string? FirebaseIdentityNotice { get; private set; }
    /// <summary>
    /// True only after RestoreOfflineAuthorizationAsync succeeds. TryRestoreRememberedSessionAsync,
    /// AuthenticateUser and Logout reset it.
    /// </summary>
    public bool IsOfflineSession { get; private set; }
    public bool LicensedAccessEnabled => _entitlements?.Enabled == true;

    /// <summary>
    /// Synchronous variant for cached values. With licensing off the local level passes through
    /// unchanged; with licensing on, a missing member id is sent to the entitlement service as an
    /// empty string.
    /// </summary>
    public ViewAccessLevel LimitCachedViewAccess(string viewName, string organizationId, ViewAccessLevel localAccess)
    {
        if (_entitlements?.Enabled != true) return localAccess;
        return LicensedViewCeiling(viewName, _entitlements.RestrictCached(GetCurrentMemberId() ?? string.Empty, organizationId, viewName, localAccess));
    }

    /// <summary>
    /// When licensing is on, caps AdminDataExplorerView at Read regardless of what roles grant. For
    /// example, Edit becomes Read, while Read and None stay as they are; other views pass through.
    /// The test relies on the enum ordering where Edit is above Read.
    /// </summary>
    private static ViewAccessLevel LicensedViewCeiling(string viewName, ViewAccessLevel level)
        => string.Equals(viewName, "AdminDataExplorerView", StringComparison.OrdinalIgnoreCase) && level > ViewAccessLevel.Read
            ? ViewAccessLevel.Read : level;

    /// <summary>
    /// Returns null when no member is stored, or when licensing is on but no Firebase user id
    /// exists. The session revision falls back to 0 when there is no Firebase session.
    /// </summary>
    public AuthAccessScope? CaptureAccessScope()
    {
        var member = GetCurrentMemberId();
        if (string.IsNullOrWhiteSpace(member) || LicensedAccessEnabled && string.IsNullOrWhiteSpace(_firebaseUserSession?.UserId)) return null;
        return new AuthAccessScope(member, _firebaseUserSession?.UserId, _firebaseUserSession?.SessionRevision ?? 0);
    }

    // Session revisions change only when authentication begins/ends. Capturing the
    // UID, member, and revision before a query is therefore sufficient to know
    // whether a late result still belongs to the account whose project it reads.
    public bool IsCurrentAccessScope(AuthAccessScope scope) => CaptureAccessScope() == scope;

    /// <summary>
    /// The inner call always puts the single requested name in its result, so this returns that
    /// name's computed level, or None when it was refused.
    /// </summary>
    public async Task<ViewAccessLevel> GetTableAccessLevelForCurrentUserAsync(string tableName, string organizationId, CancellationToken cancellationToken = default)
        => (await GetTableAccessLevelsForCurrentUserAsync([tableName], organizationId, cancellationToken).ConfigureAwait(false))
            .GetValueOrDefault(tableName);

    /// <summary>
    /// Every requested name starts at None and is raised only if all guards pass. Local view access
    /// is read, known tables are mapped from it, licensing restricts each one, and then the cached
    /// restriction is applied. The scope is rechecked after every await so that a sign-out or
    /// account switch mid-query yields all-None instead of another account's levels.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, ViewAccessLevel>> GetTableAccessLevelsForCurrentUserAsync(
        IEnumerable<string> tableNames, string organizationId, CancellationToken cancellationToken = default)
    {
        // Example: 60 distinct names give 55 entries, the length exceeds 54, and all 55 come back
        // as None. The dictionary then holds only those first 55 names, not all 60.
        var requested = tableNames.Distinct(StringComparer.Ordinal).Take(MaxRequestedTables + 1).ToArray();
        var result = requested.ToDictionary(name => name, _ => ViewAccessLevel.None, StringComparer.Ordinal);
        if (requested.Length > MaxRequestedTables || string.IsNullOrWhiteSpace(organizationId)) return result;
        var actor = CaptureAccessScope();
        if (actor is null) return result;
        // Local access is read for the scope's member, not for whatever member is current after
        // the await.
        var views = await GetLocalViewAccessAsync(actor.MemberId, organizationId).ConfigureAwait(false);
        if (!IsCurrentAccessScope(actor)) return result;
        // Names the policy does not know keep None.
        foreach (var tableName in requested.Where(OrganizationTableAccessPolicy.IsKnown))
        {
            var local = OrganizationTableAccessPolicy.LocalAccess(tableName, views);
            var effective = LicensedAccessEnabled
                ? await _entitlements!.RestrictTableAsync(actor.MemberId, organizationId, tableName, local, cancellationToken).ConfigureAwait(false)
                : local;
            // A fresh all-None dictionary is returned so levels already filled in for the old
            // scope do not leak out.
            if (!IsCurrentAccessScope(actor)) return requested.ToDictionary(name => name, _ => ViewAccessLevel.None, StringComparer.Ordinal);
            result[tableName] = effective;
        }
        // Every requested name goes through the cached restriction as well. Unknown tables stay
        // None there, and under licensing each known table is restricted twice: once by the async
        // check and once by the cached check.
        foreach (var tableName in requested) result[tableName] = LimitCachedTableAccess(tableName, organizationId, result[tableName]);
        if (!IsCurrentAccessScope(actor)) return requested.ToDictionary(name => name, _ => ViewAccessLevel.None, StringComparer.Ordinal);
        return result;
    }

    /// <summary>
    /// An empty organization id or an unknown table gives None whether or not licensing is on.
    /// </summary>
    public ViewAccessLevel LimitCachedTableAccess(string tableName, string organizationId, ViewAccessLevel localLevel)
    {
        if (string.IsNullOrWhiteSpace(organizationId) || !OrganizationTableAccessPolicy.IsKnown(tableName)) return ViewAccessLevel.None;
        return LicensedAccessEnabled
            ? _entitlements!.RestrictTableCached(GetCurrentMemberId() ?? string.Empty, organizationId, tableName, localLevel)
            : localLevel;
    }

    /// <summary>
    /// Does nothing when licensing is off or no member is stored.
    /// </summary>
    public async Task RefreshOrganizationEntitlementsAsync(CancellationToken cancellationToken = default)
    {
        var member = GetCurrentMemberId();
        if (_entitlements?.Enabled == true && !string.IsNullOrWhiteSpace(member))
            await _entitlements.RefreshAsync(member, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Wraps the store's synchronous flag. No network or database call is made.
    /// </summary>
    public Task<bool> IsAuthenticatedAsync() => Task.FromResult(_authState.IsAuthenticated);
    public bool IsRemembered() => _authState.RememberMe;
    public static bool IsDebugEmptyPasswordAllowed(string password) => false;

    /// <summary>
    /// Null after Logout or after AuthenticateUser clears the store, so callers must handle a
    /// missing member.
    /// </summary>
    public string? GetCurrentMemberId() => _authState.MemberId;

    /// <summary>
    /// False when no member is stored. The admin query runs against the shared context rather than
    /// the factory.
    /// </summary>
    public async Task<bool> IsCurrentUserApplicationAdministratorAsync()
    {
        await EnsureDatabaseReadyAsync().ConfigureAwait(false);
        var memberId = GetCurrentMemberId();
        return !string.IsNullOrWhiteSpace(memberId) &&
            await _context.IsApplicationAdminAsync(memberId).ConfigureAwait(false);
    }

    /// <summary>
    /// Restores a remembered member without a password. The Firebase token must still be valid, the
    /// identity link must return Linked, the member must still belong to an organization, and the
    /// entitlements must refresh. The authenticated flag is set only after all of these pass.
    /// </summary>
    public async Task<bool> TryRestoreRememberedSessionAsync(CancellationToken cancellationToken = default)
    {
        // Cleared first so a failed or online restore never keeps a previous offline marker.
        IsOfflineSession = false;
        var memberId = _authState.MemberId;
        // A missing remember flag or member, or Firebase not being the password authority, logs
        // out. Logout clears the stored state so a half-remembered session is not kept.
        if (!_authState.RememberMe || string.IsNullOrWhiteSpace(memberId) || !UsesFirebasePasswordAuthority)
        {
            Logout();
            return false;
        }

        try
        {
            await EnsureDatabaseReadyAsync().ConfigureAwait(false);
            // With no internet reported, Firebase is not contacted at all and the offline cache
            // decides.
            if (IsInternetUnavailable()) return await RestoreOfflineAuthorizationAsync(memberId, cancellationToken).ConfigureAwait(false);

            // The null-forgiving use is covered by UsesFirebasePasswordAuthority, which was
            // checked above and requires the session. An empty token throws a non-transient
            // exception, so it reaches the general catch and logs out.
            var idToken = await _firebaseUserSession!.GetIdTokenAsync(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(idToken))
                throw new FirebaseAuthenticationException(
                    "SESSION_EXPIRED",
                    "Your remembered sign-in is no longer valid.",
                    HttpStatusCode.Unauthorized);

            // Any status other than Linked throws a non-transient exception, which logs the
            // session out.
            if (_firebaseIdentityLinkService is not null)
            {
                var linkStatus = await _firebaseIdentityLinkService.LinkCurrentUserAsync(cancellationToken).ConfigureAwait(false);
                if (linkStatus != FirebaseIdentityLinkStatus.Linked)
                    throw new InvalidOperationException("The remembered account could not refresh its CharitySync identity link.");
            }

            // A hydration failure is only logged. Restore continues with the organization access
            // already stored locally.
            if (_firebaseMemberBootstrapService is not null)
            {
                try
                {
                    await _firebaseMemberBootstrapService.HydrateCurrentMemberAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    _logger?.LogWarning(
                        exception,
                        "The remembered session could not refresh its local organization access projection; retained authorization will be used.");
                }
            }

            // Zero organizations throws, so a member removed from every organization is logged out
            // rather than restored.
            var organizations = await _context.GetOrganizationsForMemberAsync(memberId).ConfigureAwait(false);
            if (organizations.Count == 0)
                throw new InvalidOperationException("The remembered account no longer has access to an organization.");

            // A persisted project must not be reusable after the user's online
            // plan or access was revoked. The cache is bounded for offline use;
            // it is never an independent source of authorization.
            if (_entitlements?.Enabled == true) await _entitlements.RefreshAsync(memberId, cancellationToken).ConfigureAwait(false);

            _authState.IsAuthenticated = true;
            return true;
        }
        catch (Exception exception) when (IsTransientConnectivityFailure(exception))
        {
            _logger?.LogInformation(
                exception,
                "Firebase could not be reached while restoring member reference {MemberReference}; attempting the authorized offline cache.",
                DiagnosticPrivacy.Reference(memberId));
            return await RestoreOfflineAuthorizationAsync(memberId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger?.LogInformation(
                exception,
                "Remembered Firebase session could not be restored for member reference {MemberReference}.",
                DiagnosticPrivacy.Reference(memberId));
            Logout();
            return false;
        }
    }

    /// <summary>
    /// Offline restore requires a persisted Firebase session and at least one organization. With
    /// licensing on, it also requires at least one accessible view across all organizations. Each
    /// failure logs out and returns false.
    /// </summary>
    private async Task<bool> RestoreOfflineAuthorizationAsync(string memberId, CancellationToken cancellationToken)
    {
        if (_firebaseUserSession is null || !await _firebaseUserSession.HasPersistedSessionAsync(cancellationToken).ConfigureAwait(false))
        {
            Logout();
            return false;
        }

        var organizations = await _context.GetOrganizationsForMemberAsync(memberId).ConfigureAwait(false);
        if (organizations.Count == 0)
        {
            Logout();
            return false;
        }

        // The notice is set after Logout because Logout resets FirebaseIdentityNotice to null.
        if (_entitlements?.Enabled == true && (await GetAccessibleViewsAsync(memberId, null).ConfigureAwait(false)).Count == 0)
        {
            Logout();
            FirebaseIdentityNotice = "Connect to the internet and sign in to refresh this organization's plan and access. Saved changes remain on this device.";
            return false;
        }

        _authState.IsAuthenticated = true;
        FirebaseIdentityNotice = null;
        IsOfflineSession = true;
        _logger?.LogInformation("Restored the authorized offline session for member reference {MemberReference}.", DiagnosticPrivacy.Reference(memberId));
        return true;
    }

    /// <summary>
    /// Any network state other than Internet counts as unavailable, including ConstrainedInternet,
    /// Local and Unknown. If the connectivity API itself throws, false is returned, so the online
    /// path is attempted.
    /// </summary>
    private static bool IsInternetUnavailable()
    {
        try
        {
            return Microsoft.Maui.Networking.Connectivity.Current.NetworkAccess != Microsoft.Maui.Networking.NetworkAccess.Internet;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A TaskCanceledException counts as transient only when its token was not canceled, as happens
    /// with an HttpClient timeout. A cancellation the caller asked for is not treated as a
    /// connectivity failure.
    /// </summary>
    private static bool IsTransientConnectivityFailure(Exception exception)
        => exception is HttpRequestException or TimeoutException
           || exception is TaskCanceledException canceled && !canceled.CancellationToken.IsCancellationRequested;

    // Firebase Auth is the login authority.
    private bool UsesFirebasePasswordAuthority
        => _firebaseOptions?.Enabled == true
           && _firebaseOptions.FirebaseAuthoritativeAuthentication
           && _firebaseUserSession is not null;

    /// <summary>
    /// Confirms the current member's password by signing in again with the member's primary email.
    /// A Firebase rejection returns false; any other exception propagates. This needs only a
    /// session, not UsesFirebasePasswordAuthority.
    /// </summary>
    public async Task<bool> ReauthenticateCurrentUserAsync(string password, CancellationToken cancellationToken = default)
    {
        var memberId = GetCurrentMemberId();
        password ??= string.Empty;
        if (string.IsNullOrWhiteSpace(memberId) || password.Length == 0 || _firebaseUserSession is null) return false;

        var email = await _context.GetPrimaryEmailForMemberAsync(memberId).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(email)) return false; // Never fall back to a local member-id/password comparison.
        try
        {
            await _firebaseUserSession.SignInAsync(email, password, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (FirebaseAuthenticationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Remember-aware login. When offline with a remembered member, it first tries the offline
    /// cache if the typed username matches that member's primary email. Otherwise it signs in
    /// online, and if that fails transiently it falls back to the cache again.
    /// </summary>
    public async Task<(bool IsSuccess, List<string> AccessibleViews, bool RequiresPasswordReset)> AuthenticateUser(
        string username,
        string password,
        bool rememberMe)
    {
        username = (username ?? string.Empty).Trim();
        password ??= string.Empty;
        // Captured before the inner overload clears MemberId, because the catch block below needs
        // the previous member to attempt an offline fallback.
        var rememberedMemberId = _authState.MemberId;
        var wasRemembered = _authState.RememberMe;
        // Preserve the last online access snapshot until a new login proves
        // the user. A resumed device can then enter its own project directly.
        if (IsInternetUnavailable() && _authState.RememberMe && !string.IsNullOrWhiteSpace(rememberedMemberId) &&
            !string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password))
        {
            // The email is trimmed and compared to the trimmed username ignoring case. If there is
            // no match, or the offline restore fails, execution continues to the online attempt
            // below.
            var email = await _context.GetPrimaryEmailForMemberAsync(rememberedMemberId).ConfigureAwait(false);
            if (string.Equals(email?.Trim(), username, StringComparison.OrdinalIgnoreCase)
                && await RestoreOfflineAuthorizationAsync(rememberedMemberId, CancellationToken.None).ConfigureAwait(false))
                return (true, await GetAccessibleViewsAsync(rememberedMemberId, null).ConfigureAwait(false), false);
        }

        try
        {
            var result = await AuthenticateUser(username, password).ConfigureAwait(false);
            // A failed online attempt sets RememberMe to false, so the device stops treating the
            // member as remembered.
            _authState.RememberMe = result.IsSuccess && rememberMe;
            return result;
        }
        catch (Exception exception) when (IsTransientConnectivityFailure(exception) && wasRemembered && !string.IsNullOrWhiteSpace(rememberedMemberId))
        {
            _authState.MemberId = rememberedMemberId;
            _authState.RememberMe = true;
            var email = await _context.GetPrimaryEmailForMemberAsync(rememberedMemberId).ConfigureAwait(false);
            if (string.Equals(email?.Trim(), username, StringComparison.OrdinalIgnoreCase)
                && await RestoreOfflineAuthorizationAsync(rememberedMemberId, CancellationToken.None).ConfigureAwait(false))
                return (true, await GetAccessibleViewsAsync(rememberedMemberId, null).ConfigureAwait(false), false);
            throw;
        }
    }

    /// <summary>
    /// Clears the notice, the offline flag, the authenticated flag and the member first. A rejected
    /// attempt therefore never leaves the previous member signed in.
    /// </summary>
    public async Task<(bool IsSuccess, List<string> AccessibleViews, bool RequiresPasswordReset)> AuthenticateUser(
        string username,
        string password)
    {
        FirebaseIdentityNotice = null;
        IsOfflineSession = false;
        _authState.IsAuthenticated = false;
        _authState.MemberId = null;

        await EnsureDatabaseReadyAsync().ConfigureAwait(false);

        username = (username ?? string.Empty).Trim();
        password = password ?? string.Empty;

        // Whitespace-only names or passwords are rejected before any Firebase call.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            return (false, [], false);

        // Password verification is never attempted locally.
        if (!UsesFirebasePasswordAuthority)
        {
            FirebaseIdentityNotice = "Online account sign-in is required. Older device-only passwords are no longer supported.";
            return (false, [], false);
        }

        // Transient network exceptions from this call are not caught here, so they reach the
        // remember-aware overload's fallback.
        return await AuthenticateWithFirebaseAsync(username, password).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the login workflow, stores the member, verifies entitlements when licensing is on, and
    /// only then marks the session authenticated and lists views across all organizations.
    /// </summary>
    private async Task<(bool IsSuccess, List<string> AccessibleViews, bool RequiresPasswordReset)> AuthenticateWithFirebaseAsync(
        string username,
        string password)
    {
        if (_firebaseLoginWorkflow is null)
        {
            FirebaseIdentityNotice = "Online sign-in services are not available in this build.";
            return (false, new(), false);
        }

        var result = await _firebaseLoginWorkflow.AuthenticateAsync(username, password).ConfigureAwait(false);

        // The workflow's notice is copied even on success, so a successful sign-in can still carry
        // a message.
        FirebaseIdentityNotice = result.Notice;
        if (!result.Success || string.IsNullOrWhiteSpace(result.MemberId))
            return (false, new(), result.RequiresPasswordReset);

        // The member is stored before the entitlement check. If that check fails, Logout below
        // clears it again.
        _authState.MemberId = result.MemberId;
        if (_entitlements?.Enabled == true)
        {
            // Transient failures are excluded by the filter, so they propagate to the caller
            // instead of logging out here.
            try { await _entitlements.RefreshAsync(result.MemberId).ConfigureAwait(false); }
            catch (Exception exception) when (!IsTransientConnectivityFailure(exception))
            {
                _logger?.LogWarning(exception, "Organization access proof could not be verified after sign-in.");
                Logout(); // Never retain Firebase or local access after an unverifiable sign-in.
                // Set after Logout, because Logout clears the notice.
                FirebaseIdentityNotice = "Your sign-in was verified, but the current plan and access could not be verified. Reconnect and retry. Saved changes remain on this device.";
                return (false, new(), false);
            }
        }
        _authState.IsAuthenticated = true;

        // A null organization id gives the member's views combined across every organization.
        var accessibleViews = await GetAccessibleViewsAsync(result.MemberId, null).ConfigureAwait(false);
        return (true, accessibleViews, false);
    }

    /// <summary>
    /// Registration needs Firebase to be the password authority. Any current session is logged out
    /// first, then identity creation is delegated to the onboarding service, whose result is
    /// returned unchanged.
    /// </summary>
    public async Task<(bool IsSuccess, string Message)> RegisterAsync(
        string email,
        string password,
        string firstName,
        string lastName,
        string phoneNumber)
    {
        if (!UsesFirebasePasswordAuthority || _firebaseUserSession is null)
            return (false, "Account registration is unavailable in this build.");

        Logout();

        var registration = await AccountOnboardingService.RegisterIdentityAsync(_firebaseUserSession, email, password)
            .ConfigureAwait(false);
        return (registration.Success, registration.Message);
    }

    /// <summary>
    /// Returns an empty array when no member is stored. An organization reached through more than
    /// one pair appears once, matched by id ignoring case.
    /// </summary>
    public async Task<IReadOnlyList<OrganizationEntity>> GetOrganizationsForCurrentUserAsync()
    {
        await EnsureDatabaseReadyAsync().ConfigureAwait(false);

        var memberId = GetCurrentMemberId();
        if (string.IsNullOrWhiteSpace(memberId))
            return Array.Empty<OrganizationEntity>();

        var organizations = await _context.GetOrganizationsForMemberAsync(memberId).ConfigureAwait(false);
        return organizations
            .Select(pair => pair.Organization)
            .DistinctBy(org => org.OrganizationId, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // Backward-compatible overload for old callers that still ask only for the current user.
    public async Task<List<string>> GetAccessibleViewsForCurrentUserAsync()
    {
        await EnsureDatabaseReadyAsync().ConfigureAwait(false);

        var currentMemberId = GetCurrentMemberId();
        // With no organization id, the views are combined across all of the member's
        // organizations.
        return string.IsNullOrWhiteSpace(currentMemberId)
            ? new List<string>()
            : await GetAccessibleViewsAsync(currentMemberId, null).ConfigureAwait(false);
    }

    // Preferred overload for organization-aware screens, so the UI no longer has to
    // make member access decisions.
    public async Task<List<string>> GetAccessibleViewsForCurrentUserAsync(string? organizationId)
    {
        await EnsureDatabaseReadyAsync().ConfigureAwait(false);

        var currentMemberId = GetCurrentMemberId();
        // Unlike the parameterless overload, a missing organization id returns no views instead of
        // the all-organization view.
        if (string.IsNullOrWhiteSpace(currentMemberId) || string.IsNullOrWhiteSpace(organizationId))
            return new List<string>();

        return await GetAccessibleViewsAsync(currentMemberId, organizationId).ConfigureAwait(false);
    }

    /// <summary>
    /// The database readiness step is reached through GetLocalViewAccessAsync, so it is not
    /// repeated here.
    /// </summary>
    public Task<List<string>> GetAccessibleViewsForMemberAsync(string memberId, string? organizationId)
    {
        if (string.IsNullOrWhiteSpace(memberId) || string.IsNullOrWhiteSpace(organizationId))
            return Task.FromResult(new List<string>());

        return GetAccessibleViewsAsync(memberId, organizationId);
    }

    /// <summary>
    /// Returns an empty case-insensitive dictionary for a missing member or organization. Otherwise
    /// it returns the full licensed level map.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, ViewAccessLevel>> GetEffectiveViewAccessForMemberAsync(
        string memberId, string? organizationId)
    {
        if (string.IsNullOrWhiteSpace(memberId) || string.IsNullOrWhiteSpace(organizationId))
            return new Dictionary<string, ViewAccessLevel>(StringComparer.OrdinalIgnoreCase);

        return await GetEffectiveViewAccessAsync(memberId, organizationId).ConfigureAwait(false);
    }

    /// <summary>
    /// The result follows the order of ViewCandidates, not the order of the grants.
    /// </summary>
    private async Task<List<string>> GetAccessibleViewsAsync(string memberId, string? organizationId)
    {
        var permissions = await GetEffectiveViewAccessAsync(memberId, organizationId).ConfigureAwait(false);
        // Read is the first explicit restriction. Keep None internal so current
        // screens can continue to check a view name without understanding levels.
        return ViewCandidates.Where(viewName => permissions.GetValueOrDefault(viewName) >= ViewAccessLevel.Read).ToList();
    }

    public async Task<ViewAccessLevel> GetViewAccessLevelForCurrentUserAsync(string viewName, string? organizationId = null)
    {
        await EnsureDatabaseReadyAsync().ConfigureAwait(false);
        var memberId = GetCurrentMemberId();
        return string.IsNullOrWhiteSpace(memberId)
            ? ViewAccessLevel.None
            : await GetViewAccessLevelAsync(memberId, viewName, organizationId).ConfigureAwait(false);
    }

    /// <summary>
    /// The lookup ignores case, because every dictionary returned by the effective-access path is
    /// built with OrdinalIgnoreCase. A null organization id combines roles from all organizations.
    /// </summary>
    public async Task<ViewAccessLevel> GetViewAccessLevelAsync(string memberId, string viewName, string? organizationId = null)
    {
        if (string.IsNullOrWhiteSpace(memberId) || string.IsNullOrWhiteSpace(viewName))
            return ViewAccessLevel.None;

        var permissions = await GetEffectiveViewAccessAsync(memberId, organizationId).ConfigureAwait(false);
        return permissions.GetValueOrDefault(viewName, ViewAccessLevel.None);
    }

    /// <summary>
    /// Edit is required; Read alone returns false.
    /// </summary>
    public async Task<bool> CanEditViewAsync(string memberId, string viewName, string? organizationId = null)
        => (await GetViewAccessLevelAsync(memberId, viewName, organizationId).ConfigureAwait(false)) >= ViewAccessLevel.Edit;

    public Task<bool> HasAccessToViewAsync(string memberId, string viewName) =>
        HasAccessToViewAsync(memberId, viewName, null);

    /// <summary>
    /// Read or higher counts as access, so None and a missing view return false.
    /// </summary>
    public async Task<bool> HasAccessToViewAsync(string memberId, string viewName, string? organizationId)
    {
        await EnsureDatabaseReadyAsync().ConfigureAwait(false);
        return (await GetViewAccessLevelAsync(memberId, viewName, organizationId).ConfigureAwait(false)) >= ViewAccessLevel.Read;
    }

    // Identity only proves who the member is; RoleToView proves what it may use.
    private async Task<Dictionary<string, ViewAccessLevel>> GetEffectiveViewAccessAsync(string memberId, string? organizationId)
    {
        // Local role data is computed first, and licensing can only change it afterwards. The
        // admin-explorer ceiling is applied to the entitlement result and re-keyed
        // case-insensitively.
        var permissions = await GetLocalViewAccessAsync(memberId, organizationId).ConfigureAwait(false);
        // Licensing may only lower the application access above.
        if (_entitlements?.Enabled != true) return permissions;
        return (await _entitlements.RestrictAsync(memberId, organizationId, permissions).ConfigureAwait(false))
            .ToDictionary(pair => pair.Key, pair => LicensedViewCeiling(pair.Key, pair.Value), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds a view-to-level map from roles. It combines roles linked straight to the member with
    /// roles held through approved memberships, takes the highest grant per view, raises Direct_
    /// roles to Edit, and adds a SelfCheckInView floor for licensed organization members.
    /// </summary>
    private async Task<Dictionary<string, ViewAccessLevel>> GetLocalViewAccessAsync(string memberId, string? organizationId)
    {
        await EnsureDatabaseReadyAsync().ConfigureAwait(false);

        if (string.IsNullOrWhiteSpace(memberId))
            return new Dictionary<string, ViewAccessLevel>(StringComparer.OrdinalIgnoreCase);

        // A separate context per call, disposed on return, so these queries do not share tracking
        // state with the shared context.
        await using var ctx = await _factory.CreateDbContextAsync().ConfigureAwait(false);

        // The admin check ignores the organization filter. An Application Admin role in any
        // organization gives Edit on every candidate view, and the rest of the method is skipped.
        var isApplicationAdmin = await (
                from link in ctx.RoleToMemberXrefs
                join role in ctx.Roles on link.RoleId equals role.RoleId
                where link.MemberId == memberId &&
                      !link.IsDeleted &&
                      !role.IsDeleted &&
                      role.RoleName == "Application Admin"
                select link.RoleToMemberXrefId)
            .AnyAsync().ConfigureAwait(false);

        if (isApplicationAdmin)
            return ViewCandidates.ToDictionary(viewName => viewName, _ => ViewAccessLevel.Edit, StringComparer.OrdinalIgnoreCase);

        // Roles with an empty organization id count everywhere. A null organizationId keeps roles
        // from every organization.
        var memberRoleIds = await (
                from link in ctx.RoleToMemberXrefs
                join role in ctx.Roles on link.RoleId equals role.RoleId
                where link.MemberId == memberId &&
                      !link.IsDeleted &&
                      !role.IsDeleted &&
                      (string.IsNullOrEmpty(role.OrganizationId) ||
                       organizationId == null || role.OrganizationId == organizationId)
                select link.RoleId)
            .ToListAsync()
            .ConfigureAwait(false);

        // This is a query, not a list. It is composed into the role lookup below and executed
        // again by AnyAsync, and only approved, non-deleted memberships pass.
        var membershipIds = ctx.OrganizationMemberships
            .AsNoTracking()
            .Where(link => link.MemberId == memberId && link.Status == OrganizationMembershipStatus.Approved && !link.IsDeleted);

        if (!string.IsNullOrWhiteSpace(organizationId))
            membershipIds = membershipIds.Where(link => link.OrganizationId == organizationId);

        var membershipIdList = membershipIds.Select(link => link.OrganizationMembershipId);
        var membershipRoleIds = await ctx.OrganizationMemberRoles
            .Where(link =>
                link.OrganizationMembershipId != null &&
                membershipIdList.Contains(link.OrganizationMembershipId) &&
                !link.IsDeleted)
            .Select(link => link.RoleId)
            .ToListAsync()
            .ConfigureAwait(false);

        var roleIds = memberRoleIds.Concat(membershipRoleIds).Distinct().ToList();
        // Evaluated only when licensing is on; otherwise the short-circuit skips the query and the
        // value is false.
        var isActiveOrganizationMember = _entitlements?.Enabled == true
            && await membershipIds.AnyAsync().ConfigureAwait(false);
        // With no roles, a licensed, approved member still gets Read on SelfCheckInView; everyone
        // else gets an empty map.
        if (roleIds.Count == 0)
            return isActiveOrganizationMember
                ? new(StringComparer.OrdinalIgnoreCase) { ["SelfCheckInView"] = ViewAccessLevel.Read }
                : new Dictionary<string, ViewAccessLevel>(StringComparer.OrdinalIgnoreCase);

        // Grants come only from mappings and view names that are not deleted.
        var grants = await (
                from mapping in ctx.RoleToViewXrefs
                join view in ctx.ViewNames on mapping.ViewNameId equals view.ViewNameId
                where roleIds.Contains(mapping.RoleId) && !mapping.IsDeleted && !view.IsDeleted
                select new { ViewName = view.ViewName, AccessLevel = mapping.AccessLevel })
            .AsNoTracking()
            .ToListAsync()
            .ConfigureAwait(false);

        // Combine overlapping roles by escalating, never by accidental default.
        var permissions = grants.GroupBy(grant => grant.ViewName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Max(grant => grant.AccessLevel), StringComparer.OrdinalIgnoreCase);

        // A role named Direct_ followed by a view name grants Edit on that view. For example,
        // Direct_BudgetView gives BudgetView Edit, even when no RoleToView row exists. A bare
        // Direct_ name yields an empty view name and is skipped.
        var directViews = await ctx.Roles
            .AsNoTracking()
            .Where(role => roleIds.Contains(role.RoleId) && !role.IsDeleted && role.RoleName.StartsWith("Direct_"))
            .Select(role => role.RoleName)
            .ToListAsync()
            .ConfigureAwait(false);
        foreach (var viewName in directViews.Select(name => name.Substring("Direct_".Length))
            .Where(name => !string.IsNullOrWhiteSpace(name)))
        {
            // This only raises a level. A view already at Edit or higher keeps its level.
            if (permissions.GetValueOrDefault(viewName) < ViewAccessLevel.Edit) permissions[viewName] = ViewAccessLevel.Edit;
        }
        // Raises SelfCheckInView to Read only when it is below Read, so a higher grant is kept.
        if (isActiveOrganizationMember && permissions.GetValueOrDefault("SelfCheckInView") < ViewAccessLevel.Read)
            permissions["SelfCheckInView"] = ViewAccessLevel.Read;
        return permissions;
    }

    /// <summary>
    /// Clears entitlements, the offline flag, the notice, the stored member and remember flag, and
    /// signs out of Firebase.
    /// </summary>
    public void Logout()
    {
        _entitlements?.ClearSession();
        IsOfflineSession = false;
        FirebaseIdentityNotice = null;
        _authState.Clear();
        _firebaseUserSession?.SignOut();
    }

    /// <summary>
    /// Changes the password through Firebase after local validation, then clears the member's
    /// required-reset flag and signs out. The validation order is: fields present, strength rule,
    /// Firebase authority, and the member found by email.
    /// </summary>
    public async Task<(bool IsSuccess, string Message)> ResetPasswordAsync(string email, string currentPassword, string newPassword)
    {
        await EnsureDatabaseReadyAsync().ConfigureAwait(false);

        email = (email ?? string.Empty).Trim();
        currentPassword = currentPassword ?? string.Empty;
        newPassword = newPassword ?? string.Empty;

        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(currentPassword) || string.IsNullOrWhiteSpace(newPassword))
            return (false, "Email, current password, and new password are required.");

        // At least 8 characters, one digit and one character outside A-Z, a-z and 0-9. For
        // example, "abcdefg1!" passes, while "abcdefgh1" fails for lacking a special character; a
        // space or an accented letter counts as special.
        if (newPassword.Length < 8 || !System.Text.RegularExpressions.Regex.IsMatch(newPassword, @"\d") ||
            !System.Text.RegularExpressions.Regex.IsMatch(newPassword, @"[^A-Za-z0-9]"))
            return (false, "Password must be at least 8 characters and include a number and a special character.");

        if (!UsesFirebasePasswordAuthority || _firebaseUserSession is null)
            return (false, "Password changes are unavailable in this build.");

        var memberId = await _context.GetMemberIdByEmailAsync(email).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(memberId))
            return (false, "Account not found.");

        try
        {
            // A rejection of the current password and any other failure return different messages.
            await _firebaseUserSession.ChangePasswordAsync(email, currentPassword, newPassword).ConfigureAwait(false);
        }
        catch (FirebaseAuthenticationException exception)
        {
            _logger?.LogInformation(exception, "Firebase password change was rejected for member reference {MemberReference}.", DiagnosticPrivacy.Reference(memberId));
            return (false, "The current password was not accepted.");
        }
        catch (Exception exception)
        {
            _logger?.LogWarning(exception, "Firebase password change failed for member reference {MemberReference}.", DiagnosticPrivacy.Reference(memberId));
            return (false, "The password could not be updated.");
        }

        // Up to three attempts to clear the required-reset flag, waiting 100 ms after the first
        // failure and 200 ms after the second, with no wait after the third.
        if (_firebasePasswordResetPolicyService is not null)
        {
            Exception? policyFailure = null;
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    await _firebasePasswordResetPolicyService.SetRequiredAsync(memberId, false).ConfigureAwait(false);
                    policyFailure = null;
                    break;
                }
                catch (Exception exception)
                {
                    policyFailure = exception;
                    _logger?.LogWarning(exception, "Firebase password-reset policy clear attempt {Attempt} failed for member reference {MemberReference}.", attempt, DiagnosticPrivacy.Reference(memberId));
                    if (attempt < 3)
                        await Task.Delay(TimeSpan.FromMilliseconds(100 * attempt)).ConfigureAwait(false);
                }
            }

            // The result is still success, because the Firebase password has already changed; only
            // the flag clear failed.
            if (policyFailure is not null)
            {
                _firebaseUserSession.SignOut();
                return (true, "Password updated, but CharitySync could not clear the required-reset flag after three attempts. Use the new password at Login; if another reset is requested, ask an administrator to use Member Login Repair.");
            }
        }

        // Signing out here means the user has to sign in again with the new password.
        _firebaseUserSession.SignOut();
        return (true, "Password updated. Please sign in with the new password.");
    }

    /// <summary>
    /// This needs only a session, not UsesFirebasePasswordAuthority. On failure, the exception's
    /// message is returned as the user-facing text.
    /// </summary>
    public async Task<(bool IsSuccess, string Message)> SendPasswordResetEmailAsync(string email)
    {
        email = (email ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(email)) return (false, "Enter the account email address first.");
        if (_firebaseUserSession is null) return (false, "Password recovery is unavailable in this build.");
        try
        {
            await _firebaseUserSession.SendPasswordResetEmailAsync(email).ConfigureAwait(false);
            return (true, "The password-reset request was accepted. Check the inbox and spam folder, choose a new password from the email, then return to Login and use it.");
        }
        catch (Exception exception)
        {
            _logger?.LogWarning(exception, "Firebase password-reset email request failed.");
            return (false, exception.Message);
        }
    }

    /// <summary>
    /// A no-op when the member, the organization or the initialization service is missing;
    /// otherwise it delegates with the same cancellation token.
    /// </summary>
    public Task RunPostLoginTasksAsync(string memberId, string organizationId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(memberId) ||
            string.IsNullOrWhiteSpace(organizationId) ||
            _appInitializationService is null)
        {
            return Task.CompletedTask;
        }

        return _appInitializationService.RunPostLoginTasksAsync(memberId, organizationId, cancellationToken);
    }

    /// <summary>
    /// Returns a completed task when no initialization service exists. Most public access and login
    /// methods await this before touching the database.
    /// </summary>
    private Task EnsureDatabaseReadyAsync() =>
        _appInitializationService?.EnsureDatabaseReadyAsync() ?? Task.CompletedTask;
}
