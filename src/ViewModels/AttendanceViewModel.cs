/*
 * Backs an attendance page: it lists the current organization's groups, loads a chosen group's
 * meetings and history, builds the member roster with presence and headcount for a chosen meeting,
 * saves it, and issues QR/NFC check-in codes. Control starts at an organization change, which runs
 * LoadAsync to fill Groups. Selecting a group reloads Meetings and MeetingHistory, and selecting a
 * meeting loads members, attendance, headcount and any saved recurring check-in. Most loads are
 * started without awaiting, so the version counters _memberLoadVersion and _historyLoadVersion let
 * a newer load make older ones drop their results. Member PropertyChanged subscriptions keep
 * FilteredMembers and the computed counts current.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using QRCoder;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using CharitySync.Messages;

namespace CharitySync.ViewModels;

public partial class AttendanceViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    private readonly DatabaseContext _db;
    /// <summary>
    /// Organization whose data is shown; taken from the shell at construction and reassigned by
    /// each organization-change run. While it is blank LoadAsync leaves Groups empty, and meeting
    /// creation falls back to the group's own OrganizationId.
    /// </summary>
    private string _currentOrgId;
        /// <summary>
        /// Runs organization reloads for Receive and reports failures from construction and from
        /// saving; a new instance is created when none is injected.
        /// </summary>
        private readonly LatestOrganizationTaskRunner _organizationLoads;
        /// <summary>
        /// Optional; when null the check-in commands only set a status message and no saved
        /// check-in is looked up.
        /// </summary>
        private readonly IAttendanceCheckInService? _checkInService;
        public PageAccessState Access { get; }
        /// <summary>
        /// Validation messages set by CreateOrLoadMeetingAsync and SaveAttendanceAsync; an empty
        /// string means the field is valid, and each validation pass overwrites all three.
        /// </summary>
        [ObservableProperty] private string groupError = string.Empty;
        [ObservableProperty] private string meetingDateError = string.Empty;
        [ObservableProperty] private string meetingNameError = string.Empty;
        /// <summary>
        /// Shared status target for edit-right checks, save progress and organization-load
        /// failures.
        /// </summary>
        public OperationStatus OperationStatus { get; } = new OperationStatus();

    // Groups and selection
    [ObservableProperty] private ObservableCollection<GroupEntity> groups = new();
    [ObservableProperty] private GroupEntity? selectedGroup;
    /// <summary>
    /// The group reload is started without awaiting, so the two flags below are set before meetings
    /// arrive. The name is prefilled only when blank, so a name the user typed survives a group
    /// switch.
    /// </summary>
    partial void OnSelectedGroupChanged(GroupEntity? value)
    {
        _ = OnGroupChangedAsync();
        IsMeetingEditable = true; // group change -> allow editing by default
        IsMeetingLoaded = false;
        if (value != null && string.IsNullOrWhiteSpace(MeetingName))
            MeetingName = value.GroupName;
    }

    // Meetings and selection
    [ObservableProperty] private ObservableCollection<MeetingEntity> meetings = new();
    [ObservableProperty] private MeetingEntity? selectedMeeting;
    /// <summary>
    /// The meeting's stored values are copied into the editable fields synchronously, then the
    /// member and attendance load runs in the background.
    /// </summary>
    partial void OnSelectedMeetingChanged(MeetingEntity? value)
    {
        if (value != null)
        {
            // bind date/name for editing; Date picker treated as DateTime
            MeetingDateTime = value.LocalMeetingDate;
            // A blank stored name falls back to the group's name, or to the fixed text when no
            // group is selected.
            MeetingName = string.IsNullOrWhiteSpace(value.MeetingName) ? (SelectedGroup?.GroupName ?? "Attendance meeting") : value.MeetingName;
            // Converts the stored recurrence pattern into one of the RecurrenceOptions strings so
            // the picker shows it.
            SelectedRecurrence = RecurrenceDisplayValue(value);
            // disable editing for existing meetings to avoid accidental creation of duplicates
            IsMeetingEditable = false;
        }
        else
        {
            // A null selection, including the one OnGroupChangedAsync makes, reopens the meeting
            // fields for creating a new meeting.
            IsMeetingEditable = true;
        }

        _ = OnSelectedMeetingChangedAsync(value);
    }

    // History of past meetings for the selected group
    [ObservableProperty] private ObservableCollection<MeetingHistoryItem> meetingHistory = new();

    // Meeting properties
    [ObservableProperty] private DateTime? meetingDateTime;
    [ObservableProperty] private string meetingName = string.Empty;

    /// <summary>
    /// These display strings must match the switch arms in RecurrenceStorageValue and
    /// RecurrenceDisplayValue exactly; any other choice is stored as "None".
    /// </summary>
    public IReadOnlyList<string> RecurrenceOptions { get; } = new[] { "Does not repeat", "Weekly", "Every 2 weeks", "Monthly" };
    [ObservableProperty] private string selectedRecurrence = "Does not repeat";

    // Members list with binding for Present
    [ObservableProperty] private ObservableCollection<MemberAttendance> members = new();

    /// <summary>
    /// Holds the same MemberAttendance instances as Members, so marking presence in the filtered
    /// list changes the roster itself; rebuilt only by RefreshFilteredMembers.
    /// </summary>
    public ObservableCollection<MemberAttendance> FilteredMembers { get; } = new();

    /// <summary>
    /// These strings must match the switch in RefreshFilteredMembers; any other value shows
    /// everyone.
    /// </summary>
    public IReadOnlyList<string> AttendanceFilters { get; } = new[] { "All", "Present", "Absent" };
    [ObservableProperty] private string memberSearchText = string.Empty;
    [ObservableProperty] private string selectedAttendanceFilter = "All";

    partial void OnMemberSearchTextChanged(string value) => RefreshFilteredMembers();
    partial void OnSelectedAttendanceFilterChanged(string value) => RefreshFilteredMembers();

    /// <summary>
    /// The three counts are computed from UseHeadcountOnly and Headcount, so their change notices
    /// have to be raised here by hand.
    /// </summary>
    partial void OnUseHeadcountOnlyChanged(bool value)
    {
        OnPropertyChanged(nameof(PresentCount));
        OnPropertyChanged(nameof(AbsentCount));
        OnPropertyChanged(nameof(TotalAttendeeCount));
    }

    partial void OnHeadcountChanged(int value)
    {
        OnPropertyChanged(nameof(PresentCount));
        OnPropertyChanged(nameof(AbsentCount));
        OnPropertyChanged(nameof(TotalAttendeeCount));
    }
    /// <summary>
    /// Backing field for AdditionalAttendees, whose setter raises TotalAttendeeCount itself.
    /// </summary>
    private int _additionalAttendees;
    private bool _isExpanded;
    private bool _isRightPaneExpanded;
    [ObservableProperty] private bool useHeadcountOnly;
    [ObservableProperty] private int headcount = 0;
    [ObservableProperty] private bool allPresent;

    // True when the meeting details can be edited
    [ObservableProperty] private bool isMeetingEditable = true;

    // True when a meeting has been created or loaded for the current session
    [ObservableProperty] private bool isMeetingLoaded = false;

    /// <summary>
    /// The check-in fields are filled together by ApplyCheckInSession and cleared together on
    /// failure, on restore and in ClearMeeting.
    /// </summary>
    [ObservableProperty] private string checkInCode = string.Empty;
    [ObservableProperty] private string checkInStatus = string.Empty;
    [ObservableProperty] private ImageSource? checkInQrImage;
    [ObservableProperty] private bool hasActiveCheckIn;
    [ObservableProperty] private string nfcCheckInLink = string.Empty;
    /// <summary>
    /// PNG bytes of the current QR image, kept so ExportCheckInQrAsync can write them to a file.
    /// </summary>
    private byte[]? _checkInQrBytes;
    /// <summary>
    /// Bumped by every ResetMembersWithSubscriptions; a member load captures the value and adds
    /// nothing once it has changed, so an older load never appends to a newer roster.
    /// </summary>
    private int _memberLoadVersion;
    /// <summary>
    /// Bumped on a group change and by each history load; LoadMeetingHistoryAsync stops as soon as
    /// the value no longer matches the one it took.
    /// </summary>
    private int _historyLoadVersion;

    /// <summary>
    /// In headcount-only mode the entered headcount, clamped at 0, is the present count; otherwise
    /// members marked present are counted. Example: 12 members with 9 present and 4 additional
    /// gives Present 9, Absent 3, Total 13; headcount-only with Headcount 25 gives 25, 0 and 25.
    /// </summary>
    public int PresentCount => UseHeadcountOnly ? Math.Max(0, Headcount) : (Members?.Count(m => m.IsPresent) ?? 0);
    public int AbsentCount => UseHeadcountOnly ? 0 : Math.Max(0, (Members?.Count ?? 0) - PresentCount);
    public int TotalAttendeeCount => UseHeadcountOnly ? Math.Max(0, Headcount) : PresentCount + Math.Max(0, AdditionalAttendees);

    /// <summary>
    /// Only TotalAttendeeCount depends on this value, so it is the only extra notification raised.
    /// </summary>
    public int AdditionalAttendees
    {
        get => _additionalAttendees;
        set
        {
            if (SetProperty(ref _additionalAttendees, value))
                OnPropertyChanged(nameof(TotalAttendeeCount));
        }
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }


    private string _buttonImage = "chevron_up.png";

    private string _leftPaneImage = "chevron_left.png";

    private string _rightPaneImage = "chevron_right.png";

    public string ButtonImage
    {
        get => _buttonImage;  // use the field
        set => SetProperty(ref _buttonImage, value);
    }

    public string LeftPaneImage
    {
        get => _leftPaneImage;  // use the field
        set => SetProperty(ref _leftPaneImage, value);
    }

    public string RightPaneImage
    {
        get => _rightPaneImage;  // use the field
        set => SetProperty(ref _rightPaneImage, value);
    }

    /// <summary>
    /// Starts open while the right pane starts closed; ToggleRightPane keeps the two opposite.
    /// </summary>
    private bool _isLeftPaneExpanded = true;

    public bool IsLeftPaneExpanded
    {
        get => _isLeftPaneExpanded;
        set => SetProperty(ref _isLeftPaneExpanded, value);
    }

    public bool IsRightPaneExpanded
    {
        get => _isRightPaneExpanded;
        set => SetProperty(ref _isRightPaneExpanded, value);
    }

    private string _singleChevronImage = "chevron_right.png";
    public string SingleChevronImage
    {
        get => _singleChevronImage;
        set => SetProperty(ref _singleChevronImage, value);
    }
    
    /// <summary>
    /// Only the database is required; the other dependencies are optional and checked where used.
    /// The messenger registration is weak, so it does not keep the view model alive.
    /// </summary>
    public AttendanceViewModel(DatabaseContext db, AuthService? authService = null, LatestOrganizationTaskRunner? organizationLoads = null, IAttendanceCheckInService? checkInService = null)
    {
        _db = db;
        _organizationLoads = organizationLoads ?? new LatestOrganizationTaskRunner();
        _checkInService = checkInService;
        Access = new PageAccessState(authService, "AttendanceView", "Attendance");

        // Ensure PresentCount updates when the Members collection or any member's presence changes
        Members.CollectionChanged += OnMembersCollectionChanged;

        WeakReferenceMessenger.Default.Register<SelectedOrganizationChangedMessage>(this);

        try
        {
            // When the shell already has an organization selected, it is loaded at once through
            // the same path as a change message; detection errors are reported without an
            // OperationStatus.
            if (AppPage.Current is AppShell shell && shell.SelectedOrganization != null)
            {
                _currentOrgId = shell.SelectedOrganization.OrganizationId;
                Receive(new SelectedOrganizationChangedMessage(_currentOrgId));
            }
        }
        catch (Exception ex)
        {
            _organizationLoads.ReportFailure(
                ex,
                null,
                "detecting the selected organization for attendance",
                "The selected organization could not be detected.");
        }
    }

    /// <summary>
    /// Access is refreshed before any loading because OnGroupChangedAsync reads CanEdit to decide
    /// whether recurring occurrences are generated.
    /// </summary>
    [RelayCommand]
    public async Task LoadAsync()
    {
        // Re-read the authoritative role, position, and station assignments every
        // time this page is visited so a server-side change is reflected promptly.
        await Access.RefreshAsync(_currentOrgId);

        Groups.Clear();

        if (!string.IsNullOrWhiteSpace(_currentOrgId))
        {
            var list = await _db.GetGroupsForOrganizationAsync_Filtered(_currentOrgId);
            foreach (var g in list)
                Groups.Add(g);
        }

        // SelectedGroup keeps its value across the Groups reload, so its property-change handler
        // does not fire and its meetings have to be reloaded by this direct call.
        if (SelectedGroup != null)
        {
            // trigger change handler
            await OnGroupChangedAsync();
        }
    }

    /// <summary>
    /// Everything tied to the old group is cleared before any await; bumping the history version
    /// makes a history load still running for the old group stop at its next check.
    /// </summary>
    private async Task OnGroupChangedAsync()
    {
        Meetings.Clear();
        ResetMembersWithSubscriptions();
        _historyLoadVersion++;
        MeetingHistory.Clear();

        if (SelectedGroup == null) return;

        // Only editors generate recurring occurrences up to now, and this runs before meetings are
        // read so new occurrences appear in the list.
        if (Access.CanEdit && !string.IsNullOrWhiteSpace(_currentOrgId))
            await _db.EnsureRecurringAttendanceOccurrencesAsync(SelectedGroup.GroupId, _currentOrgId, DateTime.Now);

        var meetings = await _db.GetMeetingsForGroupAsync(SelectedGroup.GroupId, _currentOrgId);
        foreach (var m in meetings)
            Meetings.Add(m);

        // History is loaded in the background while the meeting list is already shown.
        _ = LoadMeetingHistoryAsync(SelectedGroup.GroupId);

        SelectedMeeting = null; // force user to select a meeting or create one
    }

    /// <summary>
    /// Loads the roster, presence, headcount and saved check-in for the meeting just selected.
    /// </summary>
    private async Task OnSelectedMeetingChangedAsync(MeetingEntity? value)
    {
        if (value == null)
        {
            // clearing selection -> enable editing
            IsMeetingLoaded = false;
            ResetMembersWithSubscriptions();
            return;
        }

        // ensure the selected group is set for the meeting
        if (SelectedGroup == null)
            SelectedGroup = Groups.FirstOrDefault(g => g.GroupId == value.GroupId);

        // when a meeting is selected, populate Presence collection from attendance for that meeting
        // Note: editing is controlled in the notify handler so the UI state is consistent.

        // Load member information and attendance
        ResetMembersWithSubscriptions();
        // Captured after the reset above; if another selection resets the roster during the awaits
        // below, the Where filter drops every member. Example: picking meeting A then B quickly
        // leaves A's load resuming with a stale version and adding no one.
        var memberLoad = _memberLoadVersion;
        if (SelectedGroup != null)
        {
            var memberIds = await _db.GetMemberIdsForGroupAsync(SelectedGroup.GroupId);
            // A group with no member IDs shows the organization's whole member list; trimming the
            // joined name removes the space when a first or last name is missing.
            if (memberIds.Count > 0)
            {
                var allMembers = await _db.GetMembersAsync(_currentOrgId);
                foreach (var member in allMembers.Where(mm => memberLoad == _memberLoadVersion && memberIds.Contains(mm.MemberId)))
                {
                    AddMemberWithSubscription(new MemberAttendance(member.MemberId, ($"{member.FirstName} {member.LastName}").Trim(), false));
                }
            }
            else
            {
                var allMembers = await _db.GetMembersAsync(_currentOrgId);
                foreach (var member in allMembers.Where(mm => memberLoad == _memberLoadVersion))
                {
                    AddMemberWithSubscription(new MemberAttendance(member.MemberId, ($"{member.FirstName} {member.LastName}").Trim(), false));
                }
            }
        }

        // Attendance must come after the roster because it only sets IsPresent on members already
        // listed.
        await LoadAttendanceAsync();
        await LoadHeadcountAsync();

        IsMeetingLoaded = true;
        // Runs after IsMeetingLoaded so the check-in area belongs to a loaded meeting.
        await RestoreMemberCheckInAsync(value);
    }

    private async Task LoadAllForSelectedAsync()
    {
        await LoadAttendanceAsync();
        await LoadHeadcountAsync();
    }

    /// <summary>
    /// Reads SelectedMeeting at call time and applies stored presence to the current roster; rows
    /// with a blank member ID are ignored.
    /// </summary>
    private async Task LoadAttendanceAsync()
    {
        if (SelectedMeeting == null) return;

        var records = await _db.GetAttendanceForMeetingAsync(SelectedMeeting.MeetingId);

        // Duplicate attendance rows should never produce duplicate UI entries or
        // alternating Present/Absent states. Keep only the newest record per
        // member ID. This protects against legacy local rows and non-targeted
        // server writes when a backend constraint is unavailable.
        var presentByMember = records
            .Where(a => !string.IsNullOrWhiteSpace(a.MemberId))
            .GroupBy(a => a.MemberId!, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group
                    .OrderByDescending(a => a.ServerUpdatedAtUtc ?? a.UpdatedAtUtc ?? a.CreatedAtUtc ?? 0)
                    .ThenByDescending(a => a.Version ?? 0)
                    .ThenByDescending(a => a.AttendanceRecordId, StringComparer.Ordinal)
                    .First()
                    .Present,
                StringComparer.Ordinal);
        foreach (var member in Members)
        {
            // A member with no stored record is shown absent.
            member.IsPresent = presentByMember.TryGetValue(member.MemberId, out var present) && present;
        }

        // notify UI that presence information may have changed
        OnPropertyChanged(nameof(Members));
        OnPropertyChanged(nameof(PresentCount));
    }

    // Load headcount for the selected meeting
    private async Task LoadHeadcountAsync()
    {
        // Zeroed first so a meeting without a headcount row does not show the previous meeting's
        // numbers.
        Headcount = 0;
        AdditionalAttendees = 0;
        if (SelectedMeeting == null) return;

        var meetingHeadcount = await _db.GetHeadcountForMeetingAsync(SelectedMeeting.MeetingId);
        if (meetingHeadcount != null)
        {
            Headcount = meetingHeadcount.GeneralCount;
            AdditionalAttendees = meetingHeadcount.AdditionalAttendees;
            UseHeadcountOnly = meetingHeadcount.IsHeadcountOnly;
        }
    }

    /// <summary>
    /// Rebuilds the history list newest first, querying headcount and attendance for each meeting
    /// in turn.
    /// </summary>
    private async Task LoadMeetingHistoryAsync(string groupId)
    {
        // Pre-incremented so this load owns the current version; the check after each meeting's
        // queries abandons the list partway once a newer load or group change begins.
        var historyLoad = ++_historyLoadVersion;
        var groupName = SelectedGroup?.GroupName ?? string.Empty;
        MeetingHistory.Clear();

        var meetings = await _db.GetMeetingsForGroupAsync(groupId, _currentOrgId);

        foreach (var m in meetings.OrderByDescending(x => x.MeetingDate))
        {
            var meetingHeadcount = await _db.GetHeadcountForMeetingAsync(m.MeetingId);
            var records = await _db.GetAttendanceForMeetingAsync(m.MeetingId);
            if (historyLoad != _historyLoadVersion) return;

            int headcount = meetingHeadcount?.GeneralCount ?? 0;
            int additional = meetingHeadcount?.AdditionalAttendees ?? 0;
            bool headcountOnly = meetingHeadcount?.IsHeadcountOnly ?? false;

            // Same newest-row-per-member rule as LoadAttendanceAsync, without the record-ID
            // tie-break.
            var uniqueRecords = records
                .Where(a => !string.IsNullOrWhiteSpace(a.MemberId))
                .GroupBy(a => a.MemberId!, StringComparer.Ordinal)
                .Select(group => group
                    .OrderByDescending(a => a.ServerUpdatedAtUtc ?? a.UpdatedAtUtc ?? a.CreatedAtUtc ?? 0)
                    .ThenByDescending(a => a.Version ?? 0)
                    .First())
                .ToList();
            int presentCount = uniqueRecords.Count(a => a.Present);
            int memberCount = uniqueRecords.Count;
            int total;
            int absent;
            // Headcount-only meetings take every figure from the stored headcount. Otherwise, with
            // 10 members having records, 7 present and 3 additional: total 10, Headcount 13,
            // absent 3; memberCount counts members with records, not the current roster.
            if (headcountOnly)
            {
                total = headcount;
                presentCount = headcount;
                absent = 0;
            }
            else
            {
                // Total is present members plus additional attendees
                total = presentCount + additional;

                // Display capacity as member roster plus additional attendees. The
                // stored generic count can be stale when members are added later.
                headcount = memberCount + additional;
                absent = Math.Max(0, memberCount - presentCount);
            }

            // The item's PresentCount receives the total, which includes additional attendees.
            MeetingHistory.Add(new MeetingHistoryItem
            {
                MeetingId = m.MeetingId,
                MeetingDate = m.MeetingDate,
                GroupName = groupName,
                Headcount = headcount,
                PresentCount = total,
                AbsentCount = absent
            });
        }
    }

    /// <summary>
    /// Checks a configured service first, then edit rights, a selected meeting and an organization,
    /// showing a message for whichever is missing.
    /// </summary>
    [RelayCommand]
    private async Task CreateMemberCheckInAsync()
    {
        if (_checkInService is null)
        {
            CheckInStatus = "Attendance check-in is not configured in this build.";
            return;
        }

        if (!Access.CanEdit || SelectedMeeting is null || string.IsNullOrWhiteSpace(_currentOrgId))
        {
            CheckInStatus = "Open and save a meeting before creating its member check-in code.";
            return;
        }

        try
        {
            // Non-recurring meetings are each scheduled individually, so a repeated
            // QR/NFC check-in must stay bound to that one meeting. Recurring series
            // intentionally use the recurrence ID and let the server resolve the
            // closest occurrence.
            CheckInStatus = SelectedMeeting.IsRecurring
                ? "Creating or restoring this recurring meeting's permanent check-in code..."
                : "Creating a short-lived check-in code...";
            // A recurring meeting without a series ID falls back to its own meeting ID.
            var checkInMeetingId = SelectedMeeting.IsRecurring
                && !string.IsNullOrWhiteSpace(SelectedMeeting.RecurrenceSeriesId)
                    ? SelectedMeeting.RecurrenceSeriesId!
                    : SelectedMeeting.MeetingId;
            var session = await _checkInService.CreateAsync(_currentOrgId, checkInMeetingId, AttendanceCheckInCreateOptions.FromMeeting(SelectedMeeting));
            ApplyCheckInSession(session);
            // The message follows the session's own IsRecurring flag; the expiry is shown in local
            // short time format.
            CheckInStatus = session.IsRecurring
                ? "This QR code and NFC link stay the same for every recurring occurrence. The backend selects the closest meeting time."
                : $"Valid until {session.ExpiresAtUtc.ToLocalTime():t}. Members scan the QR code or use Check-in on Home.";
        }
        catch (Exception ex)
        {
            // On any failure all check-in state is cleared so no stale code stays on screen, and
            // the exception message becomes the status.
            HasActiveCheckIn = false;
            CheckInQrImage = null;
            _checkInQrBytes = null;
            CheckInCode = string.Empty;
            NfcCheckInLink = string.Empty;
            CheckInStatus = ex.Message;
        }
    }

    /// <summary>
    /// Clears the previous meeting's check-in first; only recurring meetings are looked up, since
    /// only they keep a saved session.
    /// </summary>
    private async Task RestoreMemberCheckInAsync(MeetingEntity meeting)
    {
        HasActiveCheckIn = false;
        CheckInCode = string.Empty;
        NfcCheckInLink = string.Empty;
        CheckInQrImage = null;
        _checkInQrBytes = null;

        if (_checkInService is null || !meeting.IsRecurring || string.IsNullOrWhiteSpace(_currentOrgId)) return;

        try
        {
            var session = await _checkInService.GetExistingAsync(
                _currentOrgId, meeting.MeetingId, meeting.RecurrenceSeriesId);
            // The selection is compared again because the user may have picked another meeting
            // while the lookup was awaited.
            if (session is null || SelectedMeeting?.MeetingId != meeting.MeetingId) return;

            ApplyCheckInSession(session);
            CheckInStatus = "Saved recurring QR code and NFC link restored.";
        }
        catch
        {
            // Any error from the lookup is treated as no saved session.
            CheckInStatus = "No saved recurring QR/NFC check-in was found. Create one when you are ready.";
        }
    }

    /// <summary>
    /// The QR code encodes the check-in link, not the code, at error-correction level Q (about 25%
    /// recoverable) with 12 pixels per module.
    /// </summary>
    private void ApplyCheckInSession(AttendanceCheckInSession session)
    {
        CheckInCode = session.Code;
        NfcCheckInLink = session.CheckInLink;
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(session.CheckInLink, QRCodeGenerator.ECCLevel.Q);
        using var png = new PngByteQRCode(data);
        var bytes = png.GetGraphic(12);
        _checkInQrBytes = bytes;
        // The factory opens a new read-only stream over the same bytes on each call, so the image
        // can be read more than once.
        CheckInQrImage = ImageSource.FromStream(() => new MemoryStream(bytes, writable: false));
        HasActiveCheckIn = true;
    }

    [RelayCommand]
    private async Task ExportCheckInQrAsync()
    {
        // Export needs QR bytes from a create or restore and a selected meeting.
        if (_checkInQrBytes is not { Length: > 0 } || SelectedMeeting is null)
        {
            CheckInStatus = "Create or restore the QR code before exporting it.";
            return;
        }

        // Keeps only letters, digits, '-' and '_', at most 60 characters; for example "Youth Night
        // #3" becomes "YouthNight3", and a name with none of these becomes "attendance".
        var safeName = new string((SelectedMeeting.MeetingName ?? "attendance")
            .Where(character => char.IsLetterOrDigit(character) || character is '-' or '_')
            .Take(60)
            .ToArray());
        if (string.IsNullOrWhiteSpace(safeName)) safeName = "attendance";
        // The file goes to the app cache; a later export with the same meeting name overwrites it.
        var path = Path.Combine(FileSystem.CacheDirectory, $"CharitySync-{safeName}-check-in-QR.png");
        await File.WriteAllBytesAsync(path, _checkInQrBytes);
        await Share.Default.RequestAsync(new ShareFileRequest("Share attendance check-in QR code", new ShareFile(path)));
        CheckInStatus = "QR code is ready to share or save.";
    }

    [RelayCommand]
    private async Task CopyNfcCheckInLinkAsync()
    {
        // Nothing is copied until a session has produced a link.
        if (string.IsNullOrWhiteSpace(NfcCheckInLink)) return;
        await Clipboard.Default.SetTextAsync(NfcCheckInLink);
        CheckInStatus = "NFC-ready check-in link copied. Write this URL to an NDEF URL tag with the phone's NFC tag writer.";
    }

    [RelayCommand]
    private void SetAttendanceFilter(string filter)
    {
        // Blank input selects "All"; any other unknown string is stored as given and
        // RefreshFilteredMembers shows everyone for it.
        SelectedAttendanceFilter = string.IsNullOrWhiteSpace(filter) ? "All" : filter;
    }

    [RelayCommand]
    private void MarkAllPresent()
    {
        // Goes through ToggleAll, so the same edit-right check applies.
        ToggleAll(true);
    }

    [RelayCommand]
    private void MarkAllAbsent()
    {
        ToggleAll(false);
    }

    [RelayCommand]
    public async Task CreateOrLoadMeetingAsync()
    {
        // The edit check comes first; all three fields are then validated together so every error
        // shows at once.
        if (!Access.RequireEdit(OperationStatus, "create a meeting")) return;

        GroupError = SelectedGroup is null ? "Select a group." : string.Empty;
        MeetingDateError = MeetingDateTime is null ? "Select a meeting date and time." : string.Empty;
        MeetingNameError = string.IsNullOrWhiteSpace(MeetingName) ? "Enter a meeting name." : string.Empty;
        if (!string.IsNullOrWhiteSpace(GroupError) || !string.IsNullOrWhiteSpace(MeetingDateError) || !string.IsNullOrWhiteSpace(MeetingNameError))
        {
            OperationStatus.ShowWarning("Correct the highlighted meeting fields before continuing.");
            return;
        }

        // The mutation scope is disposed when the method returns, early returns included.
        using var mutation = Access.BeginMutation();

        var date = MeetingDateTime!.Value;
        var organizationId = !string.IsNullOrWhiteSpace(_currentOrgId) ? _currentOrgId : SelectedGroup!.OrganizationId;
        // Returns the existing meeting for these details or creates one; a null result ends the
        // command without a message.
        var meeting = await _db.CreateOrGetAttendanceMeetingAsync(SelectedGroup!.GroupId, date, organizationId, MeetingName, RecurrenceStorageValue());
        if (meeting == null) return;

        // New meetings go to the top of the list, and a meeting already listed is not added twice.
        if (Meetings.FirstOrDefault(m => m.MeetingId == meeting.MeetingId) == null)
            Meetings.Insert(0, meeting);

        // Setting SelectedMeeting also starts OnSelectedMeetingChangedAsync in the background; its
        // member list is superseded by the load below.
        SelectedMeeting = meeting;
        MeetingDateTime = SelectedMeeting.MeetingDate;

        // Load member info and attendance
        ResetMembersWithSubscriptions();
        var memberIds = await _db.GetMemberIdsForGroupAsync(SelectedGroup.GroupId);
        if (memberIds.Count > 0)
        {
            var allMembers = await _db.GetMembersAsync(_currentOrgId);
            foreach (var member in allMembers.Where(mm => memberIds.Contains(mm.MemberId)))
            {
                AddMemberWithSubscription(new MemberAttendance(member.MemberId, ($"{member.FirstName} {member.LastName}").Trim(), false));
            }
        }
        else
        {
            var allMembers = await _db.GetMembersAsync(_currentOrgId);
            foreach (var member in allMembers)
            {
                AddMemberWithSubscription(new MemberAttendance(member.MemberId, ($"{member.FirstName} {member.LastName}").Trim(), false));
            }
        }

        // Presence and headcount are applied to the roster built just above.
        await LoadAttendanceAsync();
        await LoadHeadcountAsync();

        IsMeetingLoaded = true;
        // History is refreshed in the background so the new meeting appears there.
        if (SelectedGroup != null)
            _ = LoadMeetingHistoryAsync(SelectedGroup.GroupId);
    }

    /// <summary>
    /// Saves meeting details, the headcount row and one attendance record per listed member,
    /// creating the meeting first when none is selected.
    /// </summary>
    [RelayCommand]
    public async Task SaveAttendanceAsync()
    {
        if (!Access.RequireEdit(OperationStatus, "save attendance")) return;

        GroupError = SelectedGroup is null ? "Select a group." : string.Empty;
        // A date is required only when no meeting is selected, because an existing meeting already
        // has one.
        MeetingDateError = SelectedMeeting is null && MeetingDateTime is null ? "Select a meeting date." : string.Empty;
        MeetingNameError = string.IsNullOrWhiteSpace(MeetingName) ? "Enter a meeting name." : string.Empty;
        if (!string.IsNullOrWhiteSpace(GroupError) || !string.IsNullOrWhiteSpace(MeetingDateError) || !string.IsNullOrWhiteSpace(MeetingNameError))
        {
            OperationStatus.ShowWarning("Correct the highlighted attendance fields before saving.");
            return;
        }

        // Progress is shown before the mutation scope opens and is replaced by Complete, Fail, a
        // warning or the failure report.
        OperationStatus.Begin("Saving attendance…");
        using var mutation = Access.BeginMutation();

        try
        {
            var meetingId = SelectedMeeting?.MeetingId;
            MeetingEntity? createdMeeting = null;
            // With no meeting selected, one is created from the entered fields before anything is
            // saved against it.
            if (meetingId is null)
            {
                if (MeetingDateTime is null)
                {
                    MeetingDateError = "Select a meeting date.";
                    OperationStatus.ShowWarning(MeetingDateError);
                    return;
                }

                var date = MeetingDateTime.Value;
                var organizationId = !string.IsNullOrWhiteSpace(_currentOrgId) ? _currentOrgId : SelectedGroup!.OrganizationId;
                var meeting = await _db.CreateOrGetAttendanceMeetingAsync(SelectedGroup!.GroupId, date, organizationId, MeetingName, RecurrenceStorageValue());
                if (meeting == null)
                {
                    OperationStatus.Fail("Attendance was not saved because the meeting could not be created. Select Create Meeting and try again.");
                    return;
                }

                if (Meetings.FirstOrDefault(m => m.MeetingId == meeting.MeetingId) == null)
                    Meetings.Insert(0, meeting);

                createdMeeting = meeting;
                meetingId = meeting.MeetingId;
            }

            // Name and recurrence are written on every save so edits to an existing meeting
            // persist.
            await _db.UpdateAttendanceMeetingDetailsAsync(meetingId, MeetingName, RecurrenceStorageValue());

            int present = PresentCount;
            int total = Members.Count;
            // Headcount-only mode stores the headcount, or 0 when not positive. Otherwise a
            // positive Headcount wins, else roster plus additional: 12 members and 3 additional
            // with Headcount 0 stores 15. LoadHeadcountAsync then sets Headcount to 15, so later
            // saves keep 15.
            int generalCount;
            if (UseHeadcountOnly)
            {
                // headcount-only mode: general count is the headcount
                generalCount = Headcount > 0 ? Headcount : 0;
            }
            else
            {
                // general count covers the member roster plus additional attendees
                var totalWithAdditional = total + AdditionalAttendees;

                generalCount = Headcount > 0 ? Headcount : totalWithAdditional;
            }

            await _db.SaveHeadcountAsync(meetingId, generalCount, AdditionalAttendees, UseHeadcountOnly);

            // Absent members are written too, one record each; the query is deferred until
            // SaveAttendanceAsync enumerates it.
            var list = Members.Select(m => new AttendanceRecordEntity
            {
                MeetingId = meetingId,
                MemberId = m.MemberId,
                Present = m.IsPresent
            });

            await _db.SaveAttendanceAsync(meetingId, list);

            // The new meeting is selected only after its records are written, so the roster reset
            // and reload its change handler starts happen after the user's marks are saved and
            // read back their stored presence.
            if (createdMeeting != null)
            {
                SelectedMeeting = createdMeeting;
                MeetingDateTime = SelectedMeeting.MeetingDate;
            }

            // Reloading from storage makes the screen show the stored values after the newest-row
            // rule is applied.
            await LoadAttendanceAsync();
            await LoadHeadcountAsync();

            IsMeetingLoaded = true;
            if (SelectedGroup != null)
                _ = LoadMeetingHistoryAsync(SelectedGroup.GroupId);

            OperationStatus.Complete("Attendance saved on this device. Synchronization is queued.");
        }
        catch (Exception ex)
        {
            // Save failures are reported through the runner into OperationStatus with a retry
            // message.
            _organizationLoads.ReportFailure(
                ex,
                OperationStatus,
                "saving attendance",
                "Attendance was not saved. Review the meeting and try again.");
        }
    }

    [RelayCommand]
    public void ToggleAll(object parameter)
    {
        if (!Access.RequireEdit(OperationStatus, "change attendance")) return;

        // Accepts a bool or a string parsed case-insensitively; anything else, such as null or
        // "yes", marks everyone absent.
        bool val = parameter is bool b ? b : (parameter is string s && bool.TryParse(s, out var r) && r);
        foreach (var m in Members)
        {
            m.IsPresent = val;
        }
        OnPropertyChanged(nameof(Members));
        OnPropertyChanged(nameof(PresentCount));
    }

    [RelayCommand]
    public void ClearMeeting()
    {
        // Clearing the selection also runs the meeting handler, which resets members and reopens
        // editing; the lines below reset the remaining fields directly.
        SelectedMeeting = null;
        MeetingDateTime = null;
        MeetingName = SelectedGroup?.GroupName ?? string.Empty;
        SelectedRecurrence = "Does not repeat";
        ResetMembersWithSubscriptions();
        IsMeetingEditable = true;
        IsMeetingLoaded = false;
        HasActiveCheckIn = false;
        _checkInQrBytes = null;
        CheckInCode = string.Empty;
        NfcCheckInLink = string.Empty;
        CheckInQrImage = null;
    }

    /// <summary>
    /// Presence handlers are attached as members enter the collection and detached as they leave;
    /// Clear raises a Reset with no OldItems, which is why ResetMembersWithSubscriptions detaches
    /// them itself before clearing.
    /// </summary>
    private void OnMembersCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
        {
            foreach (var item in e.OldItems.OfType<MemberAttendance>())
                item.PropertyChanged -= OnMemberAttendancePropertyChanged;
        }

        if (e.NewItems is not null)
        {
            foreach (var item in e.NewItems.OfType<MemberAttendance>())
                item.PropertyChanged += OnMemberAttendancePropertyChanged;
        }

        RefreshFilteredMembers();
        NotifyAttendanceSummaryChanged();
    }

    private void OnMemberAttendancePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a presence change can move a member between filters or alter the counts, so other
        // property changes are ignored.
        if (e.PropertyName != nameof(MemberAttendance.IsPresent)) return;
        RefreshFilteredMembers();
        NotifyAttendanceSummaryChanged();
    }

    /// <summary>
    /// Maps picker text to the stored pattern; anything unmatched is stored as "None".
    /// </summary>
    private string RecurrenceStorageValue() => SelectedRecurrence switch
    {
        "Weekly" => "Weekly",
        "Every 2 weeks" => "Biweekly",
        "Monthly" => "Monthly",
        _ => "None"
    };

    private static string RecurrenceDisplayValue(MeetingEntity meeting)
    {
        // A recurring meeting with a blank pattern is inferred from its interval: 2 weeks means
        // "Biweekly", any other value "Weekly". Example: IsRecurring true, pattern "", interval 2
        // displays "Every 2 weeks"; blank and not recurring displays "Does not repeat".
        var pattern = string.IsNullOrWhiteSpace(meeting.RecurrencePattern)
            && meeting.IsRecurring
                ? meeting.RecurrenceIntervalWeeks == 2 ? "Biweekly" : "Weekly"
                : meeting.RecurrencePattern;

        return pattern switch
        {
            "Weekly" => "Weekly",
            "Biweekly" => "Every 2 weeks",
            "Monthly" => "Monthly",
            _ => "Does not repeat"
        };
    }

    private void ResetMembersWithSubscriptions()
    {
        foreach (var member in Members)
            member.PropertyChanged -= OnMemberAttendancePropertyChanged;

        // The version bump makes any member load still awaiting discard its results.
        _memberLoadVersion++;
        Members.Clear();
        RefreshFilteredMembers();
        NotifyAttendanceSummaryChanged();
    }

    private void AddMemberWithSubscription(MemberAttendance item)
    {
        // The list and counts are refreshed after each addition, so they stay current while
        // members are added one at a time.
        item.PropertyChanged += OnMemberAttendancePropertyChanged;
        Members.Add(item);
        RefreshFilteredMembers();
        NotifyAttendanceSummaryChanged();
    }

    private void RefreshFilteredMembers()
    {
        IEnumerable<MemberAttendance> query = Members.AsEnumerable();

        // Search is trimmed and matched as a case-insensitive substring of the display name, then
        // the attendance filter is applied.
        var search = MemberSearchText?.Trim();
        if (!string.IsNullOrWhiteSpace(search))
            query = query.Where(member => member.DisplayName.Contains(search, StringComparison.OrdinalIgnoreCase));

        query = SelectedAttendanceFilter switch
        {
            "Present" => query.Where(member => member.IsPresent),
            "Absent" => query.Where(member => !member.IsPresent),
            _ => query
        };

        var filtered = query.ToList();
        // When the result matches the current list element by element, nothing is rebuilt; for
        // example, toggling presence under "All" leaves the bound list untouched, while unmarking
        // someone under "Present" rebuilds it.
        if (FilteredMembers.SequenceEqual(filtered)) return;

        FilteredMembers.Clear();
        foreach (var member in filtered)
            FilteredMembers.Add(member);
    }

    private void NotifyAttendanceSummaryChanged()
    {
        // All three counts are computed properties, so each needs its own notification.
        OnPropertyChanged(nameof(PresentCount));
        OnPropertyChanged(nameof(AbsentCount));
        OnPropertyChanged(nameof(TotalAttendeeCount));
    }

    public void Receive(SelectedOrganizationChangedMessage message)
    {
        // Make the newest organization context authoritative even when two
        // changes arrive before the first asynchronous load completes.
        _organizationLoads.Run(message.OrganizationId, async (organizationId, _) =>
        {
            // The organization is assigned inside the delegate, so it changes only when the runner
            // executes this load.
            _currentOrgId = organizationId;
            await LoadAsync();
        }, OperationStatus,
            "loading attendance after an organization change",
            "Attendance could not be loaded for the selected organization.");
    }

    [RelayCommand]
    private void ToggleVisibility()
    {
        IsExpanded = !IsExpanded;
        // The chevron follows the new state: down when expanded, up when collapsed.
        ButtonImage = IsExpanded
            ? "chevron_down.png"
            : "chevron_up.png";
    }

	
	[RelayCommand]
	private void ToggleRightPane()
	{
	    IsRightPaneExpanded = !IsRightPaneExpanded;
		// The left pane always takes the opposite state, and the chevron points left while the
		// right pane is open.
		IsLeftPaneExpanded = !IsRightPaneExpanded;
		SingleChevronImage = IsRightPaneExpanded ? "chevron_left.png" : "chevron_right.png";
    }
	
	[RelayCommand]
	private void ToggleLeftPane()
	{
    }
}
