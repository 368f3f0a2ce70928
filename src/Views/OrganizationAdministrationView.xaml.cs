/*
 * Switches a workspace between two child views, records and sync review, for one organization at a
 * time. LoadAsync activates it and shows the current section. Button clicks change the section
 * only while it is active. Deactivate clears the ids and the shown content. Both children are
 * deactivated before either one is loaded.
 */
namespace CharitySync.Views;

public partial class OrganizationAdministrationView
{
    private readonly OrganizationRecordsView _records;
    private readonly OrganizationSyncReviewView _syncReview;
    private string? _organizationId;
    private string? _organizationName;
    /// <summary>
    /// False selects records and true selects sync review. LoadAsync does not reset it, so a reload
    /// reopens the last section chosen.
    /// </summary>
    private bool _reviewingSync;
    /// <summary>
    /// Section clicks return early while this is false, which is from Deactivate until the next
    /// LoadAsync.
    /// </summary>
    private bool _active;

    public OrganizationAdministrationView(
        OrganizationRecordsView records,
        OrganizationSyncReviewView syncReview)
    {
        InitializeComponent();
        _records = records;
        _syncReview = syncReview;
    }

    public Task LoadAsync(string organizationId, string organizationName)
    {
        ClearReaders();
        _active = true;
        _organizationId = organizationId;
        _organizationName = organizationName;
        return ShowSelectedSectionAsync();
    }

    private async void OnRecordsClicked(object sender, EventArgs e)
    {
        await SelectSectionAsync(false);
    }

    private async void OnSyncReviewClicked(object sender, EventArgs e)
    {
        await SelectSectionAsync(true);
    }

    private Task SelectSectionAsync(bool reviewingSync)
    {
        if (!_active)
        {
            return Task.CompletedTask;
        }

        // Both children are deactivated before the new one loads, so the section being hidden is
        // not left active.
        ClearReaders();
        _reviewingSync = reviewingSync;
        return ShowSelectedSectionAsync();
    }

    private Task ShowSelectedSectionAsync()
    {
        RecordsButton.FontAttributes = _reviewingSync
            ? FontAttributes.None
            : FontAttributes.Bold;
        SyncReviewButton.FontAttributes = _reviewingSync
            ? FontAttributes.Bold
            : FontAttributes.None;
        WorkspaceBody.Content = _reviewingSync ? _syncReview : _records;

        // Only the child placed in WorkspaceBody is loaded, using the ids stored by LoadAsync.
        return _reviewingSync
            ? _syncReview.LoadAsync(_organizationId, _organizationName)
            : _records.LoadAsync(_organizationId, _organizationName);
    }

    private void ClearReaders()
    {
        _records.Deactivate();
        _syncReview.Deactivate();
    }

    public void Deactivate()
    {
        _active = false;
        ClearReaders();
        // The ids are dropped, and WorkspaceBody is emptied so neither child stays on screen.
        _organizationId = null;
        _organizationName = null;
        WorkspaceBody.Content = null;
    }
}
