/*
 * Holds one page's access level as an observable property, so bindings to CanEdit, IsReadOnly and
 * ReadOnlyMessage are notified when it changes. RefreshAsync records the organization and loads
 * the level from the auth service; the derived properties then pass that level through the auth
 * service's cached limit for the view and organization. Pages call RequireEdit before a change to
 * warn and refuse.
 */
using System;
using System.Threading.Tasks;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CharitySync.Services;

/// <summary>
/// Small page-local access model with Read/Edit/Full semantics.
/// </summary>
public partial class PageAccessState : ObservableObject
{
    private readonly AuthService? _auth;
    private string? _organizationId;

    /// <summary>
    /// With an auth service the page starts at None, so it stays read-only until RefreshAsync
    /// supplies a level.
    /// </summary>
    public PageAccessState(AuthService? auth, string viewName, string friendlyName)
    {
        _auth = auth;
        ViewName = viewName;
        FriendlyName = friendlyName;
        // Without an auth service, full editability is retained.
        AccessLevel = auth is null ? ViewAccessLevel.Edit : ViewAccessLevel.None;
    }

    public string ViewName { get; }
    public string FriendlyName { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEdit))]
    [NotifyPropertyChangedFor(nameof(IsReadOnly))]
    [NotifyPropertyChangedFor(nameof(ReadOnlyMessage))]
    private ViewAccessLevel _accessLevel = ViewAccessLevel.Edit;

    /// <summary>
    /// Before RefreshAsync the organization id passed here is null; without an auth service the
    /// stored level is used as is.
    /// </summary>
    private ViewAccessLevel CurrentAccess => _auth?.LimitCachedViewAccess(ViewName, _organizationId, AccessLevel) ?? AccessLevel;

    public bool CanEdit => CurrentAccess >= ViewAccessLevel.Edit;
    public bool IsReadOnly => CurrentAccess < ViewAccessLevel.Edit;

    public string ReadOnlyMessage => CurrentAccess == ViewAccessLevel.None && _auth?.LicensedAccessEnabled == true
        ? "Connect and sign in again to refresh your plan and access. Saved changes remain on this device."
        : $"Read-only access - you can review {FriendlyName}, but you cannot add or change records.";

    public async Task RefreshAsync(string organizationId)
    {
        _organizationId = organizationId;
        // ConfigureAwait(false) means the assignment and its change notifications may run off the
        // caller's synchronization context.
        AccessLevel = _auth is null
            ? ViewAccessLevel.Edit
            : await _auth.GetViewAccessLevelForCurrentUserAsync(ViewName, organizationId).ConfigureAwait(false);
    }

    public bool RequireEdit(OperationStatus? status, string action)
    {
        if (CanEdit) return true;

        status?.ShowWarning(_auth?.LicensedAccessEnabled == true
            ? $"{action} is unavailable with the current plan, role or offline access. Connect and sign in again to refresh access. Saved changes remain on this device."
            : $"You have read-only access to {FriendlyName}. {action} is not available for your role.");
        return false;
    }

    public IDisposable BeginMutation() => SyncMutationContext.Begin(ViewName);
}
