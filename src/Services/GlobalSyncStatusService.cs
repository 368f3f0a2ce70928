/*
 * Tracks the app's synchronization state for the UI. It covers connectivity, how many outbox
 * messages are pending or failed, whether a sync is running, the last successful sync time and a
 * deferred-refresh flag. A caller invokes Start once, then pairs each MarkSyncStarted with one of
 * MarkSyncCompletedAsync, MarkSyncCanceledAsync or MarkSyncFailedAsync, each of which re-reads the
 * outbox counts from the database. Every state change is marshalled to the main thread, and each
 * one raises change notifications for the derived StatusText and DetailText. A generation counter
 * plus a cancellable delay keeps short syncs with nothing pending from ever showing the syncing
 * indicator.
 */
using System.Runtime.CompilerServices;
using CharitySync.Data;
using CharitySync.Messages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

public sealed class GlobalSyncStatusService : ObservableObject, IGlobalSyncStatusService
{
    /// <summary>
    /// Holds the last success time in round-trip "O" format; MarkSyncCompletedAsync writes it and
    /// the constructor reads it back.
    /// </summary>
    private const string LastSyncPreferenceKey = "sync.lastSuccessfulUtc";
    private readonly IDbContextFactory<CharitySyncDbContext> _contextFactory;
    private bool _started;
    private bool _isSyncing;
    private bool _isOffline;
    private int _pendingCount;
    private int _failedCount;
    private DateTimeOffset? _lastSuccessfulSync;
    private string? _lastError;
    private bool _hasDeferredRefresh;
    private string? _deferredReason;
    private CancellationTokenSource? _syncIndicatorDelay;
    /// <summary>
    /// Incremented by every start, completion, cancellation and failure; a delayed indicator
    /// compares its captured value against this to detect that a newer call has happened since.
    /// </summary>
    private long _syncIndicatorGeneration;
    private readonly object _syncIndicatorGate = new();

    public GlobalSyncStatusService(IDbContextFactory<CharitySyncDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
        // A missing or unparsable stored value leaves LastSuccessfulSync null, so DetailText falls
        // through to its no-sync-completed message.
        if (DateTimeOffset.TryParse(Preferences.Default.Get(LastSyncPreferenceKey, string.Empty), out var lastSync))
            _lastSuccessfulSync = lastSync;
    }

    public bool IsSyncing { get => _isSyncing; private set => SetStatusProperty(ref _isSyncing, value); }

    public bool IsOffline { get => _isOffline; private set => SetStatusProperty(ref _isOffline, value); }

    public int PendingCount { get => _pendingCount; private set => SetStatusProperty(ref _pendingCount, value); }

    public int FailedCount { get => _failedCount; private set => SetStatusProperty(ref _failedCount, value); }

    public DateTimeOffset? LastSuccessfulSync { get => _lastSuccessfulSync; private set => SetStatusProperty(ref _lastSuccessfulSync, value); }

    public bool HasDeferredRefresh { get => _hasDeferredRefresh; private set => SetStatusProperty(ref _hasDeferredRefresh, value); }

    /// <summary>
    /// The order of checks sets the priority of states. For example, offline with 2 pending gives
    /// "Offline (2)" even while a sync is running, and failures outrank pending uploads.
    /// </summary>
    public string StatusText
    {
        get
        {
            if (IsOffline)
                return $"Offline{CountSuffix(PendingCount)}";
            if (IsSyncing)
                return "Syncing…";
            if (FailedCount > 0)
                return $"Sync issue ({FailedCount})";
            if (!string.IsNullOrWhiteSpace(_lastError))
                return "Sync issue";
            if (PendingCount > 0)
                return $"Waiting ({PendingCount})";
            return HasDeferredRefresh ? "Update ready" : "Up to date";
        }
    }

    public string DetailText
    {
        get
        {
            if (IsOffline)
                return $"Offline. {PendingCount} local change(s) will upload when a connection returns.";
            if (IsSyncing)
                return "Saving your changes and checking for authorized updates.";
            // Unlike StatusText, this checks the stored error before FailedCount, so the message
            // can include the error and the failed count together.
            if (!string.IsNullOrWhiteSpace(_lastError))
                return FailedCount > 0
                    ? $"{FailedCount} local change(s) and synchronization need attention. {_lastError} Tap to retry."
                    : $"Synchronization needs attention. {_lastError} Tap to retry.";
            if (FailedCount > 0)
                return $"{FailedCount} change(s) need attention. Tap to retry.";
            if (PendingCount > 0)
                return $"{PendingCount} local change(s) are waiting to upload. Tap to retry now.";
            if (HasDeferredRefresh)
                return _deferredReason ?? "Cloud changes are ready after the current edit is complete.";
            if (LastSuccessfulSync is { } lastSync)
                return $"Last synchronized {lastSync.LocalDateTime:g}.";
            return "No synchronization has completed in this session.";
        }
    }

    /// <summary>
    /// Only the first call has any effect. It subscribes to connectivity changes and outbox-change
    /// messages, then computes initial connectivity and counts.
    /// </summary>
    public void Start()
    {
        if (_started)
            return;

        _started = true;
        Connectivity.Current.ConnectivityChanged += OnConnectivityChanged;
        // The returned task is discarded; RefreshOutboxAsync catches its own exceptions.
        WeakReferenceMessenger.Default.Register<LocalSyncOutboxChangedMessage>(this, (_, _) => _ = RefreshOutboxAsync());
        UpdateConnectivity();
        _ = RefreshOutboxAsync();
    }

