/*
 * Runs one incremental synchronization cycle for the selected organization. It pushes a bounded
 * batch of queued local outbox commands to the sync command endpoint, then pulls remote changes,
 * and sends a RemoteDataChangedMessage when any table changed. SetActiveOrganization keeps the
 * chosen organization and a cancellation source as a pair under a lock. Each run copies that pair,
 * links the scope token with the caller's token and runs through the coordinator, so switching
 * organization cancels work already in flight. Each push goes through
 * SendCommandWithVersionRebaseAsync, and its failures are sorted into retry, defer, review or fail
 * outcomes. Static helpers retire superseded or obsolete pending commands and requeue legacy
 * authorization failures before they are sent.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Messages;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;

namespace CharitySync.Services;

public sealed partial class FirebaseIncrementalSyncService(
    IDbContextFactory<CharitySyncDbContext> contextFactory,
    HttpClient httpClient,
    IFirebaseIdTokenProvider tokenProvider,
    IFirebaseSyncScopeProvider scopeProvider,
    IFirebaseRemoteSnapshotService remoteSnapshotService,
    IFirebaseMemberBootstrapService memberBootstrapService,
    ILocalDataCleanupService cleanupService,
    IGlobalSyncStatusService syncStatus,
    IFirebaseSyncMetricsService syncMetrics,
    IFirebaseDailyUsageGuard dailyUsageGuard,
    SyncTableDomainRegistry domainRegistry,
    IFirebaseSyncCoordinator syncCoordinator,
    IOptions<FirebaseSyncOptions> options,
    ILogger<FirebaseIncrementalSyncService> logger,
    IFinancialGroupOutboxProcessor? financialGroupOutbox = null,
    IFinancialPostingService? financialPosting = null,
    IOrganizationEntitlementService? entitlements = null,
    ICurrentMemberContext? currentMember = null) : IFirebaseIncrementalSyncService
{
    /// <summary>
    /// Retry ceiling for outbox rows. The daily-limit, participant-reference and connection paths
    /// raise AttemptCount to at least this value, and RequeueLegacyAuthorizationFailuresAsync only
    /// selects rows at or above it.
    /// </summary>
    private const int MaximumOutboxAttempts = 5;
    /// <summary>
    /// The rebase loop runs attempt 0 through 3, so a record can be posted up to four times on
    /// version conflicts. The single token refresh is extra because it undoes its own attempt
    /// increment.
    /// </summary>
    private const int MaximumVersionRebaseAttempts = 3;
    /// <summary>
    /// Passed to GetOutboxCandidatesAsync as the size of the batch that PushOutboxAsync works
    /// through in one cycle.
    /// </summary>
    internal const int MaximumOutboxMessagesPerSynchronization = 20;
    /// <summary>
    /// Used as the per-call limit for both the pending financial postings and the financial group
    /// outbox, so together they can handle up to eight groups before the row queue.
    /// </summary>
    internal const int MaximumFinancialGroupsPerSynchronization = 4;
    /// <summary>
    /// Per-cycle bounds for the pull side. The byte budget is computed as a long: 8 * 1024 * 1024 =
    /// 8,388,608 bytes.
    /// </summary>
    internal const int MaximumDeltaPagesPerSynchronization = 5;
    internal const int MaximumPullRequestsPerSynchronization = 120;
    internal const long MaximumPullResponseBytesPerSynchronization = 8L * 1024 * 1024;
    /// <summary>
    /// These texts are stored in outbox LastError and some are matched back later. For example,
    /// RequeueLegacyAuthorizationFailuresAsync selects rows whose LastError equals
    /// LegacyMemberMembershipPermissionError, so changing any wording changes which stored rows are
    /// recognised.
    /// </summary>
    private const string LegacyVersionConflictError =
        "Version conflict. The current server record was retained for review.";
    private const string ProtocolRecoveryInProgressError =
        "Retrying version conflict after the 1.1.19 protocol upgrade.";
    private const string ProtocolRecoveryFailedError =
        "Conflict remained after the 1.1.19 protocol recovery attempt. The current server record was retained for review.";
    private const string OrganizationScopeResolutionError =
        "The record's organization could not be determined safely.";
    private const string RoleScopeRecoveryInProgressError =
        "Retrying after the role-to-organization scope resolver upgrade.";
    private const string LegacyMemberMembershipPermissionError =
        "This change was not uploaded because your edit access changed. Refresh your role access before trying again.";
    private const string MemberMembershipPermissionRecoveryInProgressError =
        "Retrying the People roster membership after the Firebase authorization upgrade.";
    private const string MemberMembershipPermissionRecoveryFailedError =
        "The People roster membership is still not authorized after the automatic upgrade retry.";
    private const string OrganizationAdministrationPermissionRecoveryInProgressError =
        "Retrying the organization administration change after the Firebase authorization upgrade.";
    private const string OrganizationAdministrationPermissionRecoveryFailedError =
        "The organization administration change is still not authorized after the automatic upgrade retry.";
    private const string AuthorizationAlignmentRecoveryInProgressError =
        "Retrying after the Data Administration authorization alignment.";
    private const string AuthorizationAlignmentRecoveryFailedError =
        "This change is still not authorized after the automatic Data Administration alignment retry.";
    private const string RetiredAutomaticMemberRoleMessage =
        "Obsolete automatic Member role assignment retired. Manage login access in Organization Administration.";
    /// <summary>
    /// Stands in for a null organization id in grouping keys, permission keys and logs, so every
    /// organization-less row falls into the same bucket.
    /// </summary>
    private const string GlobalScope = "__global__";
    private const string PayloadIntegrityVersion = "payload-v3";
    private const int MaximumSnapshotTablesPerBatch = 12;
    private const int MaximumRowsPerBatchedSnapshotTable = 50;
    private const int MaximumEstimatedRowsPerSnapshotBatch = 200;

    /// <summary>
    /// Options are read once, when the service is constructed; later option changes do not reach
    /// this instance.
    /// </summary>
    private readonly FirebaseSyncOptions _options = options.Value;
    /// <summary>
    /// Guards _activeOrganizationId and _activeScopeCancellation together, so a reader never sees
    /// one organization paired with another organization's token.
    /// </summary>
    private readonly object _activeScopeLock = new();
    private string? _activeOrganizationId;
    /// <summary>
    /// Replaced, never reset, on each organization change. Runs that already copied the old token
    /// see it cancelled, while new runs get a fresh one.
    /// </summary>
    private CancellationTokenSource _activeScopeCancellation = new();

    /// <summary>
    /// Normalises the id, returns early when it matches the current one, and otherwise swaps in a
    /// new cancellation source and cancels the old one. Example: " Org1 " is stored as "Org1"; a
    /// later call with "org1" changes nothing and cancels nothing.
    /// </summary>
    public void SetActiveOrganization(string? organizationId)
    {
        // Null, empty and whitespace-only ids all become null, which later makes every
        // synchronization call skip.
        organizationId = string.IsNullOrWhiteSpace(organizationId) ? null : organizationId.Trim();
        CancellationTokenSource? previous = null;
        lock (_activeScopeLock)
        {
            // Ordinal ignore-case comparison, so a change that only alters casing keeps the
            // running sync and its token.
            if (string.Equals(_activeOrganizationId, organizationId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            previous = _activeScopeCancellation;
            _activeScopeCancellation = new CancellationTokenSource();
            _activeOrganizationId = organizationId;
        }

        // Cancellation happens after the lock is released. Callbacks registered on the old token
        // run synchronously during Cancel, and they would otherwise run while the lock is held.
        previous.Cancel();
        previous.Dispose();
        logger.LogInformation(
            "Incremental synchronization scope changed to organization {OrganizationId}.",
            organizationId ?? "<none>");
    }

    /// <summary>
    /// Pushes and pulls the active organization, adding global tables only when includeGlobal is
    /// true.
    /// </summary>
    public Task SynchronizeActiveOrganizationAsync(
        bool includeGlobal = false,
        CancellationToken cancellationToken = default)
        => SynchronizeSelectedScopeAsync(
            includeOrganization: true,
            includeGlobal,
            cancellationToken);

    /// <summary>
    /// Global-only pass. It still needs a selected organization, because
    /// SynchronizeSelectedScopeAsync returns early without one and that id is passed on to the
    /// core.
    /// </summary>
    public Task SynchronizeGlobalAsync(CancellationToken cancellationToken = default)
        => SynchronizeSelectedScopeAsync(
            includeOrganization: false,
            includeGlobal: true,
            cancellationToken);

    /// <summary>
    /// Copies the organization and scope token, then runs the core through the coordinator under a
    /// token linked to both the caller and the scope. Cancellations and failures are reported to
    /// syncStatus before they leave.
    /// </summary>
    private async Task SynchronizeSelectedScopeAsync(
        bool includeOrganization,
        bool includeGlobal,
        CancellationToken cancellationToken)
    {
        string? organizationId;
        CancellationToken activeScopeToken;
        // The id and the token are read in one locked step, so the token belongs to exactly the
        // organization being synchronized.
        lock (_activeScopeLock)
        {
            organizationId = _activeOrganizationId;
            activeScopeToken = _activeScopeCancellation.Token;
        }

        // Nothing is marked started or canceled when no organization is selected; the call simply
        // returns.
        if (string.IsNullOrWhiteSpace(organizationId))
        {
            logger.LogDebug("Incremental synchronization skipped because no organization is selected.");
            return;
        }

        // The linked token fires if either the caller cancels or SetActiveOrganization replaces
        // the scope source. Disposing it at the end of the method unregisters it from both
        // parents.
        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            activeScopeToken);
        try
        {
            // The core is handed to syncCoordinator as a delegate, together with the same linked
            // token, so the coordinator can also observe the cancellation.
            await syncCoordinator.ExecuteAsync(
                    () => SynchronizeCoreAsync(
                        organizationId,
                        includeOrganization,
                        includeGlobal,
                        linkedCancellation.Token),
                    linkedCancellation.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (activeScopeToken.IsCancellationRequested)
        {
            // This filtered clause must stay above the plain OperationCanceledException clause. A
            // cancel caused by an organization switch is recorded and swallowed, while a cancel
            // from the caller is recorded and rethrown below.
            await syncStatus.MarkSyncCanceledAsync().ConfigureAwait(false);
            logger.LogDebug(
                "Incremental synchronization for organization {OrganizationId} was canceled because the selected organization changed.",
                organizationId);
        }
        catch (OperationCanceledException)
        {
            await syncStatus.MarkSyncCanceledAsync().ConfigureAwait(false);
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure is recorded with its exception and rethrown, so the caller still
            // sees it.
            await syncStatus.MarkSyncFailedAsync(exception).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Order of work: get the ID token, mark the sync started, open one context, build the scope,
    /// replay pending financial groups, push the outbox, pull, notify, then mark completion. A
    /// missing token stops the run before anything is marked.
    /// </summary>
    private async Task SynchronizeCoreAsync(
        string organizationId,
        bool includeOrganization,
        bool includeGlobal,
        CancellationToken cancellationToken)
    {
        // One database context, sync scope and identity token serve the push and the pull.
        var token = await tokenProvider.GetIdTokenAsync(cancellationToken).ConfigureAwait(false);
        // A null or blank token ends the cycle silently before MarkSyncStarted, so status never
        // shows a sync that could not authenticate.
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }
        syncStatus.MarkSyncStarted();
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The scope is built from the same context that the push then uses to read and update
        // outbox rows.
        var scope = await scopeProvider.BuildCurrentAsync(db, cancellationToken).ConfigureAwait(false);
        // Saved whole-transaction postings left pending ("use Sync now to recover") and whole-group
        // outbox saves are sent again with their exact request, a few per cycle, before the row queue.
        var appliedFinancialTables = new HashSet<string>(StringComparer.Ordinal);
        // Runs only for organization passes with both a posting service and a known member id.
        // Each handled group's applied tables, with null treated as empty, are collected so that
        // the notification can report them.
        if (includeOrganization && financialPosting is not null && currentMember?.MemberId is { } memberId)
            foreach (var handled in await financialPosting.ProcessPendingAsync(organizationId, memberId, MaximumFinancialGroupsPerSynchronization, cancellationToken).ConfigureAwait(false))
                appliedFinancialTables.UnionWith(handled.AppliedTables ?? new HashSet<string>());
        // Same pattern for whole-group outbox saves. Tables gathered here and at the posting step
        // are merged into one set.
        if (includeOrganization && financialGroupOutbox is not null && currentMember?.MemberId is { } outboxMemberId)
            foreach (var handled in await financialGroupOutbox.ProcessPendingAsync(organizationId, outboxMemberId, MaximumFinancialGroupsPerSynchronization, cancellationToken).ConfigureAwait(false))
                appliedFinancialTables.UnionWith(handled.AppliedTables ?? new HashSet<string>());
        // For a global-only pass, a copy of the scope with no organization ids is made through the
        // record with-expression, so organization-bound outbox rows are not sent.
        var pushResult = await PushOutboxAsync(
                db,
                includeOrganization ? scope : scope with { OrganizationIds = Array.Empty<string>() },
                organizationId,
                includeGlobal,
                token,
                cancellationToken)
            .ConfigureAwait(false);
        // The pull receives the push count and a fresh 32-character hex identifier (Guid "N"
        // format), and starts on page 1 with no budget or cursor state carried in.
        var pulled = await PullOrganizationAsync(
                db,
                organizationId,
                token,
                cancellationToken,
                includeOrganization,
                includeGlobal,
                pushResult.Count,
                Guid.NewGuid().ToString("N"),
                allowAuthorizationRetry: true,
                pageNumber: 1,
                pullBudget: null,
                settledSnapshotSignals: null,
                requestedCursorStates: null)
            .ConfigureAwait(false);
        // A notification is attempted only when something happened. CreateRemoteChangeNotification
        // can still return null: for example, pushes with no pulled or applied table names give an
        // empty set, and then no message is sent.
        if ((pushResult.Count > 0 || pulled.ChangedTables.Count > 0 || pulled.ContainsExternalChanges || appliedFinancialTables.Count > 0)
            && CreateRemoteChangeNotification(
                organizationId,
                pulled.ChangedTables,
                pulled.ContainsExternalChanges,
                appliedFinancialTables) is { } notification)
        {
            // Delivered synchronously to recipients registered on the default weak-reference
            // messenger.
            WeakReferenceMessenger.Default.Send(notification);
        }
        // Completion is marked only after the push, the pull and the notification all succeed. An
        // exception skips this and reaches the failure handling in SynchronizeSelectedScopeAsync.
        await syncStatus.MarkSyncCompletedAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends one bounded batch of outbox rows in order. Each row is filtered by scope and earlier
    /// denials, prepared, posted and then removed, or its failure is classified. It returns the
    /// commands the server accepted and removed here; its Count feeds the pull and the notification
    /// test.
    /// </summary>
    private async Task<IReadOnlySet<SubmittedCommand>> PushOutboxAsync(
        CharitySyncDbContext db,
        FirebaseSyncScope scope,
        string? activeOrganizationId,
        bool includeGlobal,
        string token,
        CancellationToken cancellationToken)
    {
        // Only commands that reached the removal step are added; early continues and every catch
        // path leave this set unchanged.
        var submitted = new HashSet<SubmittedCommand>();
        // Each recovered flag lets its recovery path run once per cycle. The member, organization
        // administration and alignment flags also mark every later permission failure in the same
        // cycle as account-assisted.
        bool recoveredConflict = false;
        bool recoveredMemberMembership = false;
        bool recoveredOrganizationAdministration = false;
        bool recoveredAuthorizationAlignment = false;
        // Ids deliberately left alone this cycle. The daily-limit and connection handlers exclude
        // them when they reset the rest of the batch.
        var skippedMessageIds = new HashSet<string>(StringComparer.Ordinal);
        // Keys from PermissionScopeKey, compared case-insensitively. A later message whose key
        // matches is not sent at all.
        var permissionDeniedScopes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var messages = await GetOutboxCandidatesAsync(
                db,
                scope,
                MaximumOutboxMessagesPerSynchronization,
                cancellationToken)
            .ConfigureAwait(false);
        foreach (var message in messages)
        {
            // Rows whose organization the scope does not allow are passed over without any state
            // change.
            if (!scope.AllowsOrganization(message.OrganizationId))
            {
                continue;
            }
            // The lookup uses the key built from the message's own organization; entries are added
            // at the membership-changed and blanket-denial paths.
            if (permissionDeniedScopes.Contains(
                    PermissionScopeKey(message, organizationId: message.OrganizationId)))
            {
                continue;
            }
            // A null result means the row's organization could not be resolved.
            // AlignOutboxScopeAsync then tries to move pending work to the active organization,
            // and the row itself is not sent this cycle either way.
            var messageOrganizationId = scope.ResolveOrganizationId(message.OrganizationId);
            if (messageOrganizationId is null)
            {
                if (!await AlignOutboxScopeAsync(
                            db,
                            activeOrganizationId,
                            "Role scope changed before upload.")
                        .ConfigureAwait(false))
                {
                    skippedMessageIds.Add(message.SyncOutboxMessageId);
                }
                else
                {
                    logger.LogWarning(
                        "Changed {Table}/{RecordId} from role membership while the scope was {OriginalScope} to organization {OrganizationId}.",
                        message.TableName,
                        message.RecordId,
                        message.OrganizationId ?? GlobalScope,
                        activeOrganizationId);
                }

                continue;
            }

            // Filled only for unscoped roster members. Element 0 is combined with the upsert
            // payload, and an array of exactly two elements triggers dependency revalidation in
            // the conflict, permission and business-rule handlers.
            JsonElement?[]? unscopedMemberProducerRows = null;
            try
            {
                // Member bootstrap runs before every message, using the resolved organization, so
                // an upload never precedes the member's own server setup.
                await EnsureMemberBootstrapAsync(
                        messageOrganizationId,
                        token,
                        cancellationToken)
                    .ConfigureAwait(false);
                // Any operation other than UpsertTable or Delete throws here. The business-rule
                // handler below then marks the row failed with this text.
                var operation = message.Operation is "UpsertTable" or "Delete"
                    ? message.Operation
                    : throw new FirebaseIncrementalSyncService.SyncBusinessRuleException("Unsupported outbox operation.");

                JsonElement recordPayload = default;
                // Private or unregistered tables also end in the business-rule handler, so nothing
                // is posted for them.
                RequireSynchronizableOutboxTable(message.TableName);
                bool prepared = true;
                if (IsUnscopedMemberRosterTable(message))
                {
                    try
                    {
                        unscopedMemberProducerRows = await VerifyUnscopedMemberRosterOutboxAsync(
                                message,
                                messageOrganizationId,
                                token,
                                cancellationToken)
                            .ConfigureAwait(false);
                    }
                    catch (FirebaseIncrementalSyncService.ProducerMembershipMissingException)
                    {
                        // The guarded producer may already have applied the member command. A version-zero
                        // retry under a changed token or role grant would look like a create request even
                        // though the server would reject it, so refresh once and let its state decide.
                        if (tokenProvider is IFirebaseUserSession refreshableSession)
                        {
                            // The throttle check runs before the refresh, but the refresh happens
                            // every time. Only the telemetry row depends on the check returning
                            // false.
                            bool refreshThrottled = await syncMetrics.ShouldRecordWarningMetricAsync(
                                    "Sync.UnscopedMemberProducerRefreshAttempt",
                                    TimeSpan.FromMinutes(1),
                                    cancellationToken)
                                .ConfigureAwait(false);
                            await refreshableSession.ForceRefreshAsync(cancellationToken).ConfigureAwait(false);
                            if (!refreshThrottled)
                            {
                                await UpsertWarningTelemetryAsync(
                                        organizationId: null,
                                        "UnscopedMemberProducerRefreshAttempted",
                                        "Refreshed the Firebase session between DataAdministrator producer revalidations.",
                                        cancellationToken)
                                    .ConfigureAwait(false);
                            }

                            // The refreshed token replaces the one used for every later message in
                            // this batch; a null result keeps the previous token.
                            token = await tokenProvider.GetIdTokenAsync(cancellationToken).ConfigureAwait(false) ?? token;
                        }
                        // Bootstrap is repeated with the possibly new token before the row is
                        // skipped for this cycle.
                        await EnsureMemberBootstrapAsync(
                                messageOrganizationId,
                                token,
                                cancellationToken)
                            .ConfigureAwait(false);
                        skippedMessageIds.Add(message.SyncOutboxMessageId);
                        logger.LogInformation(
                            "Delayed revalidation of unscoped roster member {RecordId} until the guarded same-batch producer reaches the server.",
                            message.RecordId);
                        continue;
                    }
                    catch (FirebaseIncrementalSyncService.ProducerMembershipChangedException exception)
                    {
                        // The compensating Person/group session may allow only the synchronous producer.
                        // Never ask the server to create or update the independent roster row as a fallback after
                        // the old casual membership disappears. Preserve it and stop later rows from cascading.
                        var review = await db.SyncConflicts
                            .FirstOrDefaultAsync(
                                conflict => conflict.CommandId == message.SyncOutboxMessageId
                                    && conflict.ResolvedUtc == null,
                                cancellationToken)
                            .ConfigureAwait(false);
                        // One unresolved conflict per command id is kept. An existing review gets
                        // the latest local payload and a new detection time rather than a
                        // duplicate row.
                        if (review is null)
                        {
                            db.SyncConflicts.Add(new SyncConflictEntity
                            {
                                CommandId = message.SyncOutboxMessageId,
                                OrganizationId = message.OrganizationId,
                                TableName = message.TableName,
                                RecordId = message.RecordId,
                                LocalRecordJson = message.PayloadJson,
                                ServerRecordJson = null,
                                OriginalServerRecordJson = message.OriginalServerRecordJson,
                                OriginalServerVersion = message.OriginalServerVersion,
                                BaselineCapturedUtc = message.BaselineCapturedUtc,
                                DetectedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                            });
                        }
                        else
                        {
                            review.LocalRecordJson = message.PayloadJson;
                            review.DetectedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                        }

                        // The review is saved before the denial key is recorded, so it persists
                        // even if a later message fails.
                        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                        skippedMessageIds.Add(message.SyncOutboxMessageId);
                        // The key uses the active organization when there is one. Later messages
                        // are only passed over if the key built from their own organization equals
                        // it.
                        permissionDeniedScopes.Add(PermissionScopeKey(
                            message,
                            activeOrganizationId ?? message.OrganizationId));
                        logger.LogWarning(
                            exception,
                            "Deferred cascading member-membership command {CommandId}; local override role recognition became false.",
                            message.SyncOutboxMessageId);
                        continue;
                    }
                    catch (ProducerRevalidationCoverageException exception)
                    {
                        // Existing command ledgers and small legacy test fixtures can omit the guarded producer.
                        // An operator may retry once after a real Member-count decrease is reflected in status.
                        if (!IsRetiredAutomaticMemberRoleMessage(message))
                        {
                            skippedMessageIds.Add(message.SyncOutboxMessageId);
                        }
                        logger.LogWarning(
                            exception,
                            "Preserved roster member {CommandId} because a production display/update deletion cannot rely entirely on the bounded producer command scan.",
                            message.SyncOutboxMessageId);
                        continue;
                    }
                    catch (CurrentUserMissingException)
                    {
                        if (!IsRetiredAutomaticMemberRoleMessage(message))
                        {
                            skippedMessageIds.Add(message.SyncOutboxMessageId);
                        }
                        logger.LogWarning(
                            "Preserved roster member {CommandId} because the guarded producer no longer matched this Firebase user.",
                            message.SyncOutboxMessageId);
                        continue;
                    }
                }
                // TryGetPreparedUpsertPayload builds the record to send, merging producer row 0
                // when present. A false prepared flag means the row is kept for a later batch
                // instead of being sent.
                if (operation == "UpsertTable")
                {
                    if (string.IsNullOrWhiteSpace(message.PayloadJson)
                        || string.IsNullOrWhiteSpace(message.RecordId)
                        || !TryGetPreparedUpsertPayload(
                            message.PayloadJson,
                            unscopedMemberProducerRows?[0],
                            out recordPayload,
                            out prepared))
                    {
                        // A missing payload, a missing record id, or a payload that cannot be
                        // prepared is marked failed without a network call.
                        MarkFailed(message, "Invalid local synchronization payload.");
                        continue;
                    }
                    if (!prepared)
                    {
                        skippedMessageIds.Add(message.SyncOutboxMessageId);
                        logger.LogInformation(
                            "Preserved {Table}/{RecordId} because a production display/update deletion needs the guarded producer in the same durable batch.",
                            message.TableName,
                            message.RecordId);
                        continue;
                    }
                    // Conflicts, permission denials, business rules and connection errors from the
                    // send surface as exceptions and are handled by the catches below.
                    await SendCommandWithVersionRebaseAsync(
                            db,
                            message,
                            message.SyncOutboxMessageId,
                            messageOrganizationId,
                            recordPayload,
                            token,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                else
                {
                    // Delete payloads are validated before any parent or child preparation runs.
                    ValidateDeleteCommandPayload(message);
                    bool authorizationPrepared = true;
                    // When the descendant preparation reports it handled the delete, the loop
                    // moves on without sending. The row is neither removed nor counted as
                    // submitted.
                    if (await PrepareAcceptedParentDeleteDescendantsAsync(
                                db,
                                message,
                                messageOrganizationId,
                                token,
                                cancellationToken)
                            .ConfigureAwait(false))
                    {
                        continue;
                    }
                    // A false result keeps a late transaction child delete for a later cycle,
                    // because its organization has not been confirmed current.
                    authorizationPrepared = await PrepareLateTransactionChildDeleteAsync(
                            db,
                            message,
                            messageOrganizationId,
                            token,
                            cancellationToken)
                        .ConfigureAwait(false);
                    if (!authorizationPrepared)
                    {
                        skippedMessageIds.Add(message.SyncOutboxMessageId);
                        logger.LogInformation(
                            "Preserved late transaction child delete {Table}/{RecordId} because its organization has not been confirmed current in this adjacent offline preparation cycle.",
                            message.TableName,
                            message.RecordId);
                        continue;
                    }
                    // The daily delete allowance is reserved before the post. It is released after
                    // the removal save, or in the cancellation handler.
                    await dailyUsageGuard.ReserveDeleteOperationAsync(
                            messageOrganizationId,
                            message.TableName,
                            message.RecordId!,
                            cancellationToken)
                        .ConfigureAwait(false);
                    await SendCommandWithVersionRebaseAsync(
                            db,
                            message,
                            message.SyncOutboxMessageId,
                            messageOrganizationId,
                            CreateDeletePayload(message),
                            token,
                            cancellationToken)
                        .ConfigureAwait(false);
                    // A true result means the accepted parent delete was recorded through
                    // MarkAcceptedParentTransactionDeleteAsync. The row then skips the submitted
                    // set and the removal step below.
                    if (await MarkAcceptedParentTransactionDeleteAsync(
                                db,
                                message,
                                messageOrganizationId,
                                cancellationToken)
                            .ConfigureAwait(false))
                    {
                        continue;
                    }
                }
                // RecordId is known to be non-null here: upserts checked it above, and deletes
                // passed ValidateDeleteCommandPayload.
                submitted.Add(new SubmittedCommand(message.SyncOutboxMessageId, message.TableName, message.RecordId!));

                // ProcessedUtc and LastError are set on the tracked entity even though Remove
                // deletes the row on the next save.
                message.ProcessedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                message.LastError = null;
                db.SyncOutboxMessages.Remove(message);
                // Financial conflict resolution runs only for review-policy tables on upserts with
                // an object payload; recordPayload stays default for deletes, so its kind is
                // Undefined.
                if (FinancialSyncConflictPolicy.RequiresReview(message.TableName)
                    && operation == "UpsertTable"
                    && recordPayload.ValueKind == JsonValueKind.Object)
                {
                    await ResolveFinancialConflictsAsync(
                            db,
                            message.TableName,
                            false,
                            recordPayload,
                            cancellationToken)
                        .ConfigureAwait(false);
                }

                // One save commits the removal and any conflict resolution together, and only
                // after that is the delete reservation released.
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                dailyUsageGuard.ReleaseDeleteOperation(messageOrganizationId, message.TableName, message.RecordId!);
                foreach (var sibling in messages.Where(candidate =>
                                 candidate.SyncOutboxMessageId != message.SyncOutboxMessageId
                                 && string.Equals(candidate.SyncOutboxMessageId, message.SyncOutboxMessageId, StringComparison.Ordinal)))
                {
                    skippedMessageIds.Add(sibling.SyncOutboxMessageId);
                }
            }
            catch (FirebaseIncrementalSyncService.SyncVersionConflictException)
            {
                // Raw SQL reads the persisted ProcessedUtc rather than the tracked entity. EF Core
                // requires the scalar column to be named Value, and the interpolated id is sent as
                // a parameter; no matching row yields false.
                var messageWasUploaded = await db.Database
                    .SqlQuery<bool>(
                        $"SELECT ProcessedUtc IS NOT NULL AS Value FROM SyncOutboxMessages WHERE SyncOutboxMessageId = {message.SyncOutboxMessageId}")
                    .SingleOrDefaultAsync(cancellationToken)
                    .ConfigureAwait(false);
                if (messageWasUploaded)
                {
                    continue;
                }

                // A row already in current-protocol recovery gets one dependency revalidation for
                // roster rows, then the final recovery-failed text.
                if (IsCurrentProtocolRecoveryConflict(message))
                {
                    if (unscopedMemberProducerRows is { Length: 2 })
                    {
                        await RevalidateUnscopedMemberDependenciesAsync(
                                message,
                                messageOrganizationId,
                                token,
                                unscopedMemberProducerRows,
                                cancellationToken)
                            .ConfigureAwait(false);
                    }
                    MarkFailed(message, ProtocolRecoveryFailedError);
                    await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // Only the first legacy, non-financial conflict in a cycle has its attempts reset
                // and is marked as recovering, so it can be sent again later. Financial tables,
                // non-legacy conflicts and any second legacy conflict are marked failed.
                if (recoveredConflict
                    || FinancialSyncConflictPolicy.RequiresReview(message.TableName)
                    || !IsLegacyVersionConflict(message))
                {
                    MarkFailed(
                        message,
                        ProtocolRecoveryFailedError);
                }
                else
                {
                    message.AttemptCount = 0;
                    message.LastError = ProtocolRecoveryInProgressError;
                    recoveredConflict = true;
                    logger.LogInformation(
                        "Retrying legacy outbox command for {Table}/{RecordId} with schema version 2 retained as a conflict.",
                        message.TableName,
                        message.RecordId);
                }

                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (FirebaseIncrementalSyncService.SyncPermissionDeniedException exception)
            {
                // Rows already in protocol recovery skip every permission repair and fall through
                // to the save below.
                if (!IsCurrentProtocolRecoveryConflict(message))
                {
                    // A member profile can be valid under the sign-in element's
                    // effective role while the older tenant-scoped Firebase rule still
                    // rejects its membership aggregate with a 403. After the client has
                    // already refreshed the Firebase token and recomputed access, the
                    // matching server cache revision is newer than that rejected
                    // request. A key-protected, insert-only repair lets the current
                    // Firebase user create its own aggregate before retrying the
                    // original command exactly once.
                    var permissionRecoveryDisposition = await RetryMemberMembershipAfterUpgradeAsync(
                            db,
                            message,
                            messageOrganizationId,
                            token,
                            recoveredMemberMembership,
                            exception.Message,
                            cancellationToken)
                        .ConfigureAwait(false);
                    // Retry and Deferred both count as a member-membership recovery. They reset
                    // attempts and defer the row below instead of failing it.
                    bool memberPermissionRecovery =
                        permissionRecoveryDisposition is UpgradePermissionRecoveryDisposition.Retry
                            or UpgradePermissionRecoveryDisposition.Deferred;
                    // Ignore sets the member flag and moves on without saving. The flag then makes
                    // later permission failures in this cycle account-assisted.
                    if (permissionRecoveryDisposition == UpgradePermissionRecoveryDisposition.Ignore)
                    {
                        recoveredMemberMembership = true;
                        continue;
                    }

                    // An organization administration administrator must be able to invite a
                    // user whose effective role is Member. The email-identity invitation and the
                    // user's Firebase membership aggregate must both be writable in that same role
                    // context. Keep this separate from staff records: an eligible administration
                    // administrator or designated support record may use it, but no other caller gains
                    // blanket access.
                    var organizationAdministrationRecovery = await RetryOrganizationAdministrationAfterUpgradeAsync(
                            db,
                            message,
                            messageOrganizationId,
                            token,
                            recoveredOrganizationAdministration,
                            exception.Message,
                            cancellationToken)
                        .ConfigureAwait(false);
                    // A null result means the administration helper settled the row itself, so the
                    // loop moves on.
                    if (organizationAdministrationRecovery is null)
                    {
                        continue;
                    }

                    bool organizationAdministrationRecoveryAttempted = organizationAdministrationRecovery.Value;
                    recoveredOrganizationAdministration |= organizationAdministrationRecoveryAttempted;
                    var authorizationRecovery = await RetryAuthorizationAlignmentAsync(
                            db,
                            message,
                            messageOrganizationId,
                            exception.Message,
                            recoveredAuthorizationAlignment,
                            cancellationToken)
                        .ConfigureAwait(false);
                    // A null result here likewise means the alignment helper settled the row.
                    if (authorizationRecovery is null)
                    {
                        continue;
                    }

                    bool authorizationRecoveryAttempted = authorizationRecovery.Value;
                    recoveredAuthorizationAlignment |= authorizationRecoveryAttempted;
                    // A token or scope recovery may finish before its bounded producer read is reread.
                    // Do not keep stale records as malformed business rules; retain the original
                    // local command and produce a fresh bounded diagnostic after the refresh.
                    if (unscopedMemberProducerRows is { Length: 2 })
                    {
                        await RevalidateUnscopedMemberDependenciesAsync(
                                message,
                                messageOrganizationId,
                                token,
                                unscopedMemberProducerRows,
                                cancellationToken)
                            .ConfigureAwait(false);
                    }
                    // Attempts reset to 0 when any recovery was attempted for this row; otherwise
                    // they go up by one. Example: AttemptCount 2 with no recovery becomes 3.
                    message.AttemptCount = memberPermissionRecovery ? 0
                        : organizationAdministrationRecoveryAttempted ? 0
                        : authorizationRecoveryAttempted ? 0
                        : message.AttemptCount + 1;
                    // A member recovery keeps the row for this cycle and saves its reset attempt
                    // count.
                    if (memberPermissionRecovery)
                    {
                        skippedMessageIds.Add(message.SyncOutboxMessageId);
                        logger.LogInformation(
                            "Deferred {Table}/{RecordId} until the approved member-membership Firebase upgrade is applied.",
                            message.TableName,
                            message.RecordId);
                        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                        continue;
                    }

                    // Flags from earlier rows count too, so one successful repair makes every
                    // later denial in the cycle retained with capped backoff instead of blocking
                    // its scope.
                    var accountAssistedRecovery = recoveredMemberMembership
                        || organizationAdministrationRecoveryAttempted
                        || recoveredOrganizationAdministration
                        || authorizationRecoveryAttempted
                        || recoveredAuthorizationAlignment;
                    var retainLocally = IsRetiredAutomaticMemberRoleMessage(message);
                    // The text is chosen in priority order: organization administration attempted,
                    // then alignment attempted, then an earlier member recovery, otherwise the
                    // legacy permission wording.
                    MarkFailed(
                        message,
                        organizationAdministrationRecoveryAttempted
                            ? OrganizationAdministrationPermissionRecoveryFailedError
                            : authorizationRecoveryAttempted
                                ? AuthorizationAlignmentRecoveryFailedError
                            : recoveredMemberMembership
                            ? MemberMembershipPermissionRecoveryFailedError
                            : LegacyMemberMembershipPermissionError,
                        retainLocally: retainLocally || accountAssistedRecovery,
                        useCappedBackoff: accountAssistedRecovery);

                    // A plain denial blocks its scope. The key is recorded, and every batch row
                    // with the same organization (null as global), table and source view is
                    // skipped, compared case-insensitively; the row itself is included.
                    if (!retainLocally && !accountAssistedRecovery)
                    {
                        permissionDeniedScopes.Add(PermissionScopeKey(message, activeOrganizationId));
                        skippedMessageIds.UnionWith(messages
                            .Where(candidate => string.Equals(
                                    candidate.OrganizationId ?? GlobalScope,
                                    message.OrganizationId ?? GlobalScope,
                                    StringComparison.OrdinalIgnoreCase)
                                && string.Equals(
                                    candidate.TableName,
                                    message.TableName,
                                    StringComparison.OrdinalIgnoreCase)
                                && string.Equals(
                                    candidate.SourceView ?? string.Empty,
                                    message.SourceView ?? string.Empty,
                                    StringComparison.OrdinalIgnoreCase))
                            .Select(candidate => candidate.SyncOutboxMessageId));
                    }
                    else if (retainLocally)
                    {
                        // Retired automatic role messages are kept locally but skipped alone,
                        // without blocking the rest of their table.
                        skippedMessageIds.Add(message.SyncOutboxMessageId);
                        logger.LogInformation(
                            "Preserved old automatic Member role intent {CommandId}; {Table} remains resolvable through explicit login access.",
                            message.SyncOutboxMessageId,
                            message.TableName);
                    }
                }

                // Saves whatever each permission branch changed on the message.
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (FirebaseIncrementalSyncService.SyncBusinessRuleException exception)
            {
                // Business rules are checked in order: current protocol recovery, unresolved
                // expense participant, organization suspension, retryable linkage or reference,
                // and otherwise the server's own text.
                if (IsCurrentProtocolRecoveryConflict(message))
                {
                    if (unscopedMemberProducerRows is { Length: 2 })
                    {
                        await RevalidateUnscopedMemberDependenciesAsync(
                                message,
                                messageOrganizationId,
                                token,
                                unscopedMemberProducerRows,
                                cancellationToken)
                            .ConfigureAwait(false);
                    }
                    MarkFailed(message, ProtocolRecoveryFailedError);
                }
                else if (IsUnresolvedExpenseParticipantReference(exception.Message))
                {
                    // Retry sets recoveredAuthorizationAlignment, which makes later permission
                    // denials in this cycle account-assisted; any other disposition pins the
                    // attempt count and fails the row.
                    var recovery = await RetryParticipantReferenceAfterProtocolUpgradeAsync(
                            db,
                            message,
                            messageOrganizationId,
                            cancellationToken)
                        .ConfigureAwait(false);
                    if (recovery == UpgradeRecoveryDisposition.Retry)
                    {
                        recoveredAuthorizationAlignment = true;
                        logger.LogInformation(
                            "Retrying an expense-linesets command for {Table}/{RecordId} after the production relationship upgrade.",
                            message.TableName,
                            message.RecordId);
                    }
                    else
                    {
                        // Attempts are raised to the ceiling, never lowered. Example: 1 becomes 5,
                        // while 7 stays 7.
                        message.AttemptCount = message.AttemptCount < MaximumOutboxAttempts
                            ? MaximumOutboxAttempts
                            : message.AttemptCount;
                        MarkFailed(
                            message,
                            "This expense split allocation references more than one participant. Deploy the reviewed schema-version-3 contract and retry.");
                    }
                }
                else if (IsOrganizationSuspensionFinancialRejection(
                             exception.Message,
                             message.TableName,
                             message.Operation))
                {
                    // A former administrator may still hold an unsynchronized, financially complete transaction queued before
                    // the server suspension arrived. Keep it as a normal dirty save, suppress another immediate cycle, and
                    // do NOT count it against the daily upload ceiling: the operator may later unsuspend and retry it.
                    if (message.AttemptCount >= MaximumOutboxAttempts)
                    {
                        // Mark a message derived from an older 1.1.59-1.1.61 installation's generic failure state back into the
                        // ordinary dirty queue before the classification above executes. Safe to encounter repeatedly.
                        await cleanupService.RequeueRetryableLocalWorkAsync(db, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        // Below the ceiling the attempt is deferred under a reason key chosen by
                        // operation: organization_suspended_delete for deletes,
                        // organization_suspended_financial otherwise.
                        await cleanupService.DeferAttemptAsync(
                                db,
                                message.Operation == "Delete"
                                    ? "organization_suspended_delete"
                                    : "organization_suspended_financial",
                                exception.Message,
                                cancellationToken)
                            .ConfigureAwait(false);
                    }
                }
                // Preserve the complete, already migrated local ComboLine↔FundRate pair and retry after the server-side
                // producer fix. Reconciliation still fails closed on an impossible remaining split declaration.
                else if (IsRetryableComboFundLinkageRejection(exception.Message)
                    || IsRetryablePendingAccountReferenceRejection(exception.Message)
                    || (string.Equals(
                            message.TableName, "IncomeSplitFundAllocation", StringComparison.OrdinalIgnoreCase)
                        && RetryableJunctionReferenceErrors.Any(error =>
                            exception.Message.Contains(error, StringComparison.OrdinalIgnoreCase))))
                {
                    // Resetting attempts before MarkFailed keeps these split and reference
                    // rejections in the retry queue. The junction-reference list is consulted only
                    // for IncomeSplitFundAllocation rows.
                    message.AttemptCount = 0;
                    MarkFailed(
                        message,
                        "This split change referenced a new parent or fund still synchronizing or pending review. The local changes were preserved and will retry; review any geolocation and file-linking exceptions.");
                }
                else
                {
                    // Any other business rule stores the exception text, which can come from
                    // GetAccountingRejectionMessage.
                    MarkFailed(message, exception.Message);
                }

                // One save covers every business-rule branch above.
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (FirebaseIncrementalSyncService.DailyUploadLimitException exception)
            {
                // The limited message is retained at the retry ceiling. The batch rows after it that
                // were not deliberately skipped are reset to zero with the limit text, and the loop
                // stops so nothing else is sent against an exhausted allocation.
                message.AttemptCount = message.AttemptCount < MaximumOutboxAttempts
                    ? MaximumOutboxAttempts
                    : message.AttemptCount;
                // The limited message is saved first, so it persists even if resetting the tail
                // fails.
                MarkFailed(message, exception.Message, retainLocally: true);
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

                // The unused tail of the chosen calendar-day allocation should retry later, not fail one by one.
                var deferredMessages = messages.SkipWhile(candidate =>
                        candidate.SyncOutboxMessageId != message.SyncOutboxMessageId)
                    .Skip(1)
                    .Where(candidate => !skippedMessageIds.Contains(candidate.SyncOutboxMessageId))
                    .ToArray();
                // Only rows after the limited one, in batch order, and not already skipped are
                // reset. Example: batch A, B, C, D, limit hit at B, and C skipped, so only D is
                // reset.
                foreach (var deferred in deferredMessages)
                {
                    deferred.AttemptCount = 0;
                    deferred.LastError = exception.Message;
                }
                if (deferredMessages.Length > 0)
                {
                    await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                }

                // The loop ends here; no later row is posted in this cycle.
                break;
            }
            catch (Exception exception) when (exception is HttpRequestException
                                                  or TaskCanceledException)
            {
                // Reloading drops any unsaved in-memory edits to this row before it is pinned at
                // the ceiling. The degraded count starts at 1 only if the row was below the
                // ceiling.
                await db.Entry(message).ReloadAsync(cancellationToken).ConfigureAwait(false);
                int deferredCount = message.AttemptCount < MaximumOutboxAttempts ? 1 : 0;
                message.AttemptCount = message.AttemptCount < MaximumOutboxAttempts
                    ? MaximumOutboxAttempts
                    : message.AttemptCount;
                MarkFailed(
                    message,
                    "Connection unavailable. The change remains queued.",
                    retainLocally: true);
                // Every other batch row not in the skip set is reloaded and reset to zero attempts
                // with the same text, whether it came before or after the failing row.
                foreach (var deferred in messages.Where(candidate =>
                             candidate.SyncOutboxMessageId != message.SyncOutboxMessageId
                             && !skippedMessageIds.Contains(candidate.SyncOutboxMessageId)))
                {
                    await db.Entry(deferred).ReloadAsync(cancellationToken).ConfigureAwait(false);
                    deferred.AttemptCount = 0;
                    deferred.LastError = "Connection unavailable. The change remains queued.";
                    deferredCount++;
                }
                // Example: the failing row at 3 attempts plus two other reset rows records 3
                // degraded operations.
                syncMetrics.RecordDegradedOperation(deferredCount);
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                break;
            }
            catch (Exception exception) when (IsOperationCanceled(exception, cancellationToken))
            {
                // App focus changed while a bounded transaction was queued. Never mark it rejected, spend its
                // retry budget, or drop any later database change; the next prepared foreground cycle resumes it.
                dailyUsageGuard.ReleaseDeleteOperation(
                    messageOrganizationId,
                    message.TableName,
                    message.RecordId ?? string.Empty);
                // The earlier clause already takes every TaskCanceledException, so this one
                // receives other cancellations that IsOperationCanceled accepts. Nothing is saved
                // and the loop stops.
                skippedMessageIds.Add(message.SyncOutboxMessageId);
                logger.LogInformation(
                    "Deferred queued change {CommandId} because the app dispatcher stopped while it was in transit.",
                    message.SyncOutboxMessageId);
                break;
            }
            catch (Exception exception)
            {
                // Any other exception marks the row failed with the exception text and saves, then
                // the loop continues with the next row.
                MarkFailed(message, exception.Message);
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        return submitted;
    }

    /// <summary>
    /// Exact, case-sensitive match on four table names; any other spelling returns false.
    /// </summary>
    internal static bool IsReceiptOrPaymentTable(string table) => table is "Income"
        or "IncomeSplitFundAllocation"
        or "ExpenseTransactions"
        or "BudgetExpenses";

    /// <summary>
    /// Merges pulled and applied tables case-insensitively. The message counts as a local echo only
    /// when no external change was pulled and no financial table was applied. Example: pulled
    /// {"Income"}, no external changes, applied {"Ledger"} gives two tables and IsLocalEchoOnly
    /// false.
    /// </summary>
    internal static RemoteDataChangedMessage? CreateRemoteChangeNotification(
        string organizationId,
        IReadOnlySet<string> pulledTables,
        bool containsExternalChanges,
        IReadOnlySet<string>? appliedFinancialTables)
    {
        var changed = pulledTables.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (appliedFinancialTables is not null)
        {
            // A locally accepted report-critical command must reload open ledgers immediately even though
            // the same apply deliberately skipped a pull marker needed for its later authoritative merge.
            changed.UnionWith(appliedFinancialTables);
        }

        // An empty merged set returns null, and the caller then sends nothing.
        return changed.Count > 0
            ? new RemoteDataChangedMessage(organizationId, changed,
                IsLocalEchoOnly: !containsExternalChanges
                    && (appliedFinancialTables?.Count ?? 0) == 0)
            : null;
    }

    // SubmissionRecorded progress is controlled by independent SQL statements. Reloading by ID ensures the
    // immediate financial review reads reconcile the authoritative persisted marker, not a stale entity copy.
    private static async Task ReloadHandledFinancialMessagesAsync(
        CharitySyncDbContext db,
        IReadOnlySet<string> ids,
        CancellationToken ct)
    {
        // Only entries already tracked by this context are reloaded, and ids with no tracked entry
        // are ignored. ToArray fixes the list before any reload changes tracker entries.
        foreach (var entry in db.ChangeTracker.Entries<SyncOutboxMessageEntity>()
                     .Where(entry => ids.Contains(entry.Entity.SyncOutboxMessageId))
                     .ToArray())
        {
            await entry.ReloadAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Keeps only the newest pending upsert per organization, table and record. Rows are ordered
    /// newest first, so First is kept and the rest are retired. Example: three edits to one record
    /// retire the two older ones; financial tables retire nothing.
    /// </summary>
    internal static async Task<int> RetireSupersededPendingOutboxWritesAsync(
        CharitySyncDbContext db,
        CancellationToken cancellationToken)
    {
        // A SQL UpsertTable model intentionally contains the complete record. When the same
        // organization/table/record has multiple unprocessed edits, only the most recent stamped command
        // should be uploaded. Unstamped legacy messages remain untouched rather than being assigned a guessed base.
        var pendingWrites = await db.SyncOutboxMessages
            .Where(message => message.ProcessedUtc == null && message.Operation == "UpsertTable"
                && message.PayloadJson != null && message.RecordId != null)
            .OrderByDescending(message => message.OccurredUtc)
            .ThenByDescending(message => message.SyncOutboxMessageId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // One timestamp is shared by every row retired in this pass.
        var prune = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        int retired = 0;
        // The key ignores case, so ids that differ only by casing share a group; null
        // organizations group under GlobalScope.
        foreach (var group in pendingWrites.GroupBy(
                     message => $"{message.OrganizationId ?? GlobalScope}|{message.TableName}|{message.RecordId}",
                     StringComparer.OrdinalIgnoreCase))
        {
            // Financial mutations are never dropped merely because a later value exists. The newest command
            // carries the established version and the ledger routes any incompatible one to a manual review.
            if (FinancialSyncConflictPolicy.RequiresReview(group.First().TableName))
            {
                continue;
            }

            foreach (var superseded in group.Skip(1))
            {
                // Retire obsolete snapshots under suppressed saves so a provably superseded offline edit
                // cannot create false conflict/status churn before the next pull. The newest write remains subject
                // to normal expected-version conflict detection when an older full UpsertTable is still in flight.
                superseded.ProcessedUtc = prune;
                superseded.AttemptCount = 0;
                superseded.LastError = "Superseded by a newer pending change for the same record.";
                retired++;
            }
        }

        // No save happens when nothing was retired, so audit suppression is never toggled
        // needlessly.
        if (retired == 0)
        {
            return 0;
        }

        // Audit info is suppressed only for this save, and the previous value is restored in
        // finally even when the save throws.
        bool prior = db.SuppressAuditInfo;
        db.SuppressAuditInfo = true;
        try
        {
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        { db.SuppressAuditInfo = prior; }
        return retired;
    }

    /// <summary>
    /// Finds rows pinned at the ceiling with the legacy membership denial text, resets their
    /// attempts and swaps in the alignment in-progress text. The new text stops the same row
    /// matching again unless its LastError is set back to the legacy wording.
    /// </summary>
    internal static async Task<int> RequeueLegacyAuthorizationFailuresAsync(
        CharitySyncDbContext db,
        CancellationToken cancellationToken)
    {
        // Aligned direct staff-authorization mutations exactly match a rule added after the server was deployed.
        // Their preserved generic Permissions wording is safe to release once.
        var recoverable = await db.SyncOutboxMessages
            .Where(message => message.ProcessedUtc == null && message.AttemptCount >= MaximumOutboxAttempts
                && message.PayloadJson != null && message.RecordId != null
                && message.LastError == LegacyMemberMembershipPermissionError)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        if (recoverable.Count == 0)
        {
            return 0;
        }
        foreach (var message in recoverable)
        {
            message.AttemptCount = 0;
            message.LastError = AuthorizationAlignmentRecoveryInProgressError;
        }

        bool prior = db.SuppressAuditInfo;
        db.SuppressAuditInfo = true;
        try
        { await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false); }
        finally { db.SuppressAuditInfo = prior; }
        return recoverable.Count;
    }

    private static string PermissionScopeKey(
        SyncOutboxMessageEntity message,
        string? organizationId)
        => $"{organizationId ?? message.OrganizationId ?? GlobalScope}|{message.SourceView ?? "<none>"}|{message.TableName}";

    /// <summary>
    /// Within each unscoped Members record, the older payloads with ver 0 are retired once the
    /// newest payload carries a positive ver. Example: newest ver 3, older rows ver 0 and ver 2:
    /// only the ver 0 row is retired.
    /// </summary>
    internal static async Task RetireSupersededUnscopedMemberOutboxAsync(
        CharitySyncDbContext db,
        CancellationToken cancellationToken)
    {
        // DataAdministrator roster upserts intentionally use row version zero. Once that unscoped person has received a
        // server key, an earlier offline zero-version command can never "win" by accident; letting the old row fail
        // expected-version detection would create a false conflict for its replacement. Include already-failed attempts:
        // a restored or transiently failed older zero-version command is still stale once the unscoped person has a
        // server key. Keep the established scoped bootstrap semantics untouched and retire only the older edit.
        var pendingWrites = await db.SyncOutboxMessages
            .Where(message => message.ProcessedUtc == null
                && message.Operation == "UpsertTable"
                && message.TableName == "Members"
                && message.OrganizationId == null
                && message.PayloadJson != null
                && message.RecordId != null)
            .OrderByDescending(message => message.OccurredUtc)
            .ThenByDescending(message => message.SyncOutboxMessageId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        var prune = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        bool retired = false;
        foreach (var group in pendingWrites.GroupBy(message => message.RecordId!, StringComparer.Ordinal))
        {
            var newest = group.First();
            // A newest payload without a readable ver, or with ver of zero or less, leaves the
            // whole group untouched.
            if (!TryReadInt32(newest.PayloadJson!, "ver", out var newestVersion)
                || newestVersion <= 0)
            {
                continue;
            }

            foreach (var superseded in group.Skip(1))
            {
                if (!TryReadInt32(superseded.PayloadJson!, "ver", out var supersededVersion)
                    || supersededVersion != 0)
                {
                    continue;
                }
                superseded.ProcessedUtc = prune;
                superseded.AttemptCount = 0;
                superseded.LastError =
                    "Superseded locally by a server-created DataAdministrator Members identity.";
                retired = true;
            }
        }

        if (!retired)
        {
            return;
        }

        // Suppress only this reconciliation save. The newer server-linked edit must follow
        // the normal runtime audit path.
        bool priorSuppression = db.SuppressAuditInfo;
        db.SuppressAuditInfo = true;
        try
        {
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            db.SuppressAuditInfo = priorSuppression;
        }
    }

    /// <summary>
    /// Three passes over global ___SystemSettings___ rows. Central automatic role assignments keep
    /// only their newest per record. Member upserts whose local value is 4 are all retired. Member
    /// deletes keep only the newest per canonical key among those containing a central automatic
    /// assignment.
    /// </summary>
    internal static async Task RetireLegacyAutomaticMemberRoleAssignmentsAsync(
        CharitySyncDbContext db,
        CancellationToken cancellationToken)
    {
        // The central, full mirror that protocol version 4 retired. It is narrower than
        // generic successful-first supersede: other organization-processed
        // automatic effective-role mutations remain untouched.
        var pendingRoleWrites = await db.SyncOutboxMessages
            .Where(message => message.ProcessedUtc == null
                && message.OrganizationId == null
                && message.TableName == "SecurityRoleAssignments"
                && message.SourceView == "___SystemSettings___"
                && message.Operation == "UpsertTable"
                && message.PayloadJson != null)
            .OrderByDescending(message => message.OccurredUtc)
            .ThenByDescending(message => message.SyncOutboxMessageId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // A null RecordId groups under the empty string, so such role rows are compared with each
        // other.
        foreach (var group in pendingRoleWrites.GroupBy(
                     message => message.RecordId ?? string.Empty,
                     StringComparer.Ordinal))
        {
            foreach (var obsolete in group.Where(IsCentralAutomaticRoleAssignment).Skip(1))
            {
                RetireObsoleteAutomaticMemberRoleMessage(obsolete);
            }
        }

        // An in-flight/transiently failed automatic override can still be sent even if an operator
        // revokes it afterwards. Never couple roster deletes to the role command for any platform/process/phase.
        var pendingMemberWrites = await db.SyncOutboxMessages
            .Where(message => message.ProcessedUtc == null
                && message.OrganizationId == null
                && message.TableName == "Members"
                && message.SourceView == "___SystemSettings___"
                && message.Operation == "UpsertTable"
                && message.PayloadJson != null)
            .OrderByDescending(message => message.OccurredUtc)
            .ThenByDescending(message => message.SyncOutboxMessageId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Every matching upsert is retired here, including the newest; no row of this kind is
        // kept.
        foreach (var obsolete in pendingMemberWrites.Where(
                     message => TryReadInt32(message.PayloadJson!, "local", out var local) && local == 4))
        { RetireObsoleteAutomaticMemberRoleMessage(obsolete); }

        var pendingMemberDeletes = await db.SyncOutboxMessages
            .Where(message => message.ProcessedUtc == null
                && message.OrganizationId == null
                && message.TableName == "Members"
                && message.SourceView == "___SystemSettings___"
                && message.Operation == "Delete"
                && message.PayloadJson != null
                && message.RecordId != null)
            .OrderByDescending(message => message.OccurredUtc)
            .ThenByDescending(message => message.SyncOutboxMessageId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Record ids are canonicalised to key bytes, so differently formatted ids for one key
        // share a group. Ids that fail canonicalisation become null and are dropped by OfType.
        foreach (byte[] keyBytes in pendingMemberDeletes
                     .Select(message => FirebasePushKey.TryCanonicalize(message.RecordId, out var key)
                         ? FirebasePushKey.ToKeyBytes(key)
                         : null)
                     .OfType<byte[]>()
                     .Distinct(ByteArrayEqualityComparer.Instance))
        {
            var obsolete = pendingMemberDeletes
                .Where(message => FirebasePushKey.TryCanonicalize(message.RecordId, out var key)
                    && keyBytes.AsSpan().SequenceEqual(FirebasePushKey.ToKeyBytes(key))
                    && ContainsCentralAutomaticRoleAssignment(message.PayloadJson!))
                .OrderByDescending(message => message.OccurredUtc)
                .ThenByDescending(message => message.SyncOutboxMessageId)
                .Skip(1);
            foreach (var message in obsolete)
            { RetireObsoleteAutomaticMemberRoleMessage(message); }
        }

        // This save always runs, even when nothing was retired, and unlike the other
        // reconciliation helpers it leaves audit info unsuppressed.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Posts one command and reacts to the reply. A first edit denial refreshes the token and
    /// resends; version conflicts on rebasable tables resend with the server's version. Other
    /// rejections throw typed exceptions, and an unresolved conflict is recorded and thrown as
    /// SyncVersionConflictException.
    /// </summary>
    internal async Task SendCommandWithVersionRebaseAsync(
        CharitySyncDbContext db,
        SyncOutboxMessageEntity message,
        string commandId,
        string organizationId,
        JsonElement record,
        string token,
        CancellationToken cancellationToken)
    {
        RequireSynchronizableOutboxTable(message.TableName);
        // Only this local copy advances on rebase; message.ExpectedVersion itself is never changed
        // here.
        var expectedVersion = message.ExpectedVersion;
        var activeToken = token;
        var refreshedAuthorization = false;
        string? lastConflictBody = null;
        for (var attempt = 0; attempt <= MaximumVersionRebaseAttempts; attempt++)
        {
            // The same record values go out on every attempt; only ExpectedVersion and the token
            // can differ between posts.
            var command = new
            {
                SchemaVersion = 3,
                ProtocolVersion = 2,
                ClientVersion = FirebaseSyncContract.CurrentClientVersion,
                CommandId = commandId,
                OrganizationId = organizationId,
                Table = message.TableName,
                SourceView = message.SourceView,
                RecordId = message.RecordId,
                Operation = message.Operation,
                ExpectedVersion = expectedVersion,
                Record = record
            };

            using var response = await PostAsync(
                    _options.SyncCommandEndpoint,
                    activeToken,
                    command,
                    cancellationToken)
                .ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // The first 403 with an edit-permission code triggers one forced refresh when the
            // provider is a user session. attempt-- cancels the loop increment, so the refresh
            // does not use up a rebase attempt.
            if (response.StatusCode == HttpStatusCode.Forbidden
                && IsEditPermissionFailure(body)
                && !refreshedAuthorization
                && tokenProvider is IFirebaseUserSession refreshableSession)
            {
                // If Organization Administration just assigned a different role in another process or the token
                // is stale, retry exactly once with a fresh Firebase token and the same local intent.
                refreshedAuthorization = true;
                await refreshableSession.ForceRefreshAsync(cancellationToken).ConfigureAwait(false);
                activeToken = await tokenProvider.GetIdTokenAsync(cancellationToken).ConfigureAwait(false) ?? activeToken;
                logger.LogInformation(
                    "Refreshed role authorization before retrying {Table}/{RecordId}.",
                    message.TableName,
                    message.RecordId);
                attempt--;
                continue;
            }
            // A second edit denial, or one with no refreshable session, becomes the legacy
            // permission text. RequeueLegacyAuthorizationFailuresAsync matches that text later.
            if (response.StatusCode == HttpStatusCode.Forbidden
                && IsEditPermissionFailure(body))
            {
                // Keep the stable public wording. The worker-owned FIREBASE_AUTHORIZATION_UPGRADE repair
                // remains deliberately special: it may recover this exact legacy wording until its ledger clears.
                throw new SyncPermissionDeniedException(LegacyMemberMembershipPermissionError);
            }
            // This 409 is treated as a permission denial, so the push loop's permission recovery
            // handles it instead of the conflict path.
            if (response.StatusCode == HttpStatusCode.Conflict
                && (HasErrorCode(body, "identity_invitation_required")))
            {
                throw new SyncPermissionDeniedException(
                    "This contact email is already tied to a different sign-in identity. Use Login & Identity administration to reconcile the account.");
            }
            // A different identity may already hold the same email. This is intentional identity separation,
            // not a member-role permission failure or an automatic retry-forever condition.
            if (response.StatusCode == HttpStatusCode.Conflict
                && !HasErrorCode(body, "version_conflict"))
            {
                throw new SyncBusinessRuleException(GetAccountingRejectionMessage(body));
            }
            // Malformed financial dates and client-supplied receipt references are deterministic business
            // rules. Never spend the normal retry budget on them; the saved ledger and ordinary marker remain locally.
            if (response.StatusCode == HttpStatusCode.BadRequest
                && (HasErrorCode(body, "invalid_financial_date")
                    || HasErrorCode(body, "financial_reference_invalid")))
            {
                throw new SyncBusinessRuleException(GetAccountingRejectionMessage(body));
            }

            if (response.StatusCode != HttpStatusCode.Conflict)
            {
                // Any other non-success status reaches EnsureSuccessStatusCode, which throws
                // HttpRequestException. For example, a 500 lands in the push loop's connection
                // handler as "Connection unavailable".
                ThrowIfRateLimited(response, body);
                response.EnsureSuccessStatusCode();
                EnsureCompatibleResponse(body);
                RecordCompatibilityFromResponse(body);
                return;
            }

            // The last conflict body is kept as the server record of the review. The loop stops
            // for review-policy tables, on the final attempt, or when no usable current version is
            // found. Example: expected 4, server current 6, so the next post carries 6.
            lastConflictBody = body;
            if (!CanAutomaticallyRebase(message.TableName)
                || attempt == MaximumVersionRebaseAttempts
                || !TryGetCurrentVersion(body, out var currentVersion))
            {
                break;
            }

            // A version conflict means the server advanced independently. Carry that exact server value into
            // the next full UpsertTable request; never replace the desired values with a server row.
            expectedVersion = currentVersion;
            logger.LogInformation(
                "Rebasing outbox command for {Table}/{RecordId} in scope {OrganizationId} to server version {ServerVersion}.",
                message.TableName,
                message.RecordId,
                organizationId ?? GlobalScope,
                currentVersion);
        }

        // Preserve the local attempt as a conflict for review; the pull path retains the server's copy.
        var conflict = await db.SyncConflicts.FirstOrDefaultAsync(
                conflict => conflict.CommandId == commandId && conflict.ResolvedUtc == null,
                cancellationToken)
            .ConfigureAwait(false);
        // The conflict is only added to or updated in the tracked context here. The push loop's
        // version-conflict handler saves it along with the message changes.
        if (conflict is null)
        {
            db.SyncConflicts.Add(new SyncConflictEntity
            {
                CommandId = commandId,
                OrganizationId = organizationId,
                TableName = message.TableName,
                RecordId = message.RecordId,
                LocalRecordJson = message.PayloadJson,
                ServerRecordJson = lastConflictBody,
                OriginalServerRecordJson = message.OriginalServerRecordJson,
                OriginalServerVersion = message.OriginalServerVersion,
                BaselineCapturedUtc = message.BaselineCapturedUtc,
                DetectedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            });
        }
        else
        {
            // Another action may replace this persisted local intent while the server is being asked to rebase.
            conflict.LocalRecordJson = message.PayloadJson;
            conflict.ServerRecordJson = lastConflictBody;
            conflict.DetectedUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        throw new SyncVersionConflictException();
    }

    /// <summary>
    /// Review-policy (financial) tables are never rebased automatically; their first conflict goes
    /// straight to review.
    /// </summary>
    internal static bool CanAutomaticallyRebase(string tableName)
        => !FinancialSyncConflictPolicy.RequiresReview(tableName);

    /// <summary>
    /// Expects a body like {"current":{"Version":6}}. The first property named Version in any
    /// casing that holds an Int32 decides: 6 returns true. A negative value returns false, although
    /// version keeps that value.
    /// </summary>
    internal static bool TryGetCurrentVersion(string responseJson, out int version)
    {
        version = 0;
        if (string.IsNullOrWhiteSpace(responseJson))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(responseJson);
            if (!document.RootElement.TryGetProperty("current", out var current)
                || current.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // A Version property that is not an Int32 is passed over and the search continues with
            // later properties.
            foreach (var property in current.EnumerateObject())
            {
                if (property.Name.Equals("Version", StringComparison.OrdinalIgnoreCase)
                    && property.Value.TryGetInt32(out version))
                {
                    return version >= 0;
                }
            }
        }
        catch (JsonException)
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Codes are tested in a fixed order and the first match wins; an unrecognised code gets the
    /// generic accounting message. Each test parses the body again through HasErrorCode.
    /// </summary>
    internal static string GetAccountingRejectionMessage(string responseJson)
    {
        if (HasErrorCode(responseJson, "financial_reference_unavailable")
            || HasErrorCode(responseJson, "financial_reference_inactive")
            || HasErrorCode(responseJson, "financial_account_inactive"))
        {
            return "A linked account, deposit, or payment is unavailable in this organization or is inactive. Refresh the organization and review the complete transaction. The local change is preserved; another organization's data cannot be linked.";
        }
        if (HasErrorCode(responseJson, "financial_reconciliation_account_mismatch")
            || HasErrorCode(responseJson, "financial_reconciliation_date_mismatch")
            || HasErrorCode(responseJson, "financial_reference_account_mismatch")
            || HasErrorCode(responseJson, "financial_reference_date_mismatch"))
        {
            return "The selected statement does not match this transaction's bank account or date. Review the statement assignment before retrying. The local change is preserved.";
        }
        if (HasErrorCode(responseJson, "invalid_financial_date")
            || HasErrorCode(responseJson, "financial_reference_invalid"))
        {
            return "This financial change contains an invalid date or linked record ID. Correct it through the financial page; the original local change is preserved.";
        }
        if (HasErrorCode(responseJson, "financial_period_closed"))
        {
            return "This change affects a closed or reconciled accounting period. The local change is preserved. Review it against the saved record; reopen the period only if the change is genuinely required.";
        }
        if (HasErrorCode(responseJson, "statement_period_overlap"))
        {
            return "This statement overlaps another statement for the same account. Correct the statement dates before retrying.";
        }
        if (HasErrorCode(responseJson, "financial_period_close_immutable"))
        {
            return "The saved period-close audit cannot be changed without an authorized reopen.";
        }

        return "The server rejected this change under an accounting or data-validation rule. The local change is preserved for review; retrying its version cannot resolve it.";
    }

    /// <summary>
    /// Two checks must both pass: the security policy allows the table, and the domain registry
    /// resolves it. Either failure throws a business rule before anything is posted.
    /// </summary>
    private void RequireSynchronizableOutboxTable(string tableName)
    {
        if (!SyncSecurityPolicy.CanSynchronize(tableName) || !domainRegistry.Resolve(tableName).HasValue)
        {
            throw new SyncBusinessRuleException(
                "This saved change belongs to a private or unsupported table. It remains on this device for review; nothing was uploaded.");
        }
    }

    /// <summary>
    /// True only when the top-level error is exactly view_edit_not_authorized or
    /// table_not_authorized; blank or unparsable bodies return false.
    /// </summary>
    private static bool IsEditPermissionFailure(string responseJson)
    {
        if (string.IsNullOrWhiteSpace(responseJson))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(responseJson);
            var error = document.RootElement.TryGetProperty("error", out var errorElement)
                ? errorElement.GetString()
                : null;
            return error is "view_edit_not_authorized" or "table_not_authorized";
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Ordinal, exact comparison against the top-level error string; a blank or unparsable body
    /// returns false.
    /// </summary>
    private static bool HasErrorCode(string responseJson, string expected)
    {
        if (string.IsNullOrWhiteSpace(responseJson))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(responseJson);
            return document.RootElement.TryGetProperty("error", out var error)
                && string.Equals(error.GetString(), expected, StringComparison.Ordinal);
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
