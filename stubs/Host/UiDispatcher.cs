// Stand-in for the platform's UI thread (part of stubs/Host, not CharitySync code): one thread runs
// every dispatched action and every await continuation that starts on it, as a platform UI loop does.
using System.Collections.Concurrent;
using Microsoft.Maui.Dispatching;

namespace CharitySync.Host;

public sealed class UiDispatcher : IDispatcher, IDispatcherProvider
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;
    private long _lastActivity = Environment.TickCount64;
    private int _running;

    public UiDispatcher()
    {
        _thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    /// <summary>Last failure thrown by a dispatched action (the platform would crash or log it).</summary>
    public Action<Exception>? UnhandledException { get; set; }

    public bool IsUiThread => Thread.CurrentThread == _thread;

    public bool IsDispatchRequired => !IsUiThread;

    public IDispatcher? GetForCurrentThread() => this;

    public bool Dispatch(Action action)
    {
        Interlocked.Exchange(ref _lastActivity, Environment.TickCount64);
        _queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    /// <summary>Runs the function on the UI thread and waits for its result.</summary>
    public T Invoke<T>(Func<T> function)
    {
        if (IsUiThread)
            return function();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatch(() =>
        {
            try { done.SetResult(function()); }
            catch (Exception error) { done.SetException(error); }
        });
        return done.Task.GetAwaiter().GetResult();
    }

    public void Invoke(Action action) => Invoke(() => { action(); return true; });

    /// <summary>
    /// Waits until the UI thread has had nothing to do for <paramref name="quiet"/>, or until the
    /// timeout; work that continues on other threads (network calls) counts once it posts back.
    /// </summary>
    public void WaitForIdle(TimeSpan quiet, TimeSpan timeout)
    {
        var end = Environment.TickCount64 + (long)timeout.TotalMilliseconds;
        var poolQuietSince = Environment.TickCount64;
        var (busyThreads, busySince) = (BusyPoolThreads(), Environment.TickCount64);
        while (Environment.TickCount64 < end)
        {
            // Background work (database, network continuations) counts as activity too; a pool
            // thread that stays busy for a second unchanged (one that blocks for good) does not.
            var busy = BusyPoolThreads();
            if (busy != busyThreads)
                (busyThreads, busySince) = (busy, Environment.TickCount64);
            if (ThreadPool.PendingWorkItemCount > 0 || HttpActivity.InFlight > 0
                || busy > IdlePoolThreads && Environment.TickCount64 - busySince < 1000)
                poolQuietSince = Environment.TickCount64;

            if (_queue.Count == 0 && Volatile.Read(ref _running) == 0
                && Environment.TickCount64 - Interlocked.Read(ref _lastActivity) >= quiet.TotalMilliseconds
                && Environment.TickCount64 - poolQuietSince >= quiet.TotalMilliseconds)
                return;
            Thread.Sleep(20);
        }
    }

    /// <summary>Pool threads the process keeps busy before the app runs (a test runner's own).</summary>
    public int IdlePoolThreads { get; private set; } = BusyPoolThreads();

    /// <summary>
    /// Measures <see cref="IdlePoolThreads"/> again before another install's app runs in the same
    /// process (a test runner blocks more of its own threads once a test has awaited); the fewest
    /// over a few samples, so a timer tick passing through is not counted.
    /// </summary>
    public void MeasureIdlePoolThreads()
    {
        var fewest = BusyPoolThreads();
        for (var sample = 0; sample < 20; sample++)
        {
            Thread.Sleep(10);
            fewest = Math.Min(fewest, BusyPoolThreads());
        }
        IdlePoolThreads = fewest;
    }

    /// <summary>Pool threads running work now, not counting the caller.</summary>
    private static int BusyPoolThreads()
    {
        ThreadPool.GetMaxThreads(out var maximum, out _);
        ThreadPool.GetAvailableThreads(out var available, out _);
        return maximum - available - (Thread.CurrentThread.IsThreadPoolThread ? 1 : 0);
    }

    private void Loop()
    {
        SynchronizationContext.SetSynchronizationContext(new Context(this));
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            Volatile.Write(ref _running, 1);
            try { action(); }
            catch (Exception error) { UnhandledException?.Invoke(error); }
            finally
            {
                Volatile.Write(ref _running, 0);
                Interlocked.Exchange(ref _lastActivity, Environment.TickCount64);
            }
        }
    }

    private sealed class Context(UiDispatcher dispatcher) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object? state) => dispatcher.Dispatch(() => callback(state));

        public override void Send(SendOrPostCallback callback, object? state) => dispatcher.Invoke(() => callback(state));

        public override SynchronizationContext CreateCopy() => this;
    }

    private sealed class Timer(UiDispatcher dispatcher) : IDispatcherTimer
    {
        private System.Threading.Timer? _timer;

        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer is not null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            var period = IsRepeating ? Interval : Timeout.InfiniteTimeSpan;
            _timer = new System.Threading.Timer(_ => dispatcher.Dispatch(() =>
            {
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, period);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
