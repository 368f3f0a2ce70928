// Counts HTTP requests in flight (part of stubs/Host, not CharitySync code), so the host waits for
// the app's calls to the backend before it reads the next command.
using System.Diagnostics;

namespace CharitySync.Host;

internal sealed class HttpActivity : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object?>>
{
    private static int _inFlight;
    private static readonly HttpActivity Instance = new();

    public static int InFlight => Volatile.Read(ref _inFlight);

    public static void Start() => DiagnosticListener.AllListeners.Subscribe(Instance);

    public void OnNext(DiagnosticListener listener)
    {
        if (listener.Name == "HttpHandlerDiagnosticListener")
            listener.Subscribe(this, name => name is "System.Net.Http.HttpRequestOut" or "System.Net.Http.HttpRequestOut.Start" or "System.Net.Http.HttpRequestOut.Stop");
    }

    public void OnNext(KeyValuePair<string, object?> value)
    {
        if (value.Key.EndsWith(".Start", StringComparison.Ordinal)) Interlocked.Increment(ref _inFlight);
        else if (value.Key.EndsWith(".Stop", StringComparison.Ordinal)) Interlocked.Decrement(ref _inFlight);
    }

    public void OnCompleted() { }

    public void OnError(Exception error) { }
}
