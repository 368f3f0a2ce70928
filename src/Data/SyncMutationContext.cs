using System;
using System.Threading;

namespace CharitySync.Data;

/// <summary>
/// Carries sanitized UI attribution for mutations initiated by an explicit user action.
/// The save interceptor infers attribution when a call site does not opt in.
/// </summary>
public static class SyncMutationContext
{
    /// <summary>
    /// AsyncLocal flows the state into awaited continuations and child tasks but not back to
    /// callers, so attribution set inside a task never leaks to sibling operations.
    /// </summary>
    private static readonly AsyncLocal<MutationState?> Current = new();

    public static string? CurrentView => Current.Value?.ViewName;
    public static string? CurrentOrganizationId => Current.Value?.OrganizationId;

    /// <summary>
    /// Whitespace-only or null inputs are stored as null, so readers see either a trimmed value or
    /// nothing. Scopes must be disposed in reverse order of creation, or an outer scope's state is
    /// restored too early.
    /// </summary>
    public static IDisposable Begin(string? viewName, string? organizationId = null)
    {
        var previous = Current.Value;
        Current.Value = new MutationState(
            string.IsNullOrWhiteSpace(viewName) ? null : viewName.Trim(),
            string.IsNullOrWhiteSpace(organizationId) ? null : organizationId.Trim());
        return new Scope(previous);
    }

    private sealed record MutationState(string? ViewName, string? OrganizationId);

    private sealed class Scope : IDisposable
    {
        private readonly MutationState? _previous;
        private bool _disposed;

        public Scope(MutationState? previous)
        {
            _previous = previous;
        }

        public void Dispose()
        {
            // A second Dispose is a no-op, so disposing twice cannot overwrite a newer scope's
            // state with this one's older snapshot.
            if (_disposed)
            {
                return;
            }

            Current.Value = _previous;
            _disposed = true;
        }
    }
}
