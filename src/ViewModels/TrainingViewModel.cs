/*
 * Backs a training attendance page. It edits one training session, along with its attendee rows,
 * attendee signatures and attached documents, for the currently selected organization, and it
 * saves them through the injected training, document and signature services. An organization
 * change arrives as a message, bumps a generation counter and clears the page. The organization
 * reload and the attendee and document loads capture that counter and their ids before awaiting,
 * and drop their results if any of these changed in the meantime. Picking a prior session copies
 * it into Session and starts attendee and document loads without awaiting them. Signature edits
 * are staged on the rows and in a pending-delete map, and they reach storage only during
 * SaveAsync. The add, remove, save and upload commands first pass through Access, and caught
 * failures go to the shared task runner with OperationStatus.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using CharitySync.Data.Entities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CharitySync.Services;
using CharitySync.Messages;

namespace CharitySync.ViewModels
{
    public partial class TrainingViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
    {
        /// <summary>
        /// Page permission state for this view. Its RequireEdit gate and BeginMutation scope wrap
        /// the add, remove, save and upload commands, and it is refreshed on each organization
        /// reload.
        /// </summary>
        public PageAccessState Access { get; }

        private readonly ITrainingApplicationService _training;
        private readonly ITrainingDocumentService? _documents;
        private readonly ITrainingSignatureService? _signatures;
        private readonly IConfirmationDialogService? _confirmations;
        private readonly IPdfExportService _pdf;
        /// <summary>
        /// Receives each caught failure, along with an action text and a user-facing message. A
        /// default instance is created when none is injected.
        /// </summary>
        private readonly LatestOrganizationTaskRunner _taskErrors;
        /// <summary>
        /// Currently selected organization id, read from the shell at construction and overwritten
        /// by each organization-changed message. Null blocks saving, uploads and document access.
        /// </summary>
        private string? _orgId;
        /// <summary>
        /// Incremented on every organization change and every LoadAsync. Async loads take a
        /// snapshot before awaiting and discard their results once it has moved on, so a slow
        /// response for organization A cannot fill the page after a switch to B.
        /// </summary>
        private long _organizationGeneration;
        /// <summary>
        /// Maps attendance id to the SignaturePath that must be removed on the next save, either a
        /// cloud: reference or a local file path. Keys compare ordinally, and capturing a new
        /// signature for the same attendance cancels its entry.
        /// </summary>
        private readonly Dictionary<string, string> _pendingSignatureDeletes = new(StringComparer.Ordinal);
        [ObservableProperty]
        TrainingSessionEntity session = new();
        [ObservableProperty]
        ObservableCollection<TrainingAttendanceEntity> attendees = new();
        [ObservableProperty]
        TrainingAttendanceEntity? selectedAttendance;
        [ObservableProperty]
        ObservableCollection<MemberEntity> orgMembers = new();
        [ObservableProperty]
        ObservableCollection<TrainingDocumentItem> documents = new();
        /// <summary>
        /// True once the displayed session came from storage or has been saved. It drives the
        /// Save/Update caption and blocks document upload until a session exists.
        /// </summary>
        [ObservableProperty]
        bool hasSavedSession;
        public bool CanStartNewSession => !HasSavedSession;
        public string SaveActionText => HasSavedSession ? "Update" : "Save";
        /// <summary>
        /// Both computed properties depend on HasSavedSession, so this generated hook has to raise
        /// their notifications by hand, or bound labels would keep their old values.
        /// </summary>
        partial void OnHasSavedSessionChanged(bool value)
        {
            OnPropertyChanged(nameof(CanStartNewSession));
            OnPropertyChanged(nameof(SaveActionText));
        }
        [ObservableProperty]
        string courseError = string.Empty;
        public OperationStatus OperationStatus { get; } = new();
        public int AttendeeCount => Attendees.Count;
        /// <summary>
        /// Counts only rows whose MemberId is set. For example, three rows where one has just a
        /// typed name give AttendeeCount 3 and AssignedAttendeeCount 2.
        /// </summary>
        public int AssignedAttendeeCount => Attendees.Count(attendee => !string.IsNullOrWhiteSpace(attendee.MemberId));
        public bool HasNoAttendees => AttendeeCount == 0;
        public bool HasNoDocuments => Documents.Count == 0;
        /// <summary>
        /// Replaced as a whole on each reload rather than edited in place, which is why its setter
        /// raises a change notification.
        /// </summary>
        private ObservableCollection<TrainingSessionEntity> _priorSessions = new();
        public ObservableCollection<TrainingSessionEntity> PriorSessions
        {
            get => _priorSessions;
            set => SetProperty(ref _priorSessions, value);
        }

        private TrainingSessionEntity? _selectedSession;
        /// <summary>
        /// Setting a non-null session copies it into the editable Session and starts its loads.
        /// Setting null only clears the selection and leaves the form untouched.
        /// </summary>
        public TrainingSessionEntity? SelectedSession
        {
            get => _selectedSession;
            set
            {
                if (SetProperty(ref _selectedSession, value))
                    OnSelectedSessionChanged(value);
            }
        }

        private string? _totalClassHoursText;
        /// <summary>
        /// Text mirror of Session.TotalClassHours for the entry field. Text that fails decimal
        /// parsing under the current culture, including empty text, stores 0. For example, "3.5"
        /// gives 3.5 in a culture that uses a period as the decimal separator, and "abc" gives 0.
        /// </summary>
        public string? TotalClassHoursText
        {
            get => _totalClassHoursText;
            set
            {
                if (SetProperty(ref _totalClassHoursText, value))
                {
                    // parse
                    if (decimal.TryParse(value, out var d))
                        Session.TotalClassHours = d;
                    else
                        Session.TotalClassHours = 0m;
                }
            }
        }

        /// <summary>
        /// Copies the selected list item instead of binding it directly, so edits made in the form
        /// do not alter the PriorSessions entry itself.
        /// </summary>
        private void OnSelectedSessionChanged(TrainingSessionEntity? value)
        {
            if (value == null) return;

            // copy into Session so UI fields can bind normally
            Session = new TrainingSessionEntity
            {
                TrainingSessionId = value.TrainingSessionId,
                OrganizationId = value.OrganizationId,
                Course = value.Course,
                Date = value.Date,
                Instructor = value.Instructor,
                TotalClassHours = value.TotalClassHours,
                CertIssued = value.CertIssued,
                Location = value.Location
            };

            // update text field and flags
            TotalClassHoursText = value.TotalClassHours > 0m ? value.TotalClassHours.ToString() : string.Empty;
            // Marks the form as holding a stored session, which switches the caption to Update and
            // enables document upload.
            HasSavedSession = true;

            // load related data
            ReplaceAttendees(Array.Empty<TrainingAttendanceEntity>());
            // Neither load is awaited. Each one checks that Session still carries this session id
            // before applying its result, so a quick switch to another session discards the older
            // response.
            _ = LoadAttendeesForSelectedSessionAsync(value.TrainingSessionId);
            _ = LoadDocumentsForSessionAsync(value.TrainingSessionId);
        }

        /// <summary>
        /// Documents, signatures and confirmations are optional; the commands that need them warn
        /// or skip when they are absent. The initial organization comes from the shell page when
        /// one is current.
        /// </summary>
        public TrainingViewModel(ITrainingApplicationService training, IPdfExportService pdf, ITrainingDocumentService? documents = null, IConfirmationDialogService? confirmations = null, AuthService? authService = null, LatestOrganizationTaskRunner? taskErrors = null, ITrainingSignatureService? signatures = null)
        {
            _training = training;
            _pdf = pdf;
            _documents = documents;
            _signatures = signatures;
            _confirmations = confirmations;
            _taskErrors = taskErrors ?? new LatestOrganizationTaskRunner();
            Access = new PageAccessState(authService, "TrainingView", "Training");
            // A failure here is reported with no OperationStatus target and leaves _orgId null
            // until a message or load supplies one.
            try { if (AppPage.Current is AppShell a && a.SelectedOrganization is not null) _orgId = a.SelectedOrganization.OrganizationId; }
            catch (Exception exception) { _taskErrors.ReportFailure(exception, null, "detecting the selected organization for training", "The selected organization could not be detected."); }

            // Uses the weak messenger, so this registration does not by itself keep the view model
            // alive.
            WeakReferenceMessenger.Default.Register<SelectedOrganizationChangedMessage>(this, (r, m) => Receive(m));
        }

        public void Receive(SelectedOrganizationChangedMessage message)
        {
            // The counter and _orgId are updated on the calling thread before the reset is queued.
            // Any load finishing in between already sees the change and drops its result.
            var generation = Interlocked.Increment(ref _organizationGeneration);
            _orgId = message.OrganizationId;

            _ = MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // Invalidate the outgoing document selection before clearing rows and URLs.
                SelectedSession = null;
                // The blank session already carries the new organization id. A null message id
                // becomes an empty string, which SaveAsync rejects with a warning.
                Session = new TrainingSessionEntity { OrganizationId = message.OrganizationId ?? string.Empty };
                TotalClassHoursText = string.Empty;
                PriorSessions.Clear();
                OrgMembers.Clear();
                Documents.Clear();
                HasSavedSession = false;
                // Staged deletions belong to the previous organization's session and are dropped
                // without being sent.
                _pendingSignatureDeletes.Clear();
                ReplaceAttendees(Array.Empty<TrainingAttendanceEntity>());
                // The reload receives this message's generation, so if another change arrives
                // while it awaits, its results are ignored.
                await ReloadForOrganizationAsync(message.OrganizationId, generation);
            });
        }

        [RelayCommand]
        public async Task LoadAsync()
        {
            // Takes a fresh generation, which also invalidates loads still running from an earlier
            // selection or message.
            var generation = Interlocked.Increment(ref _organizationGeneration);
            await ReloadForOrganizationAsync(_orgId, generation);
            // Runs after the reload has finished. It clears the selection, hours text and
            // documents, but leaves Session and the attendee rows as they are.
            SelectedSession = null; TotalClassHoursText = string.Empty; Documents.Clear(); HasSavedSession = false; RefreshDocumentSummary();
            SyncAttendeeSelections();
        }

        /// <summary>
        /// Loads permissions, recent sessions and members one after another. It applies them only
        /// if the generation and organization id are still the ones it started with, then
        /// re-resolves attendee selections against the new member list.
        /// </summary>
        private async Task ReloadForOrganizationAsync(string? organizationId, long generation)
        {
            await Access.RefreshAsync(organizationId);
            var sessions = await _training.LoadRecentSessionsAsync(organizationId);
            var members = await _training.LoadMembersAsync(organizationId);
            if (generation != Volatile.Read(ref _organizationGeneration) || !string.Equals(organizationId, _orgId, StringComparison.Ordinal))
                return;
            PriorSessions = new ObservableCollection<TrainingSessionEntity>(sessions);
            OrgMembers.Clear();
            foreach (var member in members)
                OrgMembers.Add(member);
            SyncAttendeeSelections();
        }

        /// <summary>
        /// Applies its result without a generation check. The attendee load that calls it performs
        /// the checks afterwards.
        /// </summary>
        private async Task LoadOrgMembersAsync()
        {
            OrgMembers.Clear();
            foreach (var m in await _training.LoadMembersAsync(_orgId))
                OrgMembers.Add(m);
            SyncAttendeeSelections();
        }

        /// <summary>
        /// Used after a save to show the newly stored session among the recent ones.
        /// </summary>
        private async Task LoadPriorSessionsAsync()
        {
            var sessions = await _training.LoadRecentSessionsAsync(_orgId);
            PriorSessions = new ObservableCollection<TrainingSessionEntity>(sessions);
        }

        private async Task LoadDocumentsForSessionAsync(string? sessionId)
        {
            // Any missing prerequisite (no document service, organization or session id) empties
            // the list, so another session's documents are not left visible.
            if (_documents is null || string.IsNullOrWhiteSpace(_orgId) || string.IsNullOrWhiteSpace(sessionId))
            {
                Documents.Clear();
                RefreshDocumentSummary();
                return;
            }

            var organizationId = _orgId;
            var generation = Volatile.Read(ref _organizationGeneration);
            try
            {
                var result = await _documents.ListAsync(organizationId, sessionId, CancellationToken.None);
                // Three guards: the generation, the organization id and the session shown in the
                // form. A mismatch on any of them means the page has moved on.
                if (generation != Volatile.Read(ref _organizationGeneration)
                    || !string.Equals(organizationId, _orgId, StringComparison.Ordinal)
                    || !string.Equals(Session.TrainingSessionId, sessionId, StringComparison.Ordinal))
                    return;
                Documents = new ObservableCollection<TrainingDocumentItem>(result); RefreshDocumentSummary();
            }
            catch (Exception exception)
            {
                _taskErrors.ReportFailure(exception, OperationStatus, "loading training documents", "Training documents could not be loaded from cloud storage.");
            }
        }

        /// <summary>
        /// Wrapper for the unawaited call from session selection, so its exceptions are reported
        /// instead of being lost. SaveAsync calls the inner method directly, and its own catch
        /// reports failures there.
        /// </summary>
        private async Task LoadAttendeesForSelectedSessionAsync(string sessionId)
        {
            try
            {
                await LoadAttendeesForSessionAsync(sessionId);
            }
            catch (Exception exception)
            {
                _taskErrors.ReportFailure(exception, OperationStatus, "loading training attendees", "Training attendees could not be loaded.");
            }
        }

        /// <summary>
        /// Loads members first if none are loaded, then the attendance rows, then any referenced
        /// members missing from the list, so each row can resolve its member. Only then are the
        /// rows swapped in and the signature previews fetched.
        /// </summary>
        private async Task LoadAttendeesForSessionAsync(string sessionId)
        {
            var organizationId = _orgId;
            var generation = Volatile.Read(ref _organizationGeneration);
            if (OrgMembers.Count == 0) await LoadOrgMembersAsync();

            var list = await _training.LoadAttendancesAsync(sessionId, organizationId);
            if (generation != Volatile.Read(ref _organizationGeneration)
                || !string.Equals(organizationId, _orgId, StringComparison.Ordinal)
                || !string.Equals(Session.TrainingSessionId, sessionId, StringComparison.Ordinal))
                return;

            // Each distinct non-blank MemberId absent from OrgMembers is looked up on its own. For
            // example, rows referencing ids A, A and B, with only A loaded, trigger a single
            // lookup, for B.
            foreach (var id in list.Select(attendance => attendance.MemberId).Where(memberId => !string.IsNullOrWhiteSpace(memberId)).Distinct(StringComparer.Ordinal))
            {
                if (OrgMembers.Any(member => string.Equals(member.MemberId, id, StringComparison.Ordinal)))
                    continue;

                var member = await _training.FindMemberAsync(id ?? "");
                // Rechecked after every lookup, because each await is another chance for the
                // organization or session to change.
                if (generation != Volatile.Read(ref _organizationGeneration)
                    || !string.Equals(organizationId, _orgId, StringComparison.Ordinal)
                    || !string.Equals(Session.TrainingSessionId, sessionId, StringComparison.Ordinal))
                    return;

                // A lookup that finds nothing leaves that member out, so ResolveCanonicalMember
                // falls back to the stored name or gives no match.
                if (member is not null) OrgMembers.Add(member);
            }

            ReplaceAttendees(list); SyncAttendeeSelections();
            // Previews load after the rows are in place. Each attendee's failure is reported
            // separately without stopping the rest.
            await LoadSignaturePreviewsAsync(list, organizationId, sessionId);
        }

        /// <summary>
        /// Does nothing until both lists are filled. That is why it is called after members load
        /// and after attendees load: whichever finishes last does the matching.
        /// </summary>
        internal void SyncAttendeeSelections()
        {
            if (OrgMembers.Count == 0 || Attendees.Count == 0) return;
            foreach (var attendee in Attendees) RestoreAttendeeSelection(attendee);
            RefreshAttendeeSummary();
        }

        /// <summary>
        /// Points the row at the instance held in OrgMembers and stores its position there; an
        /// unmatched row gets index -1. The setter is skipped when the row already holds that
        /// instance.
        /// </summary>
        public void RestoreAttendeeSelection(TrainingAttendanceEntity attendee)
        {
            ArgumentNullException.ThrowIfNull(attendee);
            var member = ResolveCanonicalMember(attendee);
            if (member is null)
            {
                attendee.SelectedMemberIndex = -1;
                return;
            }

            if (!ReferenceEquals(attendee.SelectedMember, member))
                attendee.SelectedMember = member;
            attendee.SelectedMemberIndex = OrgMembers.IndexOf(member);
        }

        /// <summary>
        /// An id match wins; the name is only a case-insensitive fallback. For example, a row with
        /// no id and the name "jane doe" resolves to the first member whose FullName is "Jane Doe".
        /// </summary>
        private MemberEntity? ResolveCanonicalMember(TrainingAttendanceEntity attendee)
        {
            if (!string.IsNullOrWhiteSpace(attendee.MemberId))
            {
                var byId = OrgMembers.FirstOrDefault(member =>
                    string.Equals(member.MemberId, attendee.MemberId, StringComparison.Ordinal));
                if (byId is not null) return byId;
            }

            return string.IsNullOrWhiteSpace(attendee.SelectedMemberName)
                ? null
                : OrgMembers.FirstOrDefault(member =>
                    string.Equals(member.FullName, attendee.SelectedMemberName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Unhooks the old rows before replacing the collection, so discarded rows stop triggering
        /// summary refreshes, then hooks each new row. AddRow, RemoveRow and SaveAsync keep the
        /// same pairing by hand.
        /// </summary>
        private void ReplaceAttendees(IEnumerable<TrainingAttendanceEntity> attendees)
        {
            foreach (var attendee in Attendees)
                attendee.PropertyChanged -= OnAttendeePropertyChanged;

            Attendees = new ObservableCollection<TrainingAttendanceEntity>(attendees);

            foreach (var attendee in Attendees)
                attendee.PropertyChanged += OnAttendeePropertyChanged;

            RefreshAttendeeSummary();
        }

        /// <summary>
        /// Only member assignment changes affect the counts, so other edits on a row are ignored.
        /// </summary>
        private void OnAttendeePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(TrainingAttendanceEntity.MemberId)
                || e.PropertyName == nameof(TrainingAttendanceEntity.SelectedMember))
            {
                RefreshAttendeeSummary();
            }
        }

        private void RefreshAttendeeSummary()
        {
            OnPropertyChanged(nameof(AttendeeCount));
            OnPropertyChanged(nameof(AssignedAttendeeCount));
            OnPropertyChanged(nameof(HasNoAttendees));
        }

        private void RefreshDocumentSummary()
        {
            OnPropertyChanged(nameof(HasNoDocuments));
        }

        /// <summary>
        /// Prefers the OrgMembers instance with the same id and falls back to the passed object. A
        /// null or id-less selection is ignored and leaves the row's previous choice.
        /// </summary>
        public void AssignAttendeeMember(TrainingAttendanceEntity attendee, MemberEntity? selectedMember)
        {
            ArgumentNullException.ThrowIfNull(attendee);
            if (selectedMember is null || string.IsNullOrWhiteSpace(selectedMember.MemberId))
                return;

            var match = OrgMembers.FirstOrDefault(member =>
                string.Equals(member.MemberId, selectedMember.MemberId, StringComparison.Ordinal));

            attendee.SelectedMember = match ?? selectedMember;
            attendee.SelectedMemberIndex = OrgMembers.IndexOf(attendee.SelectedMember);
            RefreshAttendeeSummary();
        }

        [RelayCommand]
        public void AddRow()
        {
            // Starts blank with empty strings rather than nulls. If it is still unassigned at save
            // time and was never stored, SaveAsync drops it.
            if (!Access.RequireEdit(OperationStatus, "add a training attendee")) return;
            var newAttendee = new TrainingAttendanceEntity { Agency = string.Empty, County = string.Empty, MemberId = string.Empty, SelectedMemberName = string.Empty };
            newAttendee.PropertyChanged += OnAttendeePropertyChanged;
            Attendees.Add(newAttendee);
            RefreshAttendeeSummary();
        }

        [RelayCommand]
        public void RemoveRow(TrainingAttendanceEntity row)
        {
            if (!Access.RequireEdit(OperationStatus, "remove a training attendee")) return;
            if (row is not null)
            {
                // Removing the row's stored signature is queued here and carried out only during
                // the next save.
                MarkSignatureForDeletion(row);
                row.PropertyChanged -= OnAttendeePropertyChanged;
                Attendees.Remove(row);
                RefreshAttendeeSummary();
            }
        }

        [RelayCommand]
        public async Task SaveAsync()
        {
            if (!Access.RequireEdit(OperationStatus, "save training changes")) return;

            // The page's organization takes precedence; the session's own id is used only when
            // none is selected.
            Session.OrganizationId = _orgId ?? Session.OrganizationId;

            // CourseError is set before the organization check, so the field highlight updates
            // even when saving stops at that check.
            CourseError = string.IsNullOrWhiteSpace(Session.Course) ? "Course is required." : string.Empty;

            if (string.IsNullOrWhiteSpace(Session.OrganizationId))
            {
                OperationStatus.ShowWarning("Select an organization before saving training attendance.");
                return;
            }

            if (!string.IsNullOrWhiteSpace(CourseError))
            {
                OperationStatus.ShowWarning("Correct the highlighted training field before saving.");
                return;
            }
            // Checked before any write, so staged uploads or cloud deletions never start without a
            // signature service. Queued deletions of local files alone do not need it.
            if (HasPendingCloudSignatureWork() && _signatures is null)
            {
                OperationStatus.ShowWarning("Secure cloud signature storage is not configured.");
                return;
            }

            OperationStatus.Begin(string.IsNullOrWhiteSpace(Session.TrainingSessionId) ? "Adding training session…" : "Saving training changes…");
            // The mutation scope stays open through the saves and reloads below, until the method
            // returns.
            using var mutation = Access.BeginMutation();
            try
            {
                Session.Course ??= string.Empty;
                Session.Instructor ??= string.Empty;
                Session.Location ??= string.Empty;
                if (string.IsNullOrWhiteSpace(Session.CertIssued))
                    Session.CertIssued = string.Empty;

                // Iterates a copy, because unassigned new rows are removed from Attendees inside
                // the loop.
                foreach (var attendee in Attendees.ToList())
                {
                    var selectedMember = attendee.SelectedMember;
                    // A picked member overwrites the stored id and name, so the picker takes
                    // precedence whenever it is set.
                    if (selectedMember is not null && !string.IsNullOrWhiteSpace(selectedMember.MemberId))
                    {
                        attendee.MemberId = selectedMember.MemberId;
                        attendee.SelectedMemberName = selectedMember.FullName;
                    }

                    // Typed names are matched against FullName first, then against first and last
                    // name joined by a space, both case-insensitively. For example, " Jane Doe "
                    // trims to "Jane Doe" and matches FirstName Jane, LastName Doe.
                    if (string.IsNullOrWhiteSpace(attendee.MemberId) && !string.IsNullOrWhiteSpace(attendee.SelectedMemberName))
                    {
                        var name = attendee.SelectedMemberName.Trim();
                        var match = OrgMembers.FirstOrDefault(x => string.Equals(x.FullName, name, StringComparison.OrdinalIgnoreCase))
                                    ?? OrgMembers.FirstOrDefault(x => string.Equals((x.FirstName + " " + x.LastName).Trim(), name, StringComparison.OrdinalIgnoreCase));
                        if (match is not null)
                            attendee.MemberId = match.MemberId;
                    }

                    // Still unassigned: a row that was never stored is discarded, while a stored
                    // row stays in Attendees unchanged and is passed to the service.
                    if (string.IsNullOrWhiteSpace(attendee.MemberId))
                    {
                        if (string.IsNullOrWhiteSpace(attendee.TrainingAttendanceId))
                        {
                            attendee.PropertyChanged -= OnAttendeePropertyChanged;
                            Attendees.Remove(attendee);
                        }

                        continue;
                    }

                    attendee.Agency ??= string.Empty;
                    attendee.County ??= string.Empty;
                }

                RefreshAttendeeSummary();

                // The first save writes the session and rows, and signature synchronization
                // follows. A second save runs only when an upload rewrote a SignaturePath, so the
                // stored rows carry the cloud: references.
                await _training.SaveAsync(Session, Attendees, _orgId);
                if (await SynchronizeSignaturesAsync()) await _training.SaveAsync(Session, Attendees, _orgId);

                await LoadPriorSessionsAsync();

                // Replaces the rows with whatever LoadAttendancesAsync now returns, which also
                // redoes member matching and signature previews.
                await LoadAttendeesForSessionAsync(Session.TrainingSessionId!);

                HasSavedSession = true;

                // Reload documents for the newly saved session
                await LoadDocumentsForSessionAsync(Session.TrainingSessionId);
                OperationStatus.Complete("Training attendance and signatures saved securely. Synchronization is queued.");
            }
            catch (Exception exception)
            {
                _taskErrors.ReportFailure(exception, OperationStatus, "saving training attendance", "Training attendance could not be saved. Review the entry and try again.");
            }
        }

        [RelayCommand]
        public void Clear()
        {
            // Resets the form to a new, unsaved session but keeps PriorSessions and OrgMembers
            // loaded. Staged signature deletions are abandoned.
            SelectedSession = null;
            Session = new TrainingSessionEntity();
            TotalClassHoursText = string.Empty;
            Documents.Clear();
            HasSavedSession = false;
            _pendingSignatureDeletes.Clear();
            RefreshDocumentSummary();
            ReplaceAttendees(Array.Empty<TrainingAttendanceEntity>());
        }

        [RelayCommand]
        public async Task UploadDocumentAsync()
        {
            if (!Access.RequireEdit(OperationStatus, "upload a training document")) return;
            if (_documents is null)
            {
                OperationStatus.ShowWarning("Cloud training document storage is not configured.");
                return;
            }

            // Documents are addressed by organization and session id, so uploading waits until the
            // session has been saved.
            if (!HasSavedSession || string.IsNullOrWhiteSpace(_orgId))
            {
                OperationStatus.ShowWarning("Save the training session before uploading documentation.");
                return;
            }

            var selectedFile = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "Select training documentation"
            });
            if (selectedFile is null) return;

            OperationStatus.Begin($"Uploading {selectedFile.FileName}…");
            using var mutation = Access.BeginMutation();
            try
            {
                await using Stream content = await selectedFile.OpenReadAsync();
                // The size limit applies only when the stream reports its length; 15 * 1024 * 1024
                // is 15,728,640 bytes. Returning here still disposes the stream and the mutation
                // scope.
                if (content.CanSeek && content.Length > 15 * 1024 * 1024)
                {
                    OperationStatus.ShowWarning("Training documents must be 15 MB or smaller.");
                    return;
                }
                // Each upload gets a fresh 32-character hex id (Guid format "N"), so uploading the
                // same file twice creates two documents.
                await _documents.UploadAsync(_orgId, Session.TrainingSessionId!, Guid.NewGuid().ToString("N"), selectedFile.FileName,
                    ResolveDocumentContentType(selectedFile.FileName, selectedFile.ContentType), content);
                // Relists from the service instead of adding a local item, so the list matches
                // what storage now holds.
                await LoadDocumentsForSessionAsync(Session.TrainingSessionId);
                OperationStatus.Complete("Training document uploaded to secure cloud storage.");
            }
            catch (Exception exception)
            {
                _taskErrors.ReportFailure(exception, OperationStatus, "uploading a training document", "The training document could not be uploaded.");
            }
        }

        [RelayCommand]
        public async Task OpenDocumentAsync(TrainingDocumentItem? document)
        {
            // Opening needs no edit permission, and it silently does nothing without a document, a
            // document service or an organization.
            if (document is null || _documents is null || string.IsNullOrWhiteSpace(_orgId)) return;
            OperationStatus.Begin($"Opening {document.FileName}…");
            try
            {
                var uri = await _documents.CreateViewUriAsync(_orgId, Session.TrainingSessionId!, document.DocumentId);
                // A false result from the launcher is turned into an exception so it goes through
                // the same failure reporting.
                if (!await Launcher.Default.OpenAsync(uri))
                    throw new InvalidOperationException("No application was available to open the document link.");
                OperationStatus.Complete(string.Empty);
            }
            catch (Exception exception)
            {
                _taskErrors.ReportFailure(exception, OperationStatus, "opening a training document", "The training document could not be opened.");
            }
        }

        [RelayCommand]
        public async Task RemoveDocumentAsync(TrainingDocumentItem? document)
        {
            if (document is null || _documents is null || string.IsNullOrWhiteSpace(_orgId)) return;
            if (!Access.RequireEdit(OperationStatus, "remove a training document")) return;
            // Without a confirmation service the removal goes ahead without asking.
            if (_confirmations is not null && !await _confirmations.ConfirmAsync("Remove training document",
                $"Remove {document.FileName} from this training session?", "Remove", "Cancel")) return;

            OperationStatus.Begin($"Removing {document.FileName}…");
            using var mutation = Access.BeginMutation();
            try
            {
                // The local list changes only after the delete call succeeds, so a failure leaves
                // the document shown.
                await _documents.DeleteAsync(_orgId, Session.TrainingSessionId!, document.DocumentId);
                Documents.Remove(document);
                RefreshDocumentSummary();
                OperationStatus.Complete("Training document removed from cloud storage.");
            }
            catch (Exception exception)
            {
                _taskErrors.ReportFailure(exception, OperationStatus, "removing a training document", "The training document could not be removed.");
            }
        }

        /// <summary>
        /// Maps by extension, ignoring case; for example, "Report.PDF" gives application/pdf.
        /// Unknown extensions become application/octet-stream, and the supplied content type is not
        /// consulted.
        /// </summary>
        private static string ResolveDocumentContentType(string fileName, string? suppliedContentType)
            => Path.GetExtension(fileName).ToLowerInvariant() switch
            {
                ".pdf" => "application/pdf",
                ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
                ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".txt" => "text/plain",
                _ => "application/octet-stream"
            };

        /// <summary>
        /// Stages a drawn signature. It keeps a private copy of the bytes, so later changes to the
        /// caller's array cannot alter it, clears the old preview and cancels any queued deletion
        /// for this attendance. Sizes outside 1 to 1,048,576 bytes are rejected.
        /// </summary>
        public void CaptureAttendeeSignature(TrainingAttendanceEntity attendee, byte[] pngBytes)
        {
            ArgumentNullException.ThrowIfNull(attendee);
            ArgumentNullException.ThrowIfNull(pngBytes);
            if (pngBytes.Length == 0 || pngBytes.Length > 1_048_576)
                throw new InvalidOperationException("Training signatures must be between 1 byte and 1 MB.");
            var isolatedPng = pngBytes.ToArray();
            attendee.PendingSignatureBytes = isolatedPng;
            attendee.SignatureImageBytes = null;
            _pendingSignatureDeletes.Remove(attendee.TrainingAttendanceId);
        }

        /// <summary>
        /// Queues the stored signature for deletion and clears the path, staged bytes and preview,
        /// so the next save stores the row without a signature.
        /// </summary>
        public void ClearAttendeeSignature(TrainingAttendanceEntity attendee)
        {
            ArgumentNullException.ThrowIfNull(attendee);
            MarkSignatureForDeletion(attendee);
            attendee.SignaturePath = null;
            attendee.PendingSignatureBytes = null;
            attendee.SignatureImageBytes = null;
        }

        private void MarkSignatureForDeletion(TrainingAttendanceEntity attendee)
        {
            // Only rows with a stored path queue anything; a row whose signature was only staged
            // just loses the staged bytes.
            if (!string.IsNullOrWhiteSpace(attendee.SignaturePath))
                _pendingSignatureDeletes[attendee.TrainingAttendanceId] = attendee.SignaturePath;
            attendee.PendingSignatureBytes = null;
        }

        /// <summary>
        /// True when any row has staged bytes or any queued deletion points at cloud storage.
        /// Deletions of local files alone do not count.
        /// </summary>
        private bool HasPendingCloudSignatureWork()
            => Attendees.Any(attendee => attendee.PendingSignatureBytes is { Length: > 0 })
               || _pendingSignatureDeletes.Values.Any(IsCloudSignatureReference);

        /// <summary>
        /// Runs inside SaveAsync after the first save. It uploads each staged signature under its
        /// attendance id, switches the row's path to a cloud: reference and deletes any local file
        /// the row pointed at, then processes queued deletions. Returns whether any path changed,
        /// so the caller can save again.
        /// </summary>
        private async Task<bool> SynchronizeSignaturesAsync()
        {
            // Without an organization nothing is synchronized, and staged work stays for a later
            // save.
            if (string.IsNullOrWhiteSpace(_orgId)) return false;
            var referencesChanged = false;

            foreach (var attendee in Attendees.Where(item => item.PendingSignatureBytes is { Length: > 0 }))
            {
                var pngBytes = attendee.PendingSignatureBytes!;
                using MemoryStream content = new(pngBytes, writable: false);
                await _signatures!.UploadSignatureAsync(_orgId, Session.TrainingSessionId!, attendee.TrainingAttendanceId, content);
                // Captured before the path is overwritten. For example, a row at a local file path
                // uploads, becomes cloud:<attendance id>, and the old file is then deleted; a path
                // that was already cloud: yields null, so nothing is deleted.
                var legacyPath = IsCloudSignatureReference(attendee.SignaturePath) ? null : attendee.SignaturePath;
                attendee.SignaturePath = CloudSignatureReference(attendee.TrainingAttendanceId);
                attendee.PendingSignatureBytes = null;
                referencesChanged = true;
                TryDeleteLegacySignature(legacyPath);
            }

            // Iterates a copy because entries are removed as they are handled. An exception from a
            // cloud delete ends the loop and leaves that entry and later ones queued.
            foreach (var pendingDelete in _pendingSignatureDeletes.ToList())
            {
                if (IsCloudSignatureReference(pendingDelete.Value))
                    await _signatures!.DeleteSignatureAsync(_orgId, Session.TrainingSessionId!, pendingDelete.Key);
                else TryDeleteLegacySignature(pendingDelete.Value);
                _pendingSignatureDeletes.Remove(pendingDelete.Key);
            }
            return referencesChanged;
        }

        /// <summary>
        /// Cloud references are downloaded, while local paths are read from disk and also staged as
        /// pending bytes, so the next save moves them to cloud storage and deletes the file.
        /// </summary>
        private async Task LoadSignaturePreviewsAsync(IEnumerable<TrainingAttendanceEntity> attendees, string? organizationId, string? sessionId)
        {
            foreach (var attendee in attendees.Where(item => !string.IsNullOrWhiteSpace(item.SignaturePath)))
            {
                try
                {
                    byte[]? bytes = null;
                    if (IsCloudSignatureReference(attendee.SignaturePath) && _signatures is not null && !string.IsNullOrWhiteSpace(organizationId))
                        bytes = await _signatures.DownloadSignatureAsync(organizationId, sessionId!, attendee.TrainingAttendanceId);
                    else if (File.Exists(attendee.SignaturePath))
                    {
                        bytes = await File.ReadAllBytesAsync(attendee.SignaturePath!);
                        attendee.PendingSignatureBytes = bytes;
                    }
                    if (bytes is { Length: > 0 })
                    {
                        var isolatedBytes = bytes.ToArray();
                        attendee.SignatureImageBytes = isolatedBytes;
                    }
                }
                catch (Exception exception)
                {
                    _taskErrors.ReportFailure(exception, OperationStatus, "loading a training signature",
                        "A saved training signature could not be loaded from secure cloud storage.");
                }
            }
        }

        /// <summary>
        /// The reference holds only the attendance id, and the prefix test ignores case, so
        /// "CLOUD:x" also counts as a cloud reference.
        /// </summary>
        private static string CloudSignatureReference(string attendanceId) => "cloud:" + attendanceId;
        private static bool IsCloudSignatureReference(string? value)
            => value?.StartsWith("cloud:", StringComparison.OrdinalIgnoreCase) == true;
        /// <summary>
        /// Best effort: blank paths and cloud references are ignored, and file errors are
        /// swallowed.
        /// </summary>
        private static void TryDeleteLegacySignature(string? path)
        {
            if (string.IsNullOrWhiteSpace(path) || IsCloudSignatureReference(path)) return;
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        [RelayCommand]
        public async Task ExportPdfAsync()
        {
            // A null result from the PDF service switches to an HTML summary that holds only the
            // session fields, without attendees.
            var bytes = _pdf.ExportTraining(this);
            if (bytes is null)
            {
                var html = $"<h2>Training Attendance</h2>\r\n            <p>PDF export fallback (HTML).</p>\r\n            <p>Course: {Session.Course}<br/>Date: {Session.Date:d}<br/>Instructor: {Session.Instructor}<br/>Hours: {Session.TotalClassHours}<br/>Cert Issued: {Session.CertIssued}<br/>Location: {Session.Location}</p>";
                var pathHtml = DocumentExportServiceWrapper.ExportHtml(html, $"Training_{(Session.Course ?? "Unknown")}_{Session.Date:yyyyMMdd}");
                try
                {
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        if (AppPage.Current is not null) await AppPage.Current.DisplayAlertAsync("Exported", $"Saved HTML to:\n{pathHtml}", "OK");
                    });
                }
                catch { }
                return;
            }
            // The date part is formatted yyyyMMdd, and a null course becomes "Unknown" in the file
            // name.
            var name = $"Training_{Session.Course ?? "Unknown"}_{Session.Date:yyyyMMdd}.pdf";
            var path = SensitiveExportStorage.CreatePath(name, "pdf");
            await File.WriteAllBytesAsync(path, bytes);
            // Alert failures are ignored, so a missing page does not turn an export that has
            // already been written into an error.
            try
            {
                await MainThread.InvokeOnMainThreadAsync(async () => {
                    if (AppPage.Current is not null) await AppPage.Current.DisplayAlertAsync("Exported", $"Saved PDF to:\n{path}", "OK");
                });
            }
            catch { }
        }
    }
}