    public void MarkSyncStarted()
    {
        // Incremented before the new delay source exists, so any earlier pending delay will see a
        // mismatched generation and do nothing.
        var generation = Interlocked.Increment(ref _syncIndicatorGeneration);
        CancellationTokenSource delay;
        lock (_syncIndicatorGate)
        {
            // The lock keeps replacement of the shared delay source from interleaving with
            // CancelDelayedSyncIndicator.
            _syncIndicatorDelay?.Cancel();
            _syncIndicatorDelay?.Dispose();
            _syncIndicatorDelay = delay = new CancellationTokenSource();
        }

        RunOnMainThread(() =>
        {
            _lastError = null;
            // With uploads pending, the indicator shows at once. Otherwise it waits three seconds,
            // so a sync that ends sooner never sets IsSyncing.
            if (PendingCount > 0)
                IsSyncing = true;
            RaiseComputed();
        });

        if (PendingCount == 0)
            _ = ShowSyncingAfterDelayAsync(generation, delay.Token);
    }

    public async Task MarkSyncCompletedAsync(CancellationToken cancellationToken = default)
    {
        // Cancelling first stops a pending delayed indicator from setting IsSyncing back to true
        // after this method clears it.
        CancelDelayedSyncIndicator();
        var now = DateTimeOffset.UtcNow;
        Preferences.Default.Set(LastSyncPreferenceKey, now.ToString("O"));
        RunOnMainThread(() =>
        {
            LastSuccessfulSync = now;
            IsSyncing = false;
            _lastError = null;
            RaiseComputed();
        });
        // Counts are re-read because messages handled during the sync now have ProcessedUtc set.
        await RefreshOutboxAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task MarkSyncCanceledAsync(CancellationToken cancellationToken = default)
    {
        CancelDelayedSyncIndicator();
        RunOnMainThread(() =>
        {
            IsSyncing = false;
            _lastError = null;
            RaiseComputed();
        });
        await RefreshOutboxAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task MarkSyncFailedAsync(Exception exception, CancellationToken cancellationToken = default)
    {
        CancelDelayedSyncIndicator();
        RunOnMainThread(() =>
        {
            IsSyncing = false;
            // The innermost exception's message is passed through DiagnosticPrivacy.Sanitize
            // before it is shown in DetailText.
            _lastError = GetUserFacingError(exception);
            RaiseComputed();
        });
        await RefreshOutboxAsync(cancellationToken).ConfigureAwait(false);
    }

    public void SetDeferredRefresh(bool value, string? reason = null)
    {
        RunOnMainThread(() =>
        {
            HasDeferredRefresh = value;
            // Clearing the reason when the flag turns off stops an old reason from showing next
            // time. A null reason makes DetailText use its default sentence.
            _deferredReason = value ? reason : null;
            RaiseComputed();
        });
    }

    public async Task RefreshOutboxAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            // Grouping every unprocessed row under one constant key gets both counts in a single
            // query. For example, attempt counts 0, 4 and 5 give Pending 2 and Failed 1. With no
            // rows there is no group, so the result is null and both counts become 0.
            var counts = await context.SyncOutboxMessages
                .AsNoTracking()
                .Where(message => message.ProcessedUtc == null)
                .GroupBy(_ => 1)
                .Select(group => new
                {
                    Pending = group.Count(message => message.AttemptCount < 5),
                    Failed = group.Count(message => message.AttemptCount >= 5)
                })
                .SingleOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false);
            RunOnMainThread(() =>
            {
                PendingCount = counts?.Pending ?? 0;
                FailedCount = counts?.Failed ?? 0;
                RaiseComputed();
            });
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch
        {
        }
    }

    /// <summary>
    /// Sets IsSyncing only if the three-second delay finishes and no newer start, completion,
    /// cancellation or failure has changed the generation in the meantime.
    /// </summary>
    private async Task ShowSyncingAfterDelayAsync(long generation, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false);
            // This covers a delay that already finished before cancellation reached it: the
            // generation bump alone still stops it.
            if (generation != Volatile.Read(ref _syncIndicatorGeneration))
                return;
            RunOnMainThread(() => IsSyncing = true);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }

    private void CancelDelayedSyncIndicator()
    {
        // Bumping the generation also stops a delay that has already passed Task.Delay but has not
        // yet reached its generation check.
        Interlocked.Increment(ref _syncIndicatorGeneration);
        lock (_syncIndicatorGate)
        {
            _syncIndicatorDelay?.Cancel();
            _syncIndicatorDelay?.Dispose();
            _syncIndicatorDelay = null;
        }
    }

    private void OnConnectivityChanged(object? sender, ConnectivityChangedEventArgs e)
        => UpdateConnectivity();

    private void UpdateConnectivity()
    {
        RunOnMainThread(() =>
        {
            // Any access level other than full Internet counts as offline.
            IsOffline = Connectivity.Current.NetworkAccess != NetworkAccess.Internet;
            RaiseComputed();
        });
    }

    /// <summary>
    /// Raises the derived text notifications only when the stored value actually changed.
    /// </summary>
    private bool SetStatusProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        var changed = SetProperty(ref field, value, propertyName);
        if (changed)
            RaiseComputed();
        return changed;
    }

    private void RaiseComputed()
    {
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(DetailText));
    }

    private static string CountSuffix(int count)
        => count <= 0 ? string.Empty : $" ({count})";

    private static string GetUserFacingError(Exception exception)
    {
        while (exception.InnerException is not null)
            exception = exception.InnerException;
        return DiagnosticPrivacy.Sanitize(exception.Message);
    }

    /// <summary>
    /// Runs the action inline when already on the main thread, and otherwise posts it there. If
    /// posting throws InvalidOperationException, the action runs inline on the current thread.
    /// </summary>
    private static void RunOnMainThread(Action action)
    {
        if (MainThread.IsMainThread)
        {
            action();
            return;
        }

        try
        {
            MainThread.BeginInvokeOnMainThread(action);
        }
        catch (InvalidOperationException)
        {
            action();
        }
    }
}
