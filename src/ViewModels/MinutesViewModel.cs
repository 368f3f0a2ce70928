using System.Text;
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Messages;
using CharitySync.Services;

namespace CharitySync.ViewModels;

#if WINDOWS
[WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Data.INotifyPropertyChanged")]
[WinRT.WinRTExposedType(typeof(WinRT.CharitySyncVtableClasses.CharitySync_Views_Controls_SearchFilterBarViewWinRTTypeDetails))]
#endif
public partial class MinutesViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    private readonly DatabaseContext _db;
    private readonly IDocumentExportService _export;
    private readonly IPdfExportService _pdf;
    private readonly LatestOrganizationTaskRunner _organizationLoads;
    private readonly AuthService? _authService;
    private string? _currentOrgId;
    private long _groupLoadVersion;
    private long _revisionLoadVersion;

    public PageAccessState Access { get; }

    [ObservableProperty]
    private ObservableCollection<GroupEntity> groups = new();

    [ObservableProperty]
    private GroupEntity? selectedGroup;

    [ObservableProperty]
    private ObservableCollection<MeetingEntity> meetings = new();

    [ObservableProperty]
    private MeetingEntity? selectedMeeting;

    [ObservableProperty]
    private DateTime meetingDate = DateTime.Now;

    [ObservableProperty]
    private string meetingName = string.Empty;

    [ObservableProperty]
    private ObservableCollection<MeetingMinutesRevisionEntity> revisions = new();

    [ObservableProperty]
    private MeetingMinutesRevisionEntity? selectedRevision;

    [ObservableProperty]
    private string selectedRevisionHtml = string.Empty;

    [ObservableProperty]
    private string currentDiffSummary = string.Empty;

    public OperationStatus OperationStatus { get; } = new();

    [ObservableProperty]
    private string meetingError = string.Empty;

    [ObservableProperty]
    private string groupError = string.Empty;
    public ObservableCollection<MeetingMinutesTemplateEntity> Templates { get; } = new();
    public MeetingMinutesTemplateEntity? SelectedTemplate
    {
        get => _selectedTemplate;
        set => SetProperty(ref _selectedTemplate, value);
    }
    private MeetingMinutesTemplateEntity? _selectedTemplate;

    public MinutesViewModel(DatabaseContext db, IDocumentExportService export, IPdfExportService pdf, AuthService? authService = null, LatestOrganizationTaskRunner? organizationLoads = null)
    {
        _db = db;
        _export = export;
        _pdf = pdf;
        _organizationLoads = organizationLoads ?? new LatestOrganizationTaskRunner(null);
        _authService = authService;
        Access = new(authService, "MinutesPage", "Meeting minutes");
        // Registration happens before the initial organization check so that no change message is
        // missed. The weak registration keeps the messenger from holding this view model alive.
        WeakReferenceMessenger.Default.Register(this);
        try
        {
            if (AppPage.Current is AppShell shell && shell.SelectedOrganization is not null)
            {
                _currentOrgId = shell.SelectedOrganization.OrganizationId;
                // The organization load is started directly because the change message may have
                // been sent before this instance existed.
                Receive(new SelectedOrganizationChangedMessage(_currentOrgId));
            }
        }
        catch (Exception ex)
        {
            _organizationLoads.ReportFailure(ex, null, "detecting the selected organization for meeting minutes", "The selected organization could not be detected.");
        }
    }

    /// <summary>
    /// Each access creates a new command instance, so command state such as IsRunning is not shared
    /// between bindings.
    /// </summary>
    public IAsyncRelayCommand LoadAsyncCommand => new AsyncRelayCommand(LoadAsync);
    public IAsyncRelayCommand CreateOrLoadMeetingCommand => new AsyncRelayCommand(CreateOrLoadMeetingAsync);
    public IAsyncRelayCommand LoadTemplateIntoEditorCommand => new AsyncRelayCommand(LoadTemplateIntoEditorAsync);
    public IAsyncRelayCommand SaveCurrentAsTemplateCommand => new AsyncRelayCommand(SaveCurrentAsTemplateAsync);
    public IRelayCommand InsertPlaceholderMenuCommand => new RelayCommand(() => { });
    public IAsyncRelayCommand LoadTemplatesCommand => new AsyncRelayCommand(LoadTemplatesAsync);
    public IRelayCommand LoadSelectedTemplateCommand => new RelayCommand(() =>
    {
        if (SelectedTemplate is null)
        {
            return;
        }
        SelectedRevisionHtml = SelectedTemplate.HtmlTemplate;
        OnPropertyChanged(nameof(SelectedRevisionHtml));
    });
    public IRelayCommand ClearEntryCommand => new RelayCommand(ClearEntry);
    public IAsyncRelayCommand ExportPdfCommand => new AsyncRelayCommand(async () =>
   {
       var html = SelectedRevisionHtml ?? string.Empty;

       // Build text that reflects formatting
       var formattedText = HtmlToFormattedText(html);

       var docTitle = $"Meeting Minutes - {SelectedMeeting?.MeetingDate:yyyy-MM-dd} - {SelectedGroup?.GroupName}";
       var createdPdf = _pdf.ExportMinutes(docTitle, formattedText);

       // A null or empty result from the PDF service falls through to the document export service
       // instead.
       if (createdPdf is { Length: > 0 })
       {
           // A native PDF document can be shared directly.
           var filename = BuildBaseFileName() + ".pdf";
           var sharePath = SensitiveExportStorage.CreatePath(filename, "pdf");
           await File.WriteAllBytesAsync(sharePath, createdPdf);

           await ShareExportAsync(sharePath, "Export meeting minutes PDF");
           await ShowToastAsync("Meeting minutes PDF is ready to save or share.");
       }
       else
       {
           var created = await ExportPdfAsync(html);
           string? sharedPath = created;
           if (!string.IsNullOrWhiteSpace(sharedPath) && sharedPath.EndsWith(".pdf.html", StringComparison.OrdinalIgnoreCase))
           {
               // If fallback exporter writes a .pdf.html, try to rename it to .pdf for sharing.
               try
               {
                   // Stripping the last five characters turns "x.pdf.html" into "x.pdf".
                   var asPdf = sharedPath[..^5]; // remove ".html"
                   File.Move(sharedPath, asPdf, true);
                   sharedPath = asPdf;
               }
               catch { /* ignore; share original */ }
           }

           if (!string.IsNullOrWhiteSpace(sharedPath))
           {
               // If fallback exporter doesn't yield a .pdf, share the generated file as-is.
               await ShareExportAsync(sharedPath, "Export meeting minutes PDF");
           }

           // Success is judged on the service's returned path, not on whether the rename worked.
           await ShowToastAsync(created is not null ? "Meeting minutes PDF is ready to save or share." : "The PDF could not be created.");
       }
   });
    public IAsyncRelayCommand ExportDocxCommand => new AsyncRelayCommand(async () =>
    {
        var htmlForExport = SelectedRevisionHtml ?? string.Empty;

        // Convert HTML to plain text suitable for Word
        var plainText = HtmlToFormattedText(htmlForExport);

        // Create a shareable export path
        var filename = BuildBaseFileName() + ".docx";
        var wordPath = SensitiveExportStorage.CreatePath(filename, "docx");

        try
        {
            // Create a very simple DOCX using the Open XML SDK
            using (var wordDocument = WordprocessingDocument.Create(wordPath, WordprocessingDocumentType.Document))
            {
                var mainPart = wordDocument.AddMainDocumentPart();
                mainPart.Document = new DocumentFormat.OpenXml.Wordprocessing.Document(new Body());
                var body = mainPart.Document.Body;

                // Add a title
                var title = $"Meeting Minutes - {SelectedMeeting?.MeetingDate:yyyy-MM-dd} - {SelectedGroup?.GroupName}";
                body.AppendChild(new Paragraph(new Run(new Text(title)))
                {
                    ParagraphProperties = new ParagraphProperties(new ParagraphStyleId { Val = "Heading1" })
                });

                // Add the main paragraph(s)
                foreach (var line in plainText.Split('\n'))
                {
                    // Space is set to Preserve so that Word keeps leading and repeated spaces in
                    // each line.
                    var text = new Text(string.IsNullOrWhiteSpace(line) ? string.Empty : line)
                    {
                        Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve
                    };
                    var paragraph = new Paragraph(new Run(text));
                    body.AppendChild(paragraph);
                }
            }

            // Share the real .docx using the proper extension
            await ShareExportAsync(wordPath, "Export meeting minutes Word document");
            await ShowToastAsync("Meeting minutes Word document is ready to save or share.");
        }
        catch
        {
            // Fallback to existing DOCX-export path via the service if OpenXML fails
            var created = await ExportDocxAsync(htmlForExport);
            var sharedPath = created;
            if (!string.IsNullOrWhiteSpace(sharedPath))
            {
                await ShareExportAsync(sharedPath, "Export meeting minutes Word document");
            }
            await ShowToastAsync(created is not null ? "Meeting minutes Word document is ready to save or share." : "The Word document could not be created.");
        }
    });
    
    private void ClearEntry()
    {
        SelectedGroup = null;
        MeetingName = string.Empty;
        Meetings.Clear();
        SelectedMeeting = null;
        Revisions.Clear();
        SelectedRevision = null;
        SelectedRevisionHtml = string.Empty;
        CurrentDiffSummary = string.Empty;
        Templates.Clear();
        SelectedTemplate = null;
    }

    public async Task LoadAsync()
    {
        await Access.RefreshAsync(_currentOrgId);
        var prevGroupId = SelectedGroup?.GroupId;

        Groups.Clear();

        // Without an organization, everything dependent is cleared and no database query is made.
        if (string.IsNullOrWhiteSpace(_currentOrgId))
        {
            SelectedGroup = null;
            Meetings.Clear();
            Revisions.Clear();
            Templates.Clear();
            SelectedMeeting = null;
            SelectedRevision = null;
            SelectedRevisionHtml = string.Empty;
            return;
        }

        var groups = await _db.GetGroupsForOrganizationAsync_Filtered(_currentOrgId);
        foreach (var g in groups)
        {
            Groups.Add(g);
        }

        // Re-select previously selected group if possible
        if (!string.IsNullOrWhiteSpace(prevGroupId))
        {
            var match = Groups.FirstOrDefault(g => g.GroupId == prevGroupId);
            // If the previous group no longer exists, this is null and the else branch clears the
            // lists.
            SelectedGroup = match;
        }
        else
        {
            SelectedGroup = null;
        }

        // Setting SelectedGroup above has already started a refresh. Calling OnGroupChangedAsync
        // again bumps the version, so that earlier refresh gives way to this awaited one.
        if (SelectedGroup is not null)
        {
            await OnGroupChangedAsync();
            await LoadTemplatesAsync();
        }
        else
        {
            Meetings.Clear();
            Revisions.Clear();
            Templates.Clear();
            SelectedMeeting = null;
            SelectedRevision = null;
            SelectedRevisionHtml = string.Empty;
        }
    }

    private async Task RefreshSelectedGroupAsync(long version)
    {
        await OnGroupChangedAsync(version);
        await LoadTemplatesAsync(version);
    }

    private Task OnGroupChangedAsync() =>
        OnGroupChangedAsync(Interlocked.Increment(ref _groupLoadVersion));

    private async Task OnGroupChangedAsync(long version)
    {
        var organizationId = _currentOrgId;
        var groupId = SelectedGroup?.GroupId;

        Meetings.Clear();
        Revisions.Clear();
        SelectedRevisionHtml = string.Empty;
        SelectedMeeting = null;
        SelectedRevision = null;

        // Lists are cleared before this check, so a deselected group or a missing organization
        // leaves them empty.
        if (string.IsNullOrWhiteSpace(groupId) || string.IsNullOrWhiteSpace(organizationId))
        {
            return;
        }

        var loaded = await _db.GetMeetingsForGroupAsync(groupId, organizationId);
        // A newer group load, a different selected group or a changed organization makes this
        // result stale, so it is dropped. Meetings then stay as the newer load leaves them.
        if (version != _groupLoadVersion ||
            SelectedGroup?.GroupId != groupId ||
            _currentOrgId != organizationId)
        {
            return;
        }

        foreach (var m in loaded)
        {
            Meetings.Add(m);
        }
    }

    public async Task CreateOrLoadMeetingAsync()
    {
        if (!Access.RequireEdit(OperationStatus, "create a meeting for minutes"))
        {
            return;
        }

        GroupError = SelectedGroup is null ? "Select a group before starting meeting minutes." : string.Empty;
        MeetingError = string.IsNullOrWhiteSpace(MeetingName) ? "Enter a meeting name." : string.Empty;

        if (SelectedGroup is null || !string.IsNullOrWhiteSpace(MeetingError))
        {
            OperationStatus.ShowWarning(SelectedGroup is null ? GroupError : MeetingError);
            return;
        }

        using var mutation = Access.BeginMutation();
        var meeting = await _db.CreateOrGetMeetingAsync(SelectedGroup.GroupId, MeetingDate, _currentOrgId!, MeetingName);
        if (Meetings.FirstOrDefault(m => m.MeetingId == meeting.MeetingId) is null)
        {
            Meetings.Insert(0, meeting);
        }
        SelectedMeeting = meeting;
        await LoadRevisionsAsync();

        // If no revisions, seed from mail-merge template
        if (!Revisions.Any())
        {
            var html = await GenerateInitialMinutesHtmlAsync(meeting.MeetingId, SelectedGroup.GroupId);
            await SaveRevisionAsync(html);
        }
        else
        {
            await LoadRevisionsAsync();
        }
    }

    private Task LoadRevisionsAsync() =>
        LoadRevisionsAsync(Interlocked.Increment(ref _revisionLoadVersion));

    private async Task LoadRevisionsAsync(long version)
    {
        var meetingId = SelectedMeeting?.MeetingId;
        Revisions.Clear();

        if (string.IsNullOrWhiteSpace(meetingId))
        {
            SelectedRevision = null;
            SelectedRevisionHtml = string.Empty;
            CurrentDiffSummary = string.Empty;
            return;
        }

        // Here the list stays cleared, but the selected revision and its HTML are kept.
        if (string.IsNullOrWhiteSpace(_currentOrgId))
        {
            return;
        }

        var list = await _db.GetMinutesRevisionsAsync(meetingId);
        // Revisions for an earlier meeting are discarded when the selection has moved on or a
        // newer revision load has started.
        if (version != _revisionLoadVersion || SelectedMeeting?.MeetingId != meetingId)
        {
            return;
        }

        foreach (var r in list)
        {
            Revisions.Add(r);
        }

        SelectedRevision = Revisions.FirstOrDefault();
    }

    public async Task SaveRevisionAsync(string html)
    {
        if (!Access.RequireEdit(OperationStatus, "save meeting minutes"))
        {
            return;
        }

        MeetingError = SelectedMeeting is null ? "Select or create a meeting before saving minutes." : string.Empty;

        if (SelectedMeeting is null)
        {
            OperationStatus.ShowWarning(MeetingError);
            return;
        }

        OperationStatus.Begin("Saving meeting minutes…");
        using var mutation = Access.BeginMutation();
        try
        {
        // The newest revision sits at index 0, because saved revisions are inserted at the front.
        // It is used both as the diff baseline and as the parent link.
        var previous = Revisions.FirstOrDefault();
        var diff = BuildDiff(previous?.HtmlContent ?? string.Empty, html ?? string.Empty);
        // The signed-in member becomes the author. When no member is signed in or found, the author
        // ID and display name are null.
        var author = (await _db.SelectMembersAsync())
            .FirstOrDefault(member => member.MemberId == _authService?.GetCurrentMemberId());

        var revision = new MeetingMinutesRevisionEntity
        {
            MeetingId = SelectedMeeting.MeetingId,
            ParentRevisionId = previous?.MeetingMinutesRevisionEntityId,
            HtmlContent = html ?? string.Empty,
            AuthorMemberId = author?.MemberId,
            AuthorDisplayName = author is null ? null : $"{author.FirstName} {author.LastName}",
            AddedChars = diff.Added,
            RemovedChars = diff.Removed,
            DiffSummary = diff.Summary,
            CreatedUtc = DateTime.UtcNow
        };

        await _db.AddMinutesRevisionAsync(revision);
        Revisions.Insert(0, revision);
        SelectedRevision = revision;
        OperationStatus.Complete("Meeting minutes saved on this device. Synchronization is queued.");
        }
        catch (Exception ex)
        {
            _organizationLoads.ReportFailure(
                ex,
                OperationStatus,
                "saving meeting minutes",
                "The meeting minutes could not be saved. Try again.");
        }
    }

    public async Task LoadTemplateIntoEditorAsync()
    {
        if (SelectedGroup is null || SelectedMeeting is null)
        {
            return;
        }

        SelectedRevisionHtml = await GenerateInitialMinutesHtmlAsync(SelectedMeeting.MeetingId, SelectedGroup.GroupId);
        OnPropertyChanged(nameof(SelectedRevisionHtml));
    }

    public async Task SaveCurrentAsTemplateAsync()
    {
        if (!Access.RequireEdit(OperationStatus, "save a minutes template"))
        {
            return;
        }

        GroupError = SelectedGroup is null ? "Select a group before saving a template." : string.Empty;

        if (SelectedGroup is null)
        {
            OperationStatus.ShowWarning(GroupError);
            return;
        }

        OperationStatus.Begin("Saving minutes template…");
        using var mutation = Access.BeginMutation();
        try
        {
        var template = new MeetingMinutesTemplateEntity
        {
            OrganizationId = _currentOrgId ?? string.Empty,
            GroupId = SelectedGroup.GroupId,
            Name = $"Minutes {DateTime.UtcNow:yyyy-MM-dd}",
            HtmlTemplate = SelectedRevisionHtml,
            IsActive = true
        };

        await _db.SaveMinutesTemplateAsync(template);
        await ShowToastAsync("Template saved.");
        await LoadTemplatesAsync();
        OperationStatus.Complete("Minutes template saved on this device. Synchronization is queued.");
        }
        catch (Exception ex)
        {
            _organizationLoads.ReportFailure(
                ex,
                OperationStatus,
                "saving a minutes template",
                "The minutes template could not be saved. Try again.");
        }
    }

    public Task<string?> ExportHtmlAsync(string html) => _export.ExportHtmlAsync(html ?? string.Empty, BuildBaseFileName() + ".html");
    public Task<string?> ExportRtfAsync(string html) => _export.ExportRtfAsync(html ?? string.Empty, BuildBaseFileName() + ".rtf");
    public Task<string?> ExportDocxAsync(string html) => _export.ExportDocxAsync(html ?? string.Empty, BuildBaseFileName() + ".docx");
    public Task<string?> ExportPdfAsync(string html) => _export.ExportPdfAsync(html ?? string.Empty, BuildBaseFileName() + ".pdf");

    /// <summary>
    /// The exported file is always deleted after the share request, even if sharing fails. A
    /// missing file throws before any share is attempted.
    /// </summary>
    internal static async Task ShareExportAsync(string path, string title)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("The exported document could not be found.", path);
        }

        try
        {
            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = title,
                File = new ShareFile(path)
            });
        }
        finally
        {
            // Once the share sheet returns, the exported file is deleted, so callers must not
            // reuse the path afterwards.
            SensitiveExportStorage.TryDelete(path);
        }
    }

    private string BuildBaseFileName()
    {
        // Missing group or meeting values leave empty segments, for example "Minutes__".
        return $"Minutes_{SelectedGroup?.GroupName}_{SelectedMeeting?.MeetingDate:yyyyMMdd}";
    }

    #region helpers

    private async Task<string> GenerateInitialMinutesHtmlAsync(string meetingId, string groupId)
    {
        if (string.IsNullOrWhiteSpace(_currentOrgId))
        {
            throw new InvalidOperationException("Select an organization before loading a minutes template.");
        }

        // Mail-merge lite: use active template or simple template
        var template = await _db.GetActiveMinutesTemplateAsync(groupId, _currentOrgId)
                      ?? await _db.GetActiveMinutesTemplateAsync(null, _currentOrgId);
        var tpl = template?.HtmlTemplate ?? "<h2>Meeting Minutes - {{MeetingDate}}</h2><p>Group: {{GroupName}}</p><p>Attendees: {{AttendeesPresent}}</p><h3>Agenda</h3><p>{{AgendaItems}}</p><h3>Notes</h3><p>{{Notes}}</p>";

        var attendance = await _db.GetAttendanceForMeetingAsync(meetingId);
        var members = await _db.GetMembersForGroupAsync(groupId, _currentOrgId);

        // A member counts as present only if an attendance row marks them Present. Members with no
        // row, or whose row is not Present, fall into the absent list.
        var presentNames = members.Where(m => attendance.Any(a => a.MemberId == m.MemberId && a.Present)).Select(m => $"{m.FirstName} {m.LastName}".Trim()).ToList();
        var absentNames = members.Where(m => !attendance.Any(a => a.MemberId == m.MemberId && a.Present)).Select(m => $"{m.FirstName} {m.LastName}".Trim()).ToList();

        // The placeholders are replaced by plain, case-sensitive string substitution. Names and
        // the group name are inserted without HTML escaping, and the agenda and notes placeholders
        // are always left blank.
        return tpl
            .Replace("{{MeetingDate}}", SelectedMeeting?.MeetingDate.ToString("yyyy-MM-dd") ?? "")
            .Replace("{{GroupName}}", SelectedGroup?.GroupName ?? "")
            .Replace("{{AttendeesPresent}}", string.Join(", ", presentNames))
            .Replace("{{AbsentMembers}}", string.Join(", ", absentNames))
            .Replace("{{AgendaItems}}", "")
            .Replace("{{Notes}}", "");
    }

    private (int Added, int Removed, string Summary) BuildDiff(string oldHtml, string newHtml)
    {
        var oldText = StripTags(oldHtml);
        var newText = StripTags(newHtml);
        // Characters in the new text that are not part of the longest common subsequence count as
        // added. For example, old "abc" and new "abxc" share "abc" (length 3), so added = 4 - 3 =
        // 1 and removed = 3 - 3 = 0.
        var added = Math.Max(0, newText.Length - LongestCommonSubsequenceLength(oldText, newText));
        // The LCS length is computed a second time here with the same inputs, so this call doubles
        // the quadratic cost of the diff.
        var removed = Math.Max(0, oldText.Length - LongestCommonSubsequenceLength(oldText, newText));

        var sb = new StringBuilder();
        sb.AppendLine($"Added chars: {added}");
        sb.AppendLine($"Removed chars: {removed}");
        sb.AppendLine("Change preview:");

        var oldLines = oldText.Split('\n');
        var newLines = newText.Split('\n');
        // Except works as a set difference, so reordered lines are never reported and repeated
        // lines appear at most once. Each side is capped at ten preview lines.
        foreach (var l in newLines.Except(oldLines).Take(10)) sb.AppendLine($"+ {l}");
        foreach (var l in oldLines.Except(newLines).Take(10)) sb.AppendLine($"- {l}");

        return (added, removed, sb.ToString().Trim());
    }

    private static string StripTags(string html)
    {
        if (string.IsNullOrWhiteSpace(html)) return "";
        var sb = new StringBuilder(html.Length);
        var inTag = false;
        foreach (var ch in html)
        {
            // Angle brackets are always treated as tag delimiters, so a literal '<' in text hides
            // everything up to the next '>'.
            if (ch == '<') { inTag = true; continue; }
            if (ch == '>') { inTag = false; continue; }
            if (!inTag) sb.Append(ch);
        }

        // Removing carriage returns makes a Windows line ending count as a single '\n' in both the
        // diff lengths and the line split.
        return sb.ToString().Replace("\r", "").Trim();
    }

    /// <summary>
    /// Classic dynamic-programming table of size (m+1)×(n+1); row 0 and column 0 stay zero as the
    /// empty-prefix base case. Memory and time grow with the product of both lengths, so two
    /// 5,000-character texts allocate 25 million ints.
    /// </summary>
    private static int LongestCommonSubsequenceLength(string a, string b)
    {
        var m = a.Length;
        var n = b.Length;
        var dp = new int[m + 1, n + 1];

        for (var i = 1; i <= m; i++)
        {
            for (var j = 1; j <= n; j++)
            {
                dp[i, j] = a[i - 1] == b[j - 1]
                    ? dp[i - 1, j - 1] + 1
                    : Math.Max(dp[i - 1, j], dp[i, j - 1]);
            }
        }

        return dp[m, n];
    }

    private static Task ShowToastAsync(string message)
    {
        // The alert must run on the UI thread. When no page is current, the message is silently
        // dropped.
        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            if (AppPage.Current is Page page)
            {
                await page.DisplayAlertAsync("Minutes", message, "OK");
            }
        });
    }
    #endregion


    // React to organization changes and reload data for the selected workspace.
    public void Receive(SelectedOrganizationChangedMessage message)
    {
        _organizationLoads.Run(
            message.OrganizationId,
            async (organizationId, _) =>
            {
                _currentOrgId = organizationId;
                await LoadAsync();
            },
            OperationStatus,
            "loading meeting minutes after an organization change",
            "Meeting minutes could not be loaded for the selected organization.");
    }

    /// <summary>
    /// The group name only prefills MeetingName when the name is empty, so text the user has typed
    /// is never overwritten.
    /// </summary>
    partial void OnSelectedGroupChanged(GroupEntity? value)
    {
        if (value is not null && string.IsNullOrWhiteSpace(MeetingName))
        {
            MeetingName = value.GroupName;
        }
        // Each group change bumps the version before the fire-and-forget refresh, so the results
        // of any refresh already in flight are dropped when they arrive.
        var version = Interlocked.Increment(ref _groupLoadVersion);
        _ = RefreshSelectedGroupAsync(version);
    }

    partial void OnSelectedMeetingChanged(MeetingEntity? value)
    {
        // The revision load runs unawaited. The version bump lets only the latest selected meeting
        // populate Revisions.
        var version = Interlocked.Increment(ref _revisionLoadVersion);
        _ = LoadRevisionsAsync(version);
    }

    partial void OnSelectedRevisionChanged(MeetingMinutesRevisionEntity? value)
    {
        SelectedRevisionHtml = value?.HtmlContent ?? string.Empty;
        CurrentDiffSummary = value?.DiffSummary ?? string.Empty;
    }
  
    /// <summary>
    /// This overload reuses the current version without bumping it, so it only loses to a load that
    /// starts after it. The public paths call it right after OnGroupChangedAsync has taken a fresh
    /// version.
    /// </summary>
    private Task LoadTemplatesAsync() => LoadTemplatesAsync(_groupLoadVersion);

    private async Task LoadTemplatesAsync(long version)
    {
        var organizationId = _currentOrgId;
        var groupId = SelectedGroup?.GroupId;

        if (string.IsNullOrWhiteSpace(organizationId))
        {
            Templates.Clear();
            SelectedTemplate = null;
            return;
        }

        var templates = await _db.GetMinutesTemplatesAsync(groupId, organizationId);
        // Only the load started by the newest group-version bump may fill Templates. A reply for
        // an earlier group or organization is discarded rather than shown under the current
        // selection.
        if (version != _groupLoadVersion ||
            _currentOrgId != organizationId ||
            SelectedGroup?.GroupId != groupId)
        {
            return;
        }

        Templates.Clear();
        foreach (var t in templates)
            Templates.Add(t);

        // Pick default (group-specific first, then org-wide)
        var active = Templates.FirstOrDefault(t => t.GroupId == groupId && t.IsActive)
                     ?? Templates.FirstOrDefault(t => t.GroupId == null && t.IsActive)
                     ?? Templates.FirstOrDefault();

        SelectedTemplate = active;
    }

    private static string HtmlToFormattedText(string html)
    {
        if (string.IsNullOrWhiteSpace(html)) return string.Empty;

        // Remove tags but preserve structure for minutes
        var sb = new StringBuilder(html.Length);
        var inTag = false;
        var tagBuff = string.Empty;

        for (var i = 0; i < html.Length; i++)
        {
            var ch = html[i];
            if (!inTag)
            {
                if (ch == '<')
                {
                    inTag = true;
                    tagBuff = string.Empty;
                }
                else
                {
                    sb.Append(ch);
                }
                continue;
            }

            // inside a tag
            if (ch == '>')
            {
                inTag = false;
                var tagLower = tagBuff.ToLowerInvariant().Trim();

                // Closing paragraph or div tags and br tags end the line. Opening p or div tags
                // add nothing.
                if (tagLower.StartsWith("/p") || tagLower.StartsWith("br") || tagLower.StartsWith("/div"))
                {
                    sb.Append('\n');
                }
                else if (tagLower.StartsWith("h1") || tagLower.StartsWith("h2") || tagLower.StartsWith("h3") ||
                         tagLower.StartsWith("h4") || tagLower.StartsWith("h5") || tagLower.StartsWith("h6"))
                {
                    // Start of heading
                    sb.Append('\n');
                }
                else if (tagLower.StartsWith("/h1") || tagLower.StartsWith("/h2") || tagLower.StartsWith("/h3") ||
                         tagLower.StartsWith("/h4") || tagLower.StartsWith("/h5") || tagLower.StartsWith("/h6"))
                {
                    // End of heading
                    sb.Append('\n');
                }
                else if (tagLower.StartsWith("li"))
                {
                    // List items are rendered as bullets. Numbering from ol is not kept.
                    sb.Append("• ");
                }
                else if (tagLower.StartsWith("/li"))
                {
                    sb.Append('\n');
                }

            }
            else
            {
                tagBuff += ch;
            }
        }

        // Unescape basic entities
        var text = sb.ToString()
            .Replace("&nbsp;", " ")
            .Replace("&amp;", "&")
            .Replace("&lt;", "<")
            .Replace("&gt;", ">")
            .Replace("\r", "");

        // Normalize newlines for minutes output (trim excessive blank lines)
        var lines = text.Split('\n');
        var outSb = new StringBuilder(text.Length);
        var last = string.Empty;
        foreach (var l in lines)
        {
            var trimmed = l.TrimEnd();
            // A blank line is kept only when the previous line was not blank, which collapses runs
            // of blank lines down to one.
            if (!string.IsNullOrWhiteSpace(trimmed) || !string.IsNullOrWhiteSpace(last))
                outSb.AppendLine(trimmed);
            last = trimmed;
        }

        return outSb.ToString().TrimEnd();
    }
}
