/*
 * Runs a bylaws editing page. For the current organization it loads the groups, and for the chosen
 * group it ensures a bylaws document exists, loads its revisions newest first and shows one in the
 * editor. Loading happens in two stages. LoadAsync fills Groups and picks a group, and the
 * generated SelectedGroup change handler then starts LoadSelectedGroupAsync, which throws away
 * stale results by checking a version counter, the organization id and the group id. Saving
 * appends a revision whose parent is the selected one, built from the editor HTML plus the reason,
 * approval and vote fields. Most UI updates that follow a ConfigureAwait(false) await are
 * marshalled through MainThread.
 */
using System.Collections.ObjectModel;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Messages;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace CharitySync.ViewModels;

public partial class BylawsViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    private readonly DatabaseContext _db;
    private readonly IDocumentExportService _exportService;
    private readonly AuthService _auth;
    private readonly LatestOrganizationTaskRunner _taskErrors;
    public OperationStatus OperationStatus { get; } = new();
    /// <summary>
    /// Assigning this runs OnSelectedGroupChanged, which reloads the group's bylaws document and
    /// revisions.
    /// </summary>
    [ObservableProperty] private GroupEntity? _selectedGroup;
    /// <summary>
    /// Assigning a non-null revision also re-derives SelectedRevisionHtml through
    /// OnSelectedRevisionChanged.
    /// </summary>
    [ObservableProperty] private MeetingMinutesRevisionEntity? _selectedRevision;

    [ObservableProperty]
    private string _selectedRevisionHtml = string.Empty;

    /// <summary>
    /// Reason, ApprovalMethod, the three vote counts and Approved are folded into DiffSummary by
    /// BuildRevisionSummary and are reset after a successful save or by StartNewRevision.
    /// </summary>
    [ObservableProperty] private string _reason = string.Empty;
    [ObservableProperty] private string _approvalMethod = string.Empty;
    [ObservableProperty] private int? _votesFor;
    [ObservableProperty] private int? _votesAgainst;
    [ObservableProperty] private int? _votesAbstain;
    [ObservableProperty] private bool _approved;
    /// <summary>
    /// Each error text is paired with a flag, and SaveRevisionAsync sets the flag exactly when its
    /// text is non-blank.
    /// </summary>
    [ObservableProperty] private string _reasonError = string.Empty;
    [ObservableProperty] private bool _hasReasonError;
    [ObservableProperty] private string _groupError = string.Empty;
    [ObservableProperty] private bool _hasGroupError;
    [ObservableProperty] private int _revisionCount;
    [ObservableProperty] private string _lastUpdatedText = "No revisions saved";
    [ObservableProperty] private bool _hasRevisions;
    [ObservableProperty] private IList<MembersPrimaryInformationViewEntity>? _membersTable;
    [ObservableProperty] private MembersPrimaryInformationViewEntity? _selectedAuthor;
    /// <summary>
    /// Set both by Receive and by LoadAsync, which re-reads it from the shell and can overwrite the
    /// messaged value.
    /// </summary>
    private string? _currentOrgId;
    /// <summary>
    /// Empty means no bylaws document is loaded, and SaveRevisionAsync refuses to save in that
    /// state.
    /// </summary>
    private string _documentId = string.Empty;
    /// <summary>
    /// Incremented once per group selection, so a group load applies its results only if it is
    /// still the latest request.
    /// </summary>
    private long _groupLoadVersion;

    /// <summary>
    /// Raised with the key "group" or "reason" so the view can focus the field that failed
    /// validation.
    /// </summary>
    public event EventHandler<string>? ValidationFocusRequested;

    public BylawsViewModel(DatabaseContext db, IDocumentExportService exportService, AuthService auth,
        LatestOrganizationTaskRunner? taskErrors = null)
    {
        _db = db;
        _exportService = exportService;
        _auth = auth;
        _taskErrors = taskErrors ?? new LatestOrganizationTaskRunner(null);
        Access = new PageAccessState(auth, "BylawsPage", "Bylaws");
        Revisions = [];
        Groups = [];
        LoadCommand = new AsyncRelayCommand(LoadAsync);
        SaveRevisionFromEditorCommand = new AsyncRelayCommand<string>(SaveRevisionAsync);
        ExportHtmlFromEditorCommand = new AsyncRelayCommand<string>(ExportHtmlAsync);
        ExportRtfFromEditorCommand = new AsyncRelayCommand<string>(ExportRtfAsync);
        SelectRevisionCommand = new RelayCommand<MeetingMinutesRevisionEntity>(SelectRevision);
        StartNewRevisionCommand = new RelayCommand(StartNewRevision);
        // Register for organization changed
        WeakReferenceMessenger.Default.Register<SelectedOrganizationChangedMessage>(this);
    }

    public PageAccessState Access { get; }
    public ObservableCollection<MeetingMinutesRevisionEntity> Revisions { get; }
    public ObservableCollection<GroupEntity> Groups { get; }

    public IAsyncRelayCommand LoadCommand { get; }
    public IAsyncRelayCommand SaveRevisionFromEditorCommand { get; }
    public IAsyncRelayCommand ExportHtmlFromEditorCommand { get; }
    public IAsyncRelayCommand ExportRtfFromEditorCommand { get; }
    public IRelayCommand<MeetingMinutesRevisionEntity> SelectRevisionCommand { get; }
    public IRelayCommand StartNewRevisionCommand { get; }

    /// <summary>
    /// Stores the messaged organization id and then reloads on the main thread. Because the id is
    /// stored first, LoadAsync captures it as the prior id.
    /// </summary>
    public void Receive(SelectedOrganizationChangedMessage message)
    {
        _currentOrgId = message.OrganizationId;
        _ = MainThread.InvokeOnMainThreadAsync(LoadAsync);
    }

    public async Task LoadAsync()
    {
        // The prior organization and group are captured before _currentOrgId is overwritten, so
        // the current group can be kept when the organization has not changed.
        string? priorOrganizationId = _currentOrgId;
        string? priorGroupId = SelectedGroup?.GroupId;

        try
        {
            // If the current page is not an AppShell, the id becomes null and the method takes the
            // no-organization warning path below.
            _currentOrgId = (AppPage.Current as AppShell)?.SelectedOrganization?.OrganizationId;
        }
        catch (Exception exception)
        {
            _taskErrors.ReportFailure(exception, null, "detecting the selected organization for bylaws", "The selected organization could not be detected.");
        }

        await Access.RefreshAsync(_currentOrgId).ConfigureAwait(false);
        // Groups are cleared here, and setting SelectedGroup to null runs the change handler,
        // which clears the document.
        if (string.IsNullOrWhiteSpace(_currentOrgId))
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                Groups.Clear();
                SelectedGroup = null;
                OperationStatus.ShowWarning("Select an organization before reviewing its bylaws.");
            });
            return;
        }
        MembersTable = null;
        SelectedAuthor = null;
        try
        {
            IReadOnlyList<GroupEntity> groups = await _db.GetGroupsForOrganizationAsync_Filtered(_currentOrgId).ConfigureAwait(false);
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                Groups.Clear();
                foreach (GroupEntity group in groups) Groups.Add(group);
                // Example: prior org "A", current org "A" and prior group "g2" still listed keeps
                // "g2". If "g2" is gone, or the organization changed, the first group is chosen
                // instead.
                bool organizationRemained = string.Equals(
                    priorOrganizationId,
                    _currentOrgId,
                    StringComparison.Ordinal);
                SelectedGroup = organizationRemained
                    ? Groups.FirstOrDefault(group => group.GroupId == priorGroupId) ?? Groups.FirstOrDefault()
                    : Groups.FirstOrDefault();
                // An explicit clear is needed because when SelectedGroup was already null,
                // assigning null again does not raise the change handler.
                if (SelectedGroup == null)
                {
                    ClearDocument();
                    OperationStatus.ShowWarning("Create or select a group before managing bylaws.");
                }
            });
        }
        catch (Exception exception)
        {
            _taskErrors.ReportFailure(exception, OperationStatus, "loading bylaws revisions", "The bylaws could not be loaded. Try again.");
        }
    }

    partial void OnSelectedGroupChanged(GroupEntity? value)
    {
        GroupError = string.Empty;
        HasGroupError = false;
        // Interlocked gives each selection a unique, increasing version. The load is
        // fire-and-forget, and failures are reported inside it.
        long requestVersion = Interlocked.Increment(ref _groupLoadVersion);
        _ = LoadSelectedGroupAsync(value, requestVersion);
    }

    private async Task LoadSelectedGroupAsync(GroupEntity? group, long version)
    {
        // Snapshot of the organization id, used after the awaits to detect an organization change.
        string? organizationId = _currentOrgId;
        if (group == null || string.IsNullOrWhiteSpace(organizationId))
        {
            ClearDocument();
            return;
        }
        OperationStatus.Begin($"Loading bylaws for {group.GroupName}...");
        try
        {
            string documentId = await _db.EnsureBylawsDocumentAsync(organizationId, group.GroupId)
                .ConfigureAwait(false);
            var revisions = await _db.GetMinutesRevisionsAsync(documentId).ConfigureAwait(false);
            // Drops stale results. Example: the user picks g1 (version 5) and then g2 (version 6);
            // when g1's load finishes, 5 differs from 6, so nothing is applied.
            if (version != _groupLoadVersion || _currentOrgId != organizationId ||
                SelectedGroup?.GroupId != group.GroupId)
            {
                return;
            }
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                _documentId = documentId;
                Revisions.Clear();
                // Sorting newest first puts the latest revision at index 0, which
                // GetPreferredRevision, UpdateRevisionSummary and the warning below all rely on.
                foreach (MeetingMinutesRevisionEntity revision in revisions.OrderByDescending(revision =>
                             revision.CreatedUtc))
                {
                    Revisions.Add(revision);
                }

                var newestRevision = Revisions.FirstOrDefault();
                // The change handler already normalizes non-null revisions. The next assignment
                // also covers the null case, where the handler does nothing.
                SelectedRevision = GetPreferredRevision();
                SelectedRevisionHtml =
                    RichDocumentContentNormalizer.NormalizeLegacyEncodedHtml(SelectedRevision?.HtmlContent);
                UpdateRevisionSummary();
                // The preferred revision differs from the newest only when the newest has blank
                // HTML, so the user is told an older revision was opened.
                if (newestRevision is not null && SelectedRevision is not null &&
                    !ReferenceEquals(newestRevision, SelectedRevision))
                {
                    OperationStatus.ShowWarning(
                        $"The latest saved revision is empty. The most recent revision with document text " +
                        $"from {SelectedRevision.CreatedUtc.ToLocalTime():MMM d, yyyy h:mm tt} was opened instead.");
                }
                else OperationStatus.Clear();
            });
        }
        catch (Exception exception)
        {
            _taskErrors.ReportFailure(exception, OperationStatus, "loading group bylaws", "The bylaws could not be loaded for this group. Try again.");
        }
    }

    /// <summary>
    /// Resets only the document state; the reason and vote inputs are left as they are.
    /// </summary>
    private void ClearDocument()
    {
        _documentId = string.Empty;
        Revisions.Clear();
        SelectedRevision = null;
        SelectedRevisionHtml = string.Empty;
        UpdateRevisionSummary();
    }

    /// <summary>
    /// A null argument is ignored. A revision whose normalized HTML is blank is still selected, but
    /// the user sees a warning instead of a success message.
    /// </summary>
    private void SelectRevision(MeetingMinutesRevisionEntity? revision)
    {
        if (revision == null) return;
        SelectedRevision = revision;
        SelectedRevisionHtml = RichDocumentContentNormalizer.NormalizeLegacyEncodedHtml(revision.HtmlContent);
        if (string.IsNullOrWhiteSpace(SelectedRevisionHtml))
        {
            OperationStatus.ShowWarning("This saved revision does not contain document text.");
            return;
        }
        OperationStatus.Complete(
            $"Revision from {revision.CreatedUtc.ToLocalTime():MMM d, yyyy} loaded for review.");
    }

    /// <summary>
    /// Resets the editor to the preferred revision, which also becomes the parent of the next save,
    /// and clears every approval input.
    /// </summary>
    private void StartNewRevision()
    {
        SelectedRevision = GetPreferredRevision();
        SelectedRevisionHtml =
            RichDocumentContentNormalizer.NormalizeLegacyEncodedHtml(SelectedRevision?.HtmlContent);
        Reason = string.Empty;
        ApprovalMethod = string.Empty;
        VotesFor = null;
        VotesAgainst = null;
        VotesAbstain = null;
        Approved = false;
        ReasonError = string.Empty;
        HasReasonError = false;
        OperationStatus.Clear();
    }

    /// <summary>
    /// Takes the first revision with non-blank raw HTML in newest-first order, or falls back to the
    /// newest. Returns null when there are no revisions.
    /// </summary>
    private MeetingMinutesRevisionEntity? GetPreferredRevision()
    {
        return Revisions.FirstOrDefault(revision => !string.IsNullOrWhiteSpace(revision.HtmlContent)) ??
               Revisions.FirstOrDefault();
    }

    /// <summary>
    /// Reads Revisions[0] as the latest, so it depends on the newest-first order kept by the sort
    /// and by Insert(0).
    /// </summary>
    private void UpdateRevisionSummary()
    {
        RevisionCount = Revisions.Count;
        HasRevisions = RevisionCount > 0;
        var latest = Revisions.FirstOrDefault();
        LastUpdatedText = latest == null
            ? "No revisions saved"
            : $"Updated {latest.CreatedUtc.ToLocalTime():MMM d, yyyy h:mm tt}";
    }

    /// <summary>
    /// Returns (null, null) when there is no current member id or when anything throws. An unknown
    /// member yields the id with "Member #id", and a blank full name yields a null display name.
    /// Example: "Ann" and "" give "Ann".
    /// </summary>
    private async Task<(string? AuthorId, string? AuthorDisplayName)> ResolveCurrentAuthorAsync()
    {
        try
        {
            string? id = _auth?.GetCurrentMemberId();
            if (string.IsNullOrWhiteSpace(id)) return (null, null);
            List<MembersPrimaryInformationViewEntity> members =
                await _db.SelectMembersAsync().ConfigureAwait(false);
            MembersPrimaryInformationViewEntity? member = members.FirstOrDefault(member =>
                member.MemberId == id);
            if (member == null) return (id, $"Member #{id}");
            var name = (member.FirstName + " " + member.LastName).Trim();
            return (member.MemberId, string.IsNullOrWhiteSpace(name) ? null : name);
        }
        catch
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Checks run in order: edit access, group, document id, then reason. Each failure returns
    /// before the busy status begins.
    /// </summary>
    public async Task SaveRevisionAsync(string? html)
    {
        if (!Access.RequireEdit(OperationStatus, "save a bylaws revision")) return;
        GroupError = SelectedGroup == null ? "Select the group these bylaws belong to." : string.Empty;
        HasGroupError = !string.IsNullOrWhiteSpace(GroupError);
        if (SelectedGroup == null)
        {
            OperationStatus.ShowWarning(GroupError);
            ValidationFocusRequested?.Invoke(this, "group");
            return;
        }
        if (string.IsNullOrWhiteSpace(_documentId))
        {
            OperationStatus.ShowWarning("Select an organization before saving its bylaws.");
            return;
        }
        ReasonError = string.IsNullOrWhiteSpace(Reason) ? "Enter the reason for this revision." : string.Empty;
        HasReasonError = !string.IsNullOrWhiteSpace(ReasonError);
        if (!string.IsNullOrWhiteSpace(ReasonError))
        {
            OperationStatus.ShowWarning("Correct the highlighted bylaws field before saving.");
            ValidationFocusRequested?.Invoke(this, "reason");
            return;
        }
        OperationStatus.Begin("Saving bylaws revision...");
        using IDisposable mutation = Access.BeginMutation();
        try
        {
            (string? authorId, string? authorName) = await ResolveCurrentAuthorAsync().ConfigureAwait(false);
            // The previous HTML is normalized the same way as displayed text before its length is
            // compared.
            string previousHtml =
                RichDocumentContentNormalizer.NormalizeLegacyEncodedHtml(SelectedRevision?.HtmlContent);
            var currentHtml = html ?? string.Empty;
            if (string.IsNullOrWhiteSpace(currentHtml))
            {
                MainThread.BeginInvokeOnMainThread(() => OperationStatus.ShowWarning(
                    "The bylaws editor is empty. No revision was saved; restore or enter the document text first."));
                return;
            }
            // Added and removed counts are net length differences only. Example: 120 previous
            // characters and 150 new give Added 30, Removed 0, while a same-length rewrite gives 0
            // and 0.
            var revision = new MeetingMinutesRevisionEntity
            {
                MeetingId = _documentId,
                ParentRevisionId = SelectedRevision?.MeetingMinutesRevisionEntityId,
                HtmlContent = currentHtml,
                AuthorMemberId = authorId,
                AuthorDisplayName = authorName,
                CreatedUtc = DateTime.UtcNow,
                DiffSummary = BuildRevisionSummary(),
                AddedChars = Math.Max(0, currentHtml.Length - previousHtml.Length),
                RemovedChars = Math.Max(0, previousHtml.Length - currentHtml.Length)
            };
            // Persisting first means that if the insert throws, Revisions and the form are left
            // unchanged.
            await _db.AddMinutesRevisionAsync(revision).ConfigureAwait(false);
            // Not awaited, so the method and its mutation scope can end before this UI update
            // runs.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Inserting at index 0 keeps the newest-first order.
                Revisions.Insert(0, revision);
                SelectedRevision = revision;
                SelectedRevisionHtml = revision.HtmlContent;
                Reason = string.Empty;
                ApprovalMethod = string.Empty;
                VotesFor = null;
                VotesAgainst = null;
                VotesAbstain = null;
                Approved = false;
                UpdateRevisionSummary();
                OperationStatus.Complete("Bylaws revision saved on this device. Synchronization is queued.");
            });
        }
        catch (Exception exception)
        {
            _taskErrors.ReportFailure(exception, OperationStatus, "saving a bylaws revision", "The bylaws revision could not be saved. Try again.");
        }
    }

    /// <summary>
    /// Example: Reason " Update quorum ", a blank method, VotesFor 7, the other counts null and
    /// Approved true give "Update quorum | Approval not recorded | Vote 7-0-0 | Approved".
    /// </summary>
    private string BuildRevisionSummary()
    {
        string method = string.IsNullOrWhiteSpace(ApprovalMethod) ? "Approval not recorded" : ApprovalMethod.Trim();
        string decision = Approved ? "Approved" : "Not marked approved";
        return $"{Reason.Trim()} | {method} | Vote {VotesFor ?? 0}-{VotesAgainst ?? 0}-{VotesAbstain ?? 0} | {decision}";
    }

    /// <summary>
    /// Unlike saving, export checks neither access nor the group, and a null HTML argument is
    /// exported as an empty string.
    /// </summary>
    private async Task ExportHtmlAsync(string? html)
    {
        try
        {
            string path =
                await _exportService.ExportHtmlAsync(html ?? string.Empty, BuildExportName()).ConfigureAwait(false);
            await ShowAlertAsync("Exported HTML to: " + path);
        }
        catch (Exception exception)
        {
            _taskErrors.ReportFailure(exception, OperationStatus, "exporting bylaws as HTML", "The bylaws could not be exported. Try again.");
        }
    }

    private async Task ExportRtfAsync(string? html)
    {
        try
        {
            string path =
                await _exportService.ExportRtfAsync(html ?? string.Empty, BuildExportName()).ConfigureAwait(false);
            await ShowAlertAsync("Exported RTF to: " + path);
        }
        catch (Exception exception)
        {
            _taskErrors.ReportFailure(exception, OperationStatus, "exporting bylaws as RTF", "The bylaws could not be exported. Try again.");
        }
    }

    /// <summary>
    /// The alert is skipped when there is no current page; the export itself has still happened.
    /// </summary>
    private static Task ShowAlertAsync(string message)
    {
        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            if (AppPage.Current != null)
                await AppPage.Current.DisplayAlertAsync("Export", message, "OK");
        });
    }

    /// <summary>
    /// Characters invalid in file names become underscores. Example: "Board/Finance" gives
    /// "Bylaws_Board_Finance", and with no group the result is "Bylaws_Group".
    /// </summary>
    private string BuildExportName()
    {
        // simple export name using selected group
        string rawGroupName = SelectedGroup?.GroupName ?? "Group";
        string safeGroupName = new([
            ..
            rawGroupName.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character)
        ]);
        return $"Bylaws_{safeGroupName}";
    }

    /// <summary>
    /// Only clears the error. Typing blank text never sets an error here; that happens on save.
    /// </summary>
    partial void OnReasonChanged(string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) { ReasonError = string.Empty; HasReasonError = false; }
    }

    /// <summary>
    /// A null selection leaves SelectedRevisionHtml unchanged, so callers that clear the selection
    /// also clear the HTML themselves.
    /// </summary>
    partial void OnSelectedRevisionChanged(MeetingMinutesRevisionEntity? value)
    {
        if (value != null)
            SelectedRevisionHtml = RichDocumentContentNormalizer.NormalizeLegacyEncodedHtml(value.HtmlContent);
    }
}
