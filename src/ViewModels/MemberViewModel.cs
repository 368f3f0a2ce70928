using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CharitySync.Data;
using CharitySync.Controls;
using CharitySync.Data.Entities;
using CharitySync.Data.Repositories;
using CharitySync.Messages;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;

namespace CharitySync.ViewModels
{
    public partial class MemberViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>, IRecipient<RemoteDataChangedMessage>
    {
        /// <summary>
        /// Repository behind every local read and write in this class: lookup lists, the directory,
        /// households, membership links and the member save itself.
        /// </summary>
        private readonly IMemberRepository _members;
        private readonly IFirebaseSyncService _firebaseSyncService;
        /// <summary>
        /// SyncFirebaseAsync calls only this service; when it is null, synchronization is skipped
        /// and reported as not done.
        /// </summary>
        private readonly IFirebaseIncrementalSyncService _incrementalSyncService;
        private readonly IFirebaseMemberIdentityService _firebaseMemberIdentityService;
        private readonly IOrganizationInvitationService _organizationInvitationService;
        private readonly IMemberRetirementService _memberRetirementService;
        private readonly AuthService _authService;
        private readonly IPeopleIntakeService _peopleIntake;
        /// <summary>
        /// Runs the reload after an organization change and reports failures into a status; the
        /// constructor builds a default instance when none is given.
        /// </summary>
        private readonly LatestOrganizationTaskRunner _organizationLoads;
        /// <summary>
        /// Incremented when a load starts and when the organization changes. A load keeps its own
        /// value and, once the field has moved on, stops applying results and leaves IsBusy to the
        /// newer load.
        /// </summary>
        private long _memberLoadGeneration;
        /// <summary>
        /// Same stamping scheme for intake submissions and recovery checks; RunPeopleIntakeAsync
        /// and organization changes increment it, so any earlier intake result is dropped by
        /// PeopleIntakeScopeCurrent.
        /// </summary>
        private long _peopleIntakeGeneration;
        /// <summary>
        /// Access scope captured when MemberView was last set; IsCurrentEditorContext and
        /// ForgetCurrentEditorMemo compare it with the live scope and organization to decide
        /// whether the open editor still belongs to the current user.
        /// </summary>
        private AuthAccessScope? _editorActor;
        /// <summary>
        /// Organization that was current when MemberView was last set; paired with _editorActor as
        /// the editor's owner.
        /// </summary>
        private string? _editorOrganizationId;
        /// <summary>
        /// Identifier sent with a new-person intake submission. A new one is made whenever
        /// MemberView becomes a person without an id, and a restored editor brings back its own, so
        /// retrying the same draft sends the same identifier.
        /// </summary>
        private string _newPersonCommandId = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Remembered editors keyed by member, user and organization. Written on organization
        /// change and after an accepted intake, read back by LoadMembersCoreAsync, and removed by
        /// ForgetCurrentEditorMemo; new keys stop being added at 250 entries.
        /// </summary>
        private readonly Dictionary<PeopleEditorScope, ScopedPeopleEditor> _organizationEditors = new();
        /// <summary>
        /// Baseline for change detection: a copy taken by OnMemberViewChanged, later overwritten by
        /// restore and intake paths with a different baseline. HasUnsavedChanges, the phone-change
        /// test in SaveMemberAsync and CaptureEditorState all compare against it.
        /// </summary>
        private MembersPrimaryInformationViewEntity? _originalMemberView;
        /// <summary>
        /// Organization whose data is shown; set from the shell at construction and from
        /// SelectedOrganizationChangedMessage, and null until one is known.
        /// </summary>
        private string? _currentOrgId;

        /// <summary>
        /// OnMemberViewChanged picks from this list with First on Value, so every relationship
        /// value an entity can carry must be listed here or First throws.
        /// </summary>
        public IReadOnlyList<HouseholdRelationshipChoice> HouseholdRelationshipChoices { get; } = new[]
        {
            new HouseholdRelationshipChoice(HouseholdRelationshipType.Unspecified, "Not specified"),
            new HouseholdRelationshipChoice(HouseholdRelationshipType.HeadOfHousehold, "Head of household"),
            new HouseholdRelationshipChoice(HouseholdRelationshipType.SpouseOrPartner, "Spouse or partner"),
            new HouseholdRelationshipChoice(HouseholdRelationshipType.ParentOrGuardian, "Parent or guardian"),
            new HouseholdRelationshipChoice(HouseholdRelationshipType.Child, "Child"),
            new HouseholdRelationshipChoice(HouseholdRelationshipType.Dependent, "Dependent"),
            new HouseholdRelationshipChoice(HouseholdRelationshipType.Other, "Other")
        };

        /// <summary>
        /// Also searched with First, so every giving access level must appear. Index 0 is OwnOnly,
        /// the default used when nothing is selected.
        /// </summary>
        public IReadOnlyList<HouseholdGivingAccessChoice> HouseholdGivingAccessChoices { get; } = new[]
        {
            new HouseholdGivingAccessChoice(HouseholdGivingAccessLevel.OwnOnly, "Own donations only"),
            new HouseholdGivingAccessChoice(HouseholdGivingAccessLevel.HouseholdSummary, "Household totals only"),
            new HouseholdGivingAccessChoice(HouseholdGivingAccessLevel.HouseholdDetails, "Household totals and entries")
        };

        /// <summary>
        /// Chosen strings go straight into SelectedDirectoryActivityStatus and are compared
        /// ordinally with the member's stored status on save.
        /// </summary>
        public IReadOnlyList<string> DirectoryActivityChoices { get; } =
            new[] { "Active", "Archived", "HistoricalOnly" };

        /// <summary>
        /// Status shown to the user. LoginManagementStatus changes are classified into it, and
        /// several paths also call it directly; the last call decides what is shown.
        /// </summary>
        public OperationStatus OperationStatus { get; } = new();
        /// <summary>
        /// Makes the phone-idiom collapse in LoadMembersCoreAsync happen on the first completed
        /// load only.
        /// </summary>
        private bool _hasInitialized = false;
        /// <summary>
        /// Index into MembershipDefinitions; 0 is the blank placeholder row added by the load and
        /// means no definition.
        /// </summary>
        private int _selectedMembershipDefinitionIndex;
        /// <summary>
        /// Property name of the sort key; while null ApplySort leaves the order alone, and every
        /// completed load sets it to LastName.
        /// </summary>
        private string? _currentSortColumn;
        private bool _currentSortAscending = true;

        /// <summary>
        /// Only the repository is required; the other services may arrive null and are stored as
        /// given.
        /// </summary>
        public MemberViewModel(
            IMemberRepository members,
            IFirebaseSyncService? firebaseSyncService = null,
            IFirebaseMemberIdentityService? firebaseMemberIdentityService = null,
            IMemberRetirementService? memberRetirementService = null,
            IFirebaseIncrementalSyncService? incrementalSyncService = null,
            AuthService? authService = null,
            LatestOrganizationTaskRunner? organizationLoads = null,
            IOrganizationInvitationService? organizationInvitationService = null,
            IPeopleIntakeService? peopleIntake = null)
        {
            _members = members;
            _firebaseSyncService = firebaseSyncService!;
            _incrementalSyncService = incrementalSyncService!;
            _firebaseMemberIdentityService = firebaseMemberIdentityService!;
            _organizationInvitationService = organizationInvitationService!;
            _memberRetirementService = memberRetirementService!;
            _authService = authService!;
            _peopleIntake = peopleIntake!;
            // Callers below use _organizationLoads without null checks, so a default runner stands
            // in when none was injected.
            _organizationLoads = organizationLoads ?? new LatestOrganizationTaskRunner(null);
            // Layout is read per current member id, which is null without an auth service; a
            // completed load later replaces it with the organization's stored layout.
            MemberListColumns = MemberListColumnCatalog.Load(_authService?.GetCurrentMemberId());
            // The weak-reference messenger holds this instance weakly, so registering does not by
            // itself keep the view model alive.
            WeakReferenceMessenger.Default.Register<SelectedOrganizationChangedMessage>(this);
            WeakReferenceMessenger.Default.Register<RemoteDataChangedMessage>(this);
            try
            {
                // Reading the shell can throw at construction time; the failure is reported
                // without a status target and construction continues with _currentOrgId still
                // null.
                if (AppPage.Current is AppShell shell && shell.SelectedOrganization != null)
                {
                    _currentOrgId = shell.SelectedOrganization.OrganizationId;
                }
            }
            catch (Exception ex)
            {
                _organizationLoads.ReportFailure(
                    ex,
                    null,
                    "detecting the selected organization for people",
                    "The selected organization could not be detected.");
            }
            // The memberView field initializer bypasses the property setter, so
            // OnMemberViewChanged never ran for the starting blank entity and the editor owner is
            // captured here instead. UsesLicensedPeopleIntake is false without an auth service, so
            // the null-forgiving access only runs when one exists.
            _editorActor = UsesLicensedPeopleIntake ? _authService!.CaptureAccessScope() : null;
            _editorOrganizationId = _currentOrgId;
        }

        /// <summary>
        /// Full directory for the current organization as loaded; FilteredMembersView is rebuilt
        /// from it by ApplyFilter and ApplySort.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<MembersPrimaryInformationViewEntity> _membersView = new();
        /// <summary>
        /// ApplyFilter and ApplySort replace this with a new collection rather than editing it, so
        /// bindings see a property change; loads and organization changes only Clear it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DirectoryCountText))]
        private ObservableCollection<MembersPrimaryInformationViewEntity> _filteredMembersView = new();
        /// <summary>
        /// Column order and visibility for the directory; edited in place by the move, save and
        /// reset methods and reloaded from the organization's stored JSON on each load.
        /// </summary>
        public ObservableCollection<MemberListColumnOption> MemberListColumns { get; }
        [ObservableProperty] private bool isColumnSettingsVisible;
        /// <summary>
        /// Set by RefreshAccessAsync from the MemberView access level, starting as true. Changing
        /// it re-raises every derived editing flag through the listed notifications and
        /// OnCanEditChanged.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsReadOnly))]
        [NotifyPropertyChangedFor(nameof(CanEditCurrentPerson))]
        [NotifyPropertyChangedFor(nameof(CanEditFields))]
        [NotifyPropertyChangedFor(nameof(CanStartNewPerson))]
        private bool canEdit = true;
        /// <summary>
        /// The next three are filled by RefreshAccessAsync. CanManageHouseholdPrivacy copies
        /// CanInviteExistingMember and also decides whether detailed messages reach the user in
        /// FormatPostSaveStatus and the save error text.
        /// </summary>
        [ObservableProperty] private bool canInviteExistingMember;
        [ObservableProperty] private bool canManageHouseholdPrivacy;
        [ObservableProperty] private bool canRetireMemberGlobally;
        public bool IsReadOnly => !CanEdit;
        /// <summary>
        /// The directory row the editor was opened from; CancelEditing reverts to a copy of it, or
        /// closes the editor when it is null.
        /// </summary>
        [ObservableProperty] private MembersPrimaryInformationViewEntity? selectedDirectoryMember;
        /// <summary>
        /// The editor's working entity. The code assigns copies or new entities here rather than
        /// directory rows, so typing does not alter the directory until a save reloads it.
        /// </summary>
        [ObservableProperty] private MembersPrimaryInformationViewEntity memberView = new();
        /// <summary>
        /// Whether a person pane is open. With IsEditing it chooses between the read-only profile
        /// and the edit form, and on phones it also switches between the directory and the details
        /// pane.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsProfileVisible))]
        [NotifyPropertyChangedFor(nameof(IsEditFormVisible))]
        [NotifyPropertyChangedFor(nameof(IsDirectoryVisible))]
        [NotifyPropertyChangedFor(nameof(IsDetailsPaneVisible))]
        [NotifyPropertyChangedFor(nameof(IsSplitterVisible))]
        [NotifyPropertyChangedFor(nameof(CanEditCurrentPerson))]
        private bool hasActiveEditor;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsProfileVisible))]
        [NotifyPropertyChangedFor(nameof(IsEditFormVisible))]
        private bool isEditing;
        public bool IsProfileVisible => HasActiveEditor && !IsEditing;
        public bool IsEditFormVisible => HasActiveEditor && IsEditing;
        /// <summary>
        /// On a phone the directory shows only with no editor, the details pane only with an
        /// editor, and the splitter never; other idioms show directory and details together.
        /// </summary>
        public bool IsDirectoryVisible => DeviceInfo.Idiom != DeviceIdiom.Phone || !HasActiveEditor;
        public bool IsDetailsPaneVisible => DeviceInfo.Idiom != DeviceIdiom.Phone || HasActiveEditor;
        public bool IsSplitterVisible => DeviceInfo.Idiom != DeviceIdiom.Phone && HasActiveEditor;
        /// <summary>
        /// Turns true once MemberView carries a MemberId, which is how an accepted intake switches
        /// the editor from Save to Update.
        /// </summary>
        public bool IsExistingMember => !string.IsNullOrWhiteSpace(MemberView.MemberId);
        public bool IsNewMember => !IsExistingMember;
        /// <summary>
        /// Always true without licensed access. With it, true only when the editor was opened in
        /// the current non-blank organization by the same member and user as the live access scope,
        /// so after a sign-in change or an organization switch the open form stops being editable.
        /// </summary>
        private bool IsCurrentEditorContext =>
            !UsesLicensedPeopleIntake ||
            (_editorOrganizationId == _currentOrgId &&
             !string.IsNullOrWhiteSpace(_currentOrgId) &&
             _editorActor is { } actor &&
             _authService.CaptureAccessScope() is { } current &&
             actor.MemberId == current.MemberId &&
             actor.UserId == current.UserId);

        /// <summary>
        /// Combines role, idle state and editor ownership; under licensed access it also needs the
        /// cached MemberView level for the current organization to reach Edit.
        /// </summary>
        public bool CanEditFields =>
            CanEdit &&
            !IsBusy &&
            IsCurrentEditorContext &&
            (!UsesLicensedPeopleIntake ||
             _authService.LimitCachedViewAccess(
                 "MemberView",
                 _currentOrgId,
                 ViewAccessLevel.Edit) >= ViewAccessLevel.Edit);

        /// <summary>
        /// A new person cannot be started over an open existing person, nor while an intake runs or
        /// an earlier addition awaits recovery.
        /// </summary>
        public bool CanStartNewPerson => CanEditFields && !IsExistingMember && !IsPeopleIntakeBusy && !HasPendingPeopleIntake;
        public bool CanEditCurrentPerson => CanEditFields && HasActiveEditor;
        public bool UsesLicensedPeopleIntake => _authService?.LicensedAccessEnabled == true;
        public bool IsLicensedNewPerson => UsesLicensedPeopleIntake && IsNewMember;
        /// <summary>
        /// A pending addition blocks only licensed new people; existing people can still be updated
        /// while one waits.
        /// </summary>
        public bool CanSavePerson => CanEditFields && !IsPeopleIntakeBusy && (!IsLicensedNewPerson || !HasPendingPeopleIntake);
        /// <summary>
        /// CanExecute source for ResumePeopleIntakeCommand; NotifyPeopleIntakeState re-evaluates
        /// the command whenever its inputs change.
        /// </summary>
        public bool CanResumePeopleIntake => UsesLicensedPeopleIntake && HasPendingPeopleIntake && !IsPeopleIntakeBusy;
        /// <summary>
        /// The next three are set by RunPeopleIntakeAsync and RefreshPeopleIntakeRecoveryAsync and
        /// reset to empty or false on every organization change.
        /// </summary>
        [ObservableProperty] private bool isPeopleIntakeBusy;
        [ObservableProperty] private bool hasPendingPeopleIntake;
        [ObservableProperty] private string peopleIntakeRecoveryText = string.Empty;

        /// <summary>
        /// These computed properties have no backing fields, so they must be raised by hand; the
        /// change hooks for CanEdit, IsBusy, the intake flags and MemberView all route here.
        /// </summary>
        private void NotifyPeopleIntakeState()
        {
            OnPropertyChanged(nameof(CanSavePerson));
            OnPropertyChanged(nameof(CanStartNewPerson));
            OnPropertyChanged(nameof(CanResumePeopleIntake));
            ResumePeopleIntakeCommand.NotifyCanExecuteChanged();
        }
        public string EditorTitle => IsExistingMember ? MemberView.FullName : "New person";
        public string SaveActionText => IsExistingMember ? "Update" : "Save";
        /// <summary>
        /// With a search the text shows both counts, for example 12 matches among 40 loaded people
        /// gives "12 of 40 people"; with a blank search it is "40 people".
        /// </summary>
        public string DirectoryCountText =>
            string.IsNullOrWhiteSpace(SearchQuery)
                ? $"{FilteredMembersView.Count} people"
                : $"{FilteredMembersView.Count} of {MembersView.Count} people";

        /// <summary>
        /// Both lookup lists start with a blank placeholder row added by the load, so the index 0
        /// selection means no carrier or no line type.
        /// </summary>
        [ObservableProperty] private ObservableCollection<PhoneCarrierEntity> phoneCarriers = new();
        [ObservableProperty] private ObservableCollection<TypeOfPhoneLineEntity> phoneLineTypes = new();
        private ObservableCollection<MembershipDefinitionEntity> _membershipDefinitions = new();
        /// <summary>
        /// Hand-written so that assigning null stores an empty collection instead, and assigning
        /// the same instance raises nothing.
        /// </summary>
        public ObservableCollection<MembershipDefinitionEntity> MembershipDefinitions
        {
            get => _membershipDefinitions;
            set
            {
                if (!ReferenceEquals(_membershipDefinitions, value))
                {
                    _membershipDefinitions = value ?? new ObservableCollection<MembershipDefinitionEntity>();
                    OnPropertyChanged(nameof(MembershipDefinitions));
                }
            }
        }
        /// <summary>
        /// Index 0 is the "No household" row with an empty id added by the load.
        /// </summary>
        [ObservableProperty] private ObservableCollection<HouseholdEntity> households = new();
        /// <summary>
        /// 0 and any out-of-range index are read as no household by the save, capture and
        /// change-detection code.
        /// </summary>
        [ObservableProperty] private int selectedHouseholdIndex;
        [ObservableProperty] private string newHouseholdName = string.Empty;
        [ObservableProperty] private HouseholdRelationshipChoice? selectedHouseholdRelationship;
        [ObservableProperty] private HouseholdGivingAccessChoice? selectedHouseholdGivingAccess;
        /// <summary>
        /// Editable copy of the member's status, kept apart from MemberView; SaveMemberAsync writes
        /// it only when it differs from the stored status.
        /// </summary>
        [ObservableProperty] private string selectedDirectoryActivityStatus = "Active";
        /// <summary>
        /// A date picker always holds some date, so this flag decides whether HouseholdDateOfBirth
        /// counts; while false every consumer treats the date of birth as null.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsHouseholdDateOfBirthUnset))]
        private bool hasHouseholdDateOfBirth;
        [ObservableProperty] private DateTime householdDateOfBirth = DateTime.Today;
        public bool IsHouseholdDateOfBirthUnset => !HasHouseholdDateOfBirth;

        /// <summary>
        /// Turning the date on starts it at today.
        /// </summary>
        [RelayCommand]
        private void SetHouseholdDateOfBirth()
        {
            HouseholdDateOfBirth = DateTime.Today;
            HasHouseholdDateOfBirth = true;
        }

        /// <summary>
        /// Clearing also moves the date back to today, so the next SetHouseholdDateOfBirth starts
        /// from a known value.
        /// </summary>
        [RelayCommand]
        private void ClearHouseholdDateOfBirth()
        {
            HasHouseholdDateOfBirth = false;
            HouseholdDateOfBirth = DateTime.Today;
        }

        /// <summary>
        /// Hand-written setter that raises a change only when the index actually differs.
        /// </summary>
        public int SelectedMembershipDefinitionIndex
        {
            get => _selectedMembershipDefinitionIndex;
            set
            {
                if (_selectedMembershipDefinitionIndex != value)
                {
                    _selectedMembershipDefinitionIndex = value;
                    OnPropertyChanged(nameof(SelectedMembershipDefinitionIndex));
                }
            }
        }

        /// <summary>
        /// Indexes into PhoneCarriers and PhoneLineTypes, set both by the pickers' commands and by
        /// OnMemberViewChanged.
        /// </summary>
        [ObservableProperty] private int selectedCarrier;
        [ObservableProperty] private int selectedTypeOfPhone;
        /// <summary>
        /// True only when the phone type text is "Cell", compared case-insensitively.
        /// </summary>
        [ObservableProperty] private bool isCarrierSelectionEnabled;
        [ObservableProperty] private bool isExpanded = true;
        /// <summary>
        /// True while LoadMembersCoreAsync works and set early by licensed organization changes; it
        /// blocks editing and makes remote-change refreshes skip.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanEditFields))]
        [NotifyPropertyChangedFor(nameof(CanEditCurrentPerson))]
        private bool isBusy;
        [ObservableProperty] private string busyText = string.Empty;
        /// <summary>
        /// Chevron image follows IsExpanded: chevron_down when expanded, chevron_up when collapsed.
        /// </summary>
        [ObservableProperty] private string buttonImage = "chevron_down.png";
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DirectoryCountText))]
        private string searchQuery = string.Empty;
        [ObservableProperty]
        private string loginManagementStatus = string.Empty;
        /// <summary>
        /// Each error text is blank when the field is fine; the Has...Error properties turn
        /// non-blank text into a flag for the form.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasFirstNameError))]
        private string firstNameError = string.Empty;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasLastNameError))]
        private string lastNameError = string.Empty;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasEmailError))]
        private string emailError = string.Empty;

        public bool HasFirstNameError => !string.IsNullOrWhiteSpace(FirstNameError);
        public bool HasLastNameError => !string.IsNullOrWhiteSpace(LastNameError);
        public bool HasEmailError => !string.IsNullOrWhiteSpace(EmailError);

        /// <summary>
        /// The next four hooks keep the hand-raised intake and save flags in step with their
        /// inputs.
        /// </summary>
        partial void OnCanEditChanged(bool value) => NotifyPeopleIntakeState();

        partial void OnIsPeopleIntakeBusyChanged(bool value) => NotifyPeopleIntakeState();

        partial void OnHasPendingPeopleIntakeChanged(bool value) => NotifyPeopleIntakeState();

        partial void OnIsBusyChanged(bool value) => NotifyPeopleIntakeState();

        /// <summary>
        /// Each search change rebuilds the filtered list, which ApplyFilter then re-sorts.
        /// </summary>
        partial void OnSearchQueryChanged(string value) => ApplyFilter();

        /// <summary>
        /// Classifies status text by its wording, checked in this order: blank clears, "continuing"
        /// or "synchronizing" shows progress, "failed", "attention" or "unavailable" shows failure,
        /// a leading "Select " or "Enter " shows a warning, anything else completes. For example,
        /// "Member saved locally, but post-save synchronization needs attention: ..." matches no
        /// progress word and lands on failure through "attention".
        /// </summary>
        partial void OnLoginManagementStatusChanged(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                OperationStatus.Clear();
                return;
            }
            if (value.Contains("continuing", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("synchronizing", StringComparison.OrdinalIgnoreCase))
            {
                OperationStatus.Begin(value);
                return;
            }
            if (value.Contains("failed", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("attention", StringComparison.OrdinalIgnoreCase) ||
                value.Contains("unavailable", StringComparison.OrdinalIgnoreCase))
            {
                OperationStatus.Fail(value);
                return;
            }
            if (value.StartsWith("Select ", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("Enter ", StringComparison.OrdinalIgnoreCase))
            {
                OperationStatus.ShowWarning(value);
                return;
            }
            OperationStatus.Complete(value);
        }

        /// <summary>
        /// Runs only when MemberView receives a different instance, not when its fields are edited.
        /// A null is replaced with a blank entity, which re-enters this hook and returns here on
        /// the second pass.
        /// </summary>
        partial void OnMemberViewChanged(MembersPrimaryInformationViewEntity value)
        {
            if (value == null)
            {
                MemberView = new MembersPrimaryInformationViewEntity();
                return;
            }

            // Every new editor instance takes its owner from the current scope and organization.
            _editorActor = UsesLicensedPeopleIntake ? _authService!.CaptureAccessScope() : null;
            _editorOrganizationId = _currentOrgId;
            // A blank person gets a fresh intake identifier; SelectRestoredEditor overwrites it
            // afterwards when restoring a remembered draft.
            if (string.IsNullOrWhiteSpace(value.MemberId))
            {
                _newPersonCommandId = Guid.NewGuid().ToString("N");
            }
            // Snapshot baseline; restore and intake paths set MemberView first and then overwrite
            // this with their own baseline.
            _originalMemberView = CopyMemberView(value);
            OnPropertyChanged(nameof(IsExistingMember));
            OnPropertyChanged(nameof(IsNewMember));
            OnPropertyChanged(nameof(EditorTitle));
            OnPropertyChanged(nameof(SaveActionText));
            OnPropertyChanged(nameof(CanStartNewPerson));
            OnPropertyChanged(nameof(IsLicensedNewPerson));
            NotifyPeopleIntakeState();

            // Opening a person always expands the details section.
            if (!IsExpanded)
            {
                IsExpanded = true;
                ButtonImage = IsExpanded ? "chevron_down.png" : "chevron_up.png";
            }

            // Line type is matched by id first and by name, case-insensitively, only when no id is
            // stored; with no match the picker stays on the blank row 0.
            var typeIndex = 0;
            if (!string.IsNullOrWhiteSpace(value.TypeOfPhoneLineId))
            {
                var type = PhoneLineTypes.FirstOrDefault(t => t.TypeOfPhoneLineId == value.TypeOfPhoneLineId);
                if (type != null) typeIndex = PhoneLineTypes.IndexOf(type);
            }
            else if (!string.IsNullOrWhiteSpace(value.TypeOfPhone))
            {
                var type = PhoneLineTypes.FirstOrDefault(t => string.Equals(t.TypeOfPhone, value.TypeOfPhone, StringComparison.OrdinalIgnoreCase));
                if (type != null) typeIndex = PhoneLineTypes.IndexOf(type);
            }
            SelectedTypeOfPhone = typeIndex;

            // Carrier matching depends on the type text being "Cell", not on the line type id.
            var isCell = string.Equals(value.TypeOfPhone ?? string.Empty, "Cell", StringComparison.OrdinalIgnoreCase);
            IsCarrierSelectionEnabled = isCell;
            var carrierIndex = 0;
            if (isCell)
            {
                if (!string.IsNullOrWhiteSpace(value.PhoneCarrierId))
                {
                    var carrier = PhoneCarriers.FirstOrDefault(c => c.PhoneCarrierId == value.PhoneCarrierId);
                    if (carrier != null) carrierIndex = PhoneCarriers.IndexOf(carrier);
                }
                else if (!string.IsNullOrWhiteSpace(value.CellCarrier))
                {
                    var carrier = PhoneCarriers.FirstOrDefault(c => string.Equals(c.CellCarrier, value.CellCarrier, StringComparison.OrdinalIgnoreCase));
                    if (carrier != null) carrierIndex = PhoneCarriers.IndexOf(carrier);
                }
            }
            SelectedCarrier = carrierIndex;

            // Membership definitions are matched the same way: by id, else by name, else the blank
            // row 0.
            var definitionIndex = 0;
            if (!string.IsNullOrWhiteSpace(value.MembershipDefinitionId))
            {
                var definition = MembershipDefinitions.FirstOrDefault(d => d.MembershipDefinitionId == value.MembershipDefinitionId);
                if (definition != null) definitionIndex = MembershipDefinitions.IndexOf(definition);
            }
            else if (!string.IsNullOrWhiteSpace(value.MembershipDefinitionName))
            {
                var definition = MembershipDefinitions.FirstOrDefault(d => string.Equals(d.Name, value.MembershipDefinitionName, StringComparison.OrdinalIgnoreCase));
                if (definition != null) definitionIndex = MembershipDefinitions.IndexOf(definition);
            }
            SelectedMembershipDefinitionIndex = definitionIndex;

            SelectedDirectoryActivityStatus = value.DirectoryActivityStatus;
            // A blank household id never matches, so such members show "No household" at index 0.
            var household = Households.FirstOrDefault(item =>
                !string.IsNullOrWhiteSpace(value.HouseholdId) && item.HouseholdId == value.HouseholdId);
            SelectedHouseholdIndex = household == null ? 0 : Households.IndexOf(household);
            // First throws when the stored value is missing from the choice list.
            SelectedHouseholdRelationship = HouseholdRelationshipChoices.First(choice => choice.Value == value.HouseholdRelationship);
            SelectedHouseholdGivingAccess = HouseholdGivingAccessChoices.First(choice => choice.Value == value.HouseholdGivingAccess);
            // Stored date of birth drives the flag; with none the picker shows today but the flag
            // keeps it unset.
            HasHouseholdDateOfBirth = value.DateOfBirth.HasValue;
            HouseholdDateOfBirth = value.DateOfBirth?.Date ?? DateTime.Today;
        }

        /// <summary>
        /// Shows or hides the column settings panel.
        /// </summary>
        [RelayCommand]
        private void ToggleColumnSettings() => IsColumnSettingsVisible = !IsColumnSettingsVisible;

        /// <summary>
        /// Moves a column by the given step and persists; the target is clamped to the list bounds.
        /// For example, with the column at index 0 and a direction of -1 the target is also 0, so
        /// nothing moves or is saved; an unknown column is ignored.
        /// </summary>
        public void MoveMemberListColumn(MemberListColumnOption column, int direction)
        {
            int index = MemberListColumns.IndexOf(column);
            if (index < 0) return;

            int target = Math.Clamp(index + direction, 0, MemberListColumns.Count - 1);
            if (target == index) return;

            MemberListColumns.Move(index, target);
            SaveMemberListColumns();
        }

        /// <summary>
        /// At least one column must stay visible: if all are hidden the first is shown again, then
        /// the layout is stored per current member.
        /// </summary>
        public void SaveMemberListColumns()
        {
            if (MemberListColumns.All(c => !c.IsVisible) && MemberListColumns.Count > 0)
            {
                MemberListColumns[0].IsVisible = true;
            }
            MemberListColumnCatalog.Save(_authService?.GetCurrentMemberId(), MemberListColumns);
        }

        /// <summary>
        /// Clears the stored layout, refills the list from the catalog defaults and stores those
        /// defaults.
        /// </summary>
        public void ResetMemberListColumns()
        {
            MemberListColumnCatalog.Reset(_authService?.GetCurrentMemberId());
            MemberListColumns.Clear();
            foreach (var column in MemberListColumnCatalog.Defaults()) MemberListColumns.Add(column);
            SaveMemberListColumns();
        }

        /// <summary>
        /// Opens a copy of a directory row in read-only profile mode and clears leftover validation
        /// and status text.
        /// </summary>
        public void SelectMemberForEditing(MembersPrimaryInformationViewEntity member)
        {
            SelectedDirectoryMember = member;
            MemberView = CopyMemberView(member);
            HasActiveEditor = true;
            IsEditing = false;
            ClearValidationErrors();
        }

        /// <summary>
        /// Under licensed access a new person cannot be started while an intake runs or awaits
        /// recovery. Forgetting the editor memo first keeps a later load from restoring an older
        /// draft over the new form.
        /// </summary>
        public void StartNewPerson()
        {
            if (UsesLicensedPeopleIntake && (IsPeopleIntakeBusy || HasPendingPeopleIntake)) return;
            ForgetCurrentEditorMemo();
            SelectedDirectoryMember = null;
            MemberView = new MembersPrimaryInformationViewEntity();
            HasActiveEditor = true;
            IsEditing = true;
            ClearValidationErrors();
            OperationStatus.Clear();
        }

        /// <summary>
        /// Switches the open profile into the edit form when editing is allowed.
        /// </summary>
        [RelayCommand]
        private void EditCurrentPerson()
        {
            if (!CanEditCurrentPerson) return;
            IsEditing = true;
        }

        /// <summary>
        /// For a new unsaved person this closes the editor and forgets its memo; for an existing
        /// person it reverts to a fresh copy of the directory row and returns to the profile.
        /// </summary>
        [RelayCommand]
        private void CancelEditing()
        {
            if (SelectedDirectoryMember is null)
            {
                ForgetCurrentEditorMemo();
                MemberView = new MembersPrimaryInformationViewEntity();
                HasActiveEditor = false;
                IsEditing = false;
            }
            else
            {
                MemberView = CopyMemberView(SelectedDirectoryMember);
                IsEditing = false;
            }
            ClearValidationErrors();
            OperationStatus.Clear();
        }

        /// <summary>
        /// Closes the editor, dropping both the selection and the remembered draft for this
        /// organization.
        /// </summary>
        [RelayCommand]
        private void ClosePerson()
        {
            ForgetCurrentEditorMemo();
            SelectedDirectoryMember = null;
            MemberView = new MembersPrimaryInformationViewEntity();
            HasActiveEditor = false;
            IsEditing = false;
            ClearValidationErrors();
        }

        /// <summary>
        /// Reports changes only while the edit form is open and a baseline exists. Picker-backed
        /// values live in separate properties, so they are compared alongside the entity fields,
        /// with index 0 or an out-of-range index read as null and an unset date of birth read as
        /// null.
        /// </summary>
        public bool HasUnsavedChanges()
        {
            if (!HasActiveEditor || !IsEditing || _originalMemberView == null)
            {
                return false;
            }

            var original = _originalMemberView;
            var selectedMembershipDefinitionId = SelectedMembershipDefinitionIndex > 0 && SelectedMembershipDefinitionIndex < MembershipDefinitions.Count
                ? MembershipDefinitions[SelectedMembershipDefinitionIndex].MembershipDefinitionId
                : null;
            var selectedHouseholdId = SelectedHouseholdIndex > 0 && SelectedHouseholdIndex < Households.Count
                ? Households[SelectedHouseholdIndex].HouseholdId
                : null;

            return !MemberFieldsEqual(MemberView, original) ||
                   !string.Equals(SelectedDirectoryActivityStatus, original.DirectoryActivityStatus, StringComparison.Ordinal) ||
                   !string.Equals(selectedMembershipDefinitionId, original.MembershipDefinitionId, StringComparison.Ordinal) ||
                   !string.Equals(selectedHouseholdId, original.HouseholdId, StringComparison.Ordinal) ||
                   (SelectedHouseholdRelationship?.Value ?? HouseholdRelationshipType.Unspecified) != original.HouseholdRelationship ||
                   (SelectedHouseholdGivingAccess?.Value ?? HouseholdGivingAccessLevel.OwnOnly) != original.HouseholdGivingAccess ||
                   (HasHouseholdDateOfBirth ? HouseholdDateOfBirth.Date : (DateTime?)null) != original.DateOfBirth?.Date;
        }

        /// <summary>
        /// Ordinal comparison of the editable text fields, ids and the notification flag;
        /// membership, household, status and date values are compared from the pickers by
        /// HasUnsavedChanges.
        /// </summary>
        private static bool MemberFieldsEqual(
            MembersPrimaryInformationViewEntity left,
            MembersPrimaryInformationViewEntity right)
        {
            return string.Equals(left.MemberId, right.MemberId, StringComparison.Ordinal)
                && string.Equals(left.FirstName, right.FirstName, StringComparison.Ordinal)
                && string.Equals(left.LastName, right.LastName, StringComparison.Ordinal)
                && string.Equals(left.EmailAddress, right.EmailAddress, StringComparison.Ordinal)
                && string.Equals(left.Address1, right.Address1, StringComparison.Ordinal)
                && string.Equals(left.Address2, right.Address2, StringComparison.Ordinal)
                && string.Equals(left.City, right.City, StringComparison.Ordinal)
                && string.Equals(left.State, right.State, StringComparison.Ordinal)
                && string.Equals(left.Zip, right.Zip, StringComparison.Ordinal)
                && string.Equals(left.PhoneNumber, right.PhoneNumber, StringComparison.Ordinal)
                && string.Equals(left.TypeOfPhoneLineId, right.TypeOfPhoneLineId, StringComparison.Ordinal)
                && string.Equals(left.PhoneCarrierId, right.PhoneCarrierId, StringComparison.Ordinal)
                && left.SendNotification == right.SendNotification;
        }

        /// <summary>
        /// Blanking LoginManagementStatus also clears OperationStatus through its change hook.
        /// </summary>
        private void ClearValidationErrors()
        {
            FirstNameError = string.Empty;
            LastNameError = string.Empty;
            EmailError = string.Empty;
            LoginManagementStatus = string.Empty;
        }

        /// <summary>
        /// Public load command; the current editor is kept only when the licensed-context rule in
        /// LoadMembersCoreAsync applies.
        /// </summary>
        [RelayCommand]
        public Task LoadMembersAsync() => LoadMembersCoreAsync(false);

        /// <summary>
        /// Reload used by remote-change handling and intake, which keeps the open editor and merges
        /// its edits over refreshed data.
        /// </summary>
        internal Task RefreshMembersPreservingEditorAsync() => LoadMembersCoreAsync(true);

        /// <summary>
        /// Loads lookups, households, directory and column layout for the organization captured at
        /// the start, replaces the lists, then restores either the current editor or a remembered
        /// one. Every await is followed by a staleness check, so only the newest load for the same
        /// organization and access scope writes to the collections.
        /// </summary>
        private async Task LoadMembersCoreAsync(bool preserveEditor)
        {
            // This load's stamp; an organization change or a later load raises the counter and
            // makes this one stale.
            var generation = Interlocked.Increment(ref _memberLoadGeneration);
            var organizationId = _currentOrgId;
            var actor = UsesLicensedPeopleIntake ? _authService!.CaptureAccessScope() : null;

            // A load stays usable while it is the newest, the organization has not changed and,
            // under licensed access, the captured scope is still current with at least Read on
            // MemberView.
            bool CurrentLoadIsUsable() =>
                generation == Volatile.Read(ref _memberLoadGeneration) &&
                organizationId == _currentOrgId &&
                (!UsesLicensedPeopleIntake ||
                 (actor is not null &&
                  _authService!.IsCurrentAccessScope(actor) &&
                  _authService.LimitCachedViewAccess("MemberView", organizationId, ViewAccessLevel.Read) >= ViewAccessLevel.Read));

            // Access flags are refreshed first. If that throws, busy state is cleared only when
            // this is still the newest load, and the exception propagates to the caller.
            try { await RefreshAccessAsync(); }
            catch { if (generation == Volatile.Read(ref _memberLoadGeneration)) { IsBusy = false; BusyText = string.Empty; } throw; }
            // For a stale load the busy state is cleared only when no newer load or organization
            // now owns it.
            if (!CurrentLoadIsUsable())
            {
                if (generation == Volatile.Read(ref _memberLoadGeneration) && organizationId == _currentOrgId)
                {
                    IsBusy = false;
                    BusyText = string.Empty;
                }
                return;
            }
            // When a different member or user is now signed in than the one who opened the editor,
            // the directory and editor are cleared before loading so nothing from the previous
            // user remains shown.
            if (UsesLicensedPeopleIntake && actor is not null && _editorActor is not null &&
                (_editorActor.MemberId != actor.MemberId || _editorActor.UserId != actor.UserId))
            {
                MembersView.Clear();
                FilteredMembersView.Clear();
                SelectedDirectoryMember = null;
                MemberView = new MembersPrimaryInformationViewEntity();
                HasActiveEditor = false;
                IsEditing = false;
            }
            IsBusy = true;
            BusyText = "Loading members...";

            try
            {
                // Lookups are fetched one after another; a null household result is treated as an
                // empty list.
                var carriers = await _members.GetPhoneCarriersAsync();
                var types = await _members.GetTypesOfPhoneLinesAsync();
                var definitions = await _members.GetMembershipDefinitionsAsync(organizationId);
                var households = await _members.GetHouseholdsAsync(organizationId) ?? new List<CharitySync.Data.Entities.HouseholdEntity>();
                var members = await _members.GetMembersAsync(organizationId);
                // The stored column layout is fetched only when an organization is known.
                var columnsJson = string.IsNullOrWhiteSpace(organizationId)
                    ? null
                    : await _members.GetPeopleListColumnsJsonAsync(organizationId);

                // Returning here leaves the current lists untouched; the finally block still runs.
                if (!CurrentLoadIsUsable()) return;
                ScopedPeopleEditor? organizationEditor = null;
                var editorKey = PeopleEditorKey(organizationId);
                // The && operators bind tighter than ||, so the editor is preserved when the
                // caller asked, or under licensed access when it belongs to the current context
                // and is open or holds a typed draft.
                var preserveCurrentEditor = preserveEditor || UsesLicensedPeopleIntake
                    && IsCurrentEditorContext
                    && (HasActiveEditor || HasUnsavedDraft(MemberView));
                // Otherwise a remembered editor for this member, user and organization is looked
                // up.
                if (!preserveCurrentEditor && editorKey is not null)
                    _organizationEditors.TryGetValue(editorKey, out organizationEditor);
                // The current editor must be captured before the lists are cleared, because
                // CaptureEditorState reads picker indexes against them.
                var restoredState = preserveCurrentEditor ? CaptureEditorState() : organizationEditor?.Editor;
                MembersView.Clear();
                FilteredMembersView.Clear();
                PhoneCarriers.Clear();
                PhoneLineTypes.Clear();
                MembershipDefinitions.Clear();
                Households.Clear();
                
                // Reset selected indices so they are re-evaluated against new data
                SelectedCarrier = 0;
                SelectedTypeOfPhone = 0;
                SelectedMembershipDefinitionIndex = 0;
                SelectedHouseholdIndex = 0;
                IsCarrierSelectionEnabled = false;

                // Each lookup list starts with a blank row so that index 0 means none; the
                // editor's pickers and save code rely on it.
                PhoneCarriers.Add(new PhoneCarrierEntity
                {
                    PhoneCarrierId = string.Empty,
                    CellCarrier = string.Empty,
                    Domain = string.Empty
                });
                foreach (var carrier in carriers)
                {
                    PhoneCarriers.Add(carrier);
                }

                PhoneLineTypes.Add(new TypeOfPhoneLineEntity
                {
                    TypeOfPhoneLineId = string.Empty,
                    TypeOfPhone = string.Empty
                });
                foreach (var type in types)
                {
                    PhoneLineTypes.Add(type);
                }

                MembershipDefinitions.Add(new MembershipDefinitionEntity
                {
                    MembershipDefinitionId = string.Empty,
                    OrganizationId = organizationId ?? "1",
                    Name = string.Empty
                });

                foreach (var definition in definitions)
                {
                    MembershipDefinitions.Add(definition);
                }

                Households.Add(new HouseholdEntity
                {
                    HouseholdId = string.Empty,
                    OrganizationId = organizationId ?? string.Empty,
                    Name = "No household"
                });
                foreach (var household in households)
                {
                    Households.Add(household);
                }

                foreach (var member in members)
                {
                    MembersView.Add(member);
                }

                // The organization's stored layout replaces the per-member layout loaded in the
                // constructor.
                MemberListColumns.Clear();
                foreach (var column in MemberListColumnCatalog.FromJson(columnsJson)) MemberListColumns.Add(column);
                // PrepareEditorState needs MembersView already filled to find the refreshed row to
                // merge into.
                var restored = restoredState is null ? null : PrepareEditorState(restoredState);

                // ApplyFilter sorts by the previous column, and the sort is then reset to LastName
                // ascending, so every load drops the user's chosen sort.
                ApplyFilter();
                _currentSortColumn = nameof(MembersPrimaryInformationViewEntity.LastName);
                _currentSortAscending = true;
                ApplySort();
                // SelectRestoredEditor opens the editor; for a remembered editor its stored open
                // and editing flags then take over.
                if (restored is not null)
                {
                    SelectRestoredEditor(restored);
                    if (organizationEditor is not null)
                    {
                        HasActiveEditor = organizationEditor.HasActiveEditor;
                        IsEditing = organizationEditor.IsEditing;
                    }
                }

                // The first completed load collapses the details section on phones.
                if (!_hasInitialized)
                {
                    if (DeviceInfo.Idiom == DeviceIdiom.Phone)
                    {
                        IsExpanded = false;
                        ButtonImage = IsExpanded ? "chevron_down.png" : "chevron_up.png";
                    }
                    _hasInitialized = true;
                }
                // Under licensed access the pending-addition state is checked after each load.
                if (UsesLicensedPeopleIntake && !string.IsNullOrWhiteSpace(organizationId))
                {
                    await RefreshPeopleIntakeRecoveryAsync(organizationId);
                }
            }
            finally
            {
                // Only the newest load clears busy state.
                if (generation == Volatile.Read(ref _memberLoadGeneration)) { IsBusy = false; BusyText = "Processing..."; }
            }
        }

        /// <summary>
        /// Same reload as LoadMembersAsync.
        /// </summary>
        public Task LoadMemberAsync() => LoadMembersAsync();

        /// <summary>
        /// Expands or collapses the details section and swaps the chevron.
        /// </summary>
        [RelayCommand]
        private void ToggleVisibility()
        {
            IsExpanded = !IsExpanded;
            ButtonImage = IsExpanded ? "chevron_down.png" : "chevron_up.png";
        }

        /// <summary>
        /// Placeholder row 0 clears the carrier id to null and its name to empty; any other carrier
        /// copies its id and name. Parameters of other types are ignored.
        /// </summary>
        [RelayCommand]
        private void UpdateMemberCarrier(object param)
        {
            if (param is PhoneCarrierEntity carrier)
            {
                if (string.IsNullOrWhiteSpace(carrier.PhoneCarrierId))
                {
                    MemberView.PhoneCarrierId = null;
                    MemberView.CellCarrier = string.Empty;
                }
                else
                {
                    MemberView.PhoneCarrierId = carrier.PhoneCarrierId;
                    MemberView.CellCarrier = carrier.CellCarrier;
                }
                SelectedCarrier = PhoneCarriers.IndexOf(carrier);
            }
        }

        /// <summary>
        /// Copies the chosen line type into the editor, with the blank row clearing it, then
        /// enables or clears the carrier depending on whether the type is Cell.
        /// </summary>
        [RelayCommand]
        private void UpdateTypeOfPhone(object param)
        {
            if (param is not TypeOfPhoneLineEntity type)
            {
                // Safely fail: if param is null or invalid.
                return;
            }

            if (MemberView == null)
            {
                MemberView = new MembersPrimaryInformationViewEntity();
            }

            // Ensure the collection exists
            if (PhoneLineTypes == null)
            {
                return;
            }

            // Check if the type has a valid ID
            if (string.IsNullOrWhiteSpace(type.TypeOfPhoneLineId))
            {
                MemberView.TypeOfPhoneLineId = null;
                MemberView.TypeOfPhone = string.Empty;
            }
            else
            {
                MemberView.TypeOfPhoneLineId = type.TypeOfPhoneLineId;
                MemberView.TypeOfPhone = type.TypeOfPhone;
            }

            // Validate and update IsCarrierSelectionEnabled
            // Only care about the CellCarrier if they are using a valid phone type, and it is a Cell line
            var isCell = string.Equals(
                MemberView.TypeOfPhone ?? string.Empty,
                "Cell",
                StringComparison.OrdinalIgnoreCase);
            IsCarrierSelectionEnabled = isCell;

            // Leaving Cell drops the carrier so a non-cell line is not saved with one.
            if (!isCell)
            {
                MemberView.PhoneCarrierId = null;
                MemberView.CellCarrier = string.Empty;
                SelectedCarrier = 0; // Safely reset index
            }

            // Safely determine the index
            SelectedTypeOfPhone = PhoneLineTypes.IndexOf(type);
        }

        /// <summary>
        /// Updates the index before the entity; the placeholder's empty id is stored as null and
        /// its empty name is copied as is.
        /// </summary>
        [RelayCommand]
        private void UpdateMembershipDefinition(object param)
        {
            if (param is not MembershipDefinitionEntity definition)
            {
                return;
            }

            SelectedMembershipDefinitionIndex = MembershipDefinitions.IndexOf(definition);
            if (MemberView == null)
            {
                MemberView = new MembersPrimaryInformationViewEntity();
            }
            MemberView.MembershipDefinitionId = string.IsNullOrWhiteSpace(definition.MembershipDefinitionId)
                ? null
                : definition.MembershipDefinitionId;
            MemberView.MembershipDefinitionName = definition.Name;
        }

        /// <summary>
        /// Needs an organization and a non-blank trimmed name. The household is created at once and
        /// selected in the editor, but the member is linked to it only when the member is saved.
        /// </summary>
        [RelayCommand]
        private async Task CreateHouseholdAsync()
        {
            if (string.IsNullOrWhiteSpace(_currentOrgId))
            {
                LoginManagementStatus = "Select an organization before creating a household.";
                return;
            }

            var name = NewHouseholdName.Trim();
            if (name.Length == 0)
            {
                LoginManagementStatus = "Enter a household name.";
                return;
            }

            try
            {
                var household = await _members.AddHouseholdAsync(_currentOrgId, name);
                // If the returned household is already listed, that entry is reused instead of
                // adding a duplicate.
                var existing = Households.FirstOrDefault(item => item.HouseholdId == household.HouseholdId);
                if (existing is null)
                {
                    Households.Add(household);
                    existing = household;
                }

                SelectedHouseholdIndex = Households.IndexOf(existing);
                MemberView.HouseholdId = existing.HouseholdId;
                MemberView.HouseholdName = existing.Name;
                NewHouseholdName = string.Empty;
                // This text has no progress, failure or warning wording, so the status hook shows
                // it as complete.
                LoginManagementStatus = $"Household '{existing.Name}' is selected. Save the member to assign it.";
            }
            catch (Exception ex)
            {
                // The raw message is shown; wording such as "failed" decides whether it displays
                // as a failure.
                LoginManagementStatus = ex.Message;
            }
        }

        /// <summary>
        /// Invites by email for an empty entry only, checking role, then that no existing person is
        /// open, then the email, then the organization and service. Each rejection sets the status
        /// text and then a warning explicitly, overriding the hook's classification.
        /// </summary>
        [RelayCommand]
        private async Task InviteExistingMemberAsync()
        {
            if (!CanInviteExistingMember)
            {
                LoginManagementStatus = "Organization administrator access is required to invite an existing CharitySync member.";
                OperationStatus.ShowWarning(LoginManagementStatus);
                return;
            }

            if (!string.IsNullOrWhiteSpace(MemberView.MemberId))
            {
                LoginManagementStatus = "Clear the current entry before inviting an existing member.";
                OperationStatus.ShowWarning(LoginManagementStatus);
                return;
            }

            string email = (MemberView.EmailAddress ?? string.Empty).Trim();
            if (!IsValidEmail(email))
            {
                EmailError = "Enter the existing member's valid email address first.";
                LoginManagementStatus = EmailError;
                OperationStatus.ShowWarning(LoginManagementStatus);
                return;
            }

            if (string.IsNullOrWhiteSpace(_currentOrgId) || _organizationInvitationService is null)
            {
                LoginManagementStatus = "Organization invitations are unavailable in this build.";
                OperationStatus.ShowWarning(LoginManagementStatus);
                return;
            }

            OperationStatus.Begin("Sending a private organization invitation...");
            try
            {
                // ConfigureAwait(false) lets the rest of this method run off the main thread.
                await _organizationInvitationService.RequestAsync(email, _currentOrgId).ConfigureAwait(false);
                // The same message follows every successful request, so the text shows nothing
                // about whether the address belongs to anyone.
                LoginManagementStatus = "If this email belongs to an existing CharitySync member, they will be asked to accept the organization invitation after signing in. No directory information was disclosed.";
                OperationStatus.Complete(LoginManagementStatus);
            }
            catch (Exception innerException)
            {
                // Only a sanitized innermost message is shown.
                LoginManagementStatus = DiagnosticPrivacy.Sanitize(innerException.GetBaseException().Message);
                OperationStatus.Fail(LoginManagementStatus);
            }
        }

        /// <summary>
        /// Validates the form, then saves either through the licensed intake for a new person or
        /// directly through the repository, followed by organization membership, household
        /// settings, activity status, a directory reload and background synchronization.
        /// </summary>
        [RelayCommand]
        private async Task SaveMemberAsync()
        {
            // CanSavePerson already includes role, busy state, editor ownership and pending-intake
            // rules.
            if (!CanSavePerson)
            {
                return;
            }
            if (!CanEdit)
            {
                LoginManagementStatus = "You have read-only access to People. Changes cannot be saved.";
                OperationStatus.ShowWarning(LoginManagementStatus);
                return;
            }
            // The mutation context is disposed when the method leaves, on the early returns below
            // as well.
            using var mutationScope = SyncMutationContext.Begin("MemberView", _currentOrgId);
            var firstName = (MemberView.FirstName ?? string.Empty).Trim();
            var lastName = (MemberView.LastName ?? string.Empty).Trim();
            var email = (MemberView.EmailAddress ?? string.Empty).Trim();
            // First and last name are required; email is optional but must pass IsValidEmail when
            // given.
            FirstNameError = string.IsNullOrWhiteSpace(firstName) ? "First name is required." : string.Empty;
            LastNameError = string.IsNullOrWhiteSpace(lastName) ? "Last name is required." : string.Empty;
            EmailError = !string.IsNullOrWhiteSpace(email) && !IsValidEmail(email)
                ? "Enter a valid email address, such as name@example.com."
                : string.Empty;
            if (HasFirstNameError || HasLastNameError || HasEmailError)
            {
                LoginManagementStatus = "Correct the highlighted member fields before saving.";
                OperationStatus.ShowWarning(LoginManagementStatus);
                return;
            }

            OperationStatus.Begin(string.IsNullOrWhiteSpace(MemberView.MemberId)
                ? "Adding member…"
                : "Saving member changes…");
            // Under licensed access a new person goes through the intake path instead of the
            // direct save below.
            if (IsLicensedNewPerson)
            {
                await SubmitLicensedPersonAsync();
                return;
            }

            try
            {
                // Only digits are kept, for example "(555) 123-4567" becomes "5551234567"; the
                // same rule is applied when comparing numbers below.
                var phoneDigits = new string((MemberView.PhoneNumber ?? string.Empty).Where(char.IsDigit).ToArray());
                var isNewMember = string.IsNullOrWhiteSpace(MemberView.MemberId);

                // New people whose email already exists in the organization are refused; the throw
                // reaches the catch, which shows the message.
                if (isNewMember &&
                    !string.IsNullOrWhiteSpace(email) &&
                    !string.IsNullOrWhiteSpace(_currentOrgId))
                {
                    var matchingMemberIds = await _members
                        .GetMemberIdsByEmailForOrganizationAsync(email, _currentOrgId);
                    if (matchingMemberIds.Count > 0)
                    {
                        throw new InvalidOperationException(
                            "A person with this email is already in the selected organization. Select their existing row instead of adding another entry.");
                    }
                }

                var address1 = (MemberView.Address1 ?? string.Empty).Trim();
                var address2 = (MemberView.Address2 ?? string.Empty).Trim();
                var city = (MemberView.City ?? string.Empty).Trim();
                var state = (MemberView.State ?? string.Empty).Trim();
                var zip = (MemberView.Zip ?? string.Empty).Trim();

                // An address is sent only when at least one part is non-blank.
                Address? address = null;
                if (!string.IsNullOrWhiteSpace(address1) || !string.IsNullOrWhiteSpace(address2) || !string.IsNullOrWhiteSpace(city) || !string.IsNullOrWhiteSpace(state) || !string.IsNullOrWhiteSpace(zip))
                {
                    address = new Address
                    {
                        Address1 = address1,
                        Address2 = address2,
                        City = city,
                        State = state,
                        Zip = zip
                    };
                }

                // The definition comes from the picker; index 0 means none. The chosen id and name
                // are written back so the editor matches what is saved.
                string? membershipDefinitionId = null;
                if (SelectedMembershipDefinitionIndex > 0 && SelectedMembershipDefinitionIndex < MembershipDefinitions.Count)
                {
                    var selectedDefinition = MembershipDefinitions[SelectedMembershipDefinitionIndex];
                    membershipDefinitionId = string.IsNullOrWhiteSpace(selectedDefinition.MembershipDefinitionId)
                        ? null
                        : selectedDefinition.MembershipDefinitionId;

                    MemberView.MembershipDefinitionId = membershipDefinitionId;
                    MemberView.MembershipDefinitionName = selectedDefinition.Name;
                }

                var memberEntity = new MemberEntity
                {
                    FirstName = firstName,
                    LastName = lastName,
                    PhoneNumber = phoneDigits,
                    Address = address,
                    MembershipDefinitionId = membershipDefinitionId
                };

                if (!isNewMember)
                {
                    memberEntity.MemberId = MemberView.MemberId;
                }

                // A phone row is sent only when digits were entered.
                PhoneNumberEntity? phoneEntity = null;
                if (!string.IsNullOrWhiteSpace(phoneDigits))
                {
                    bool isNewPhone = string.IsNullOrWhiteSpace(MemberView.PhoneNumberId);
                    // A phone becomes primary for new people, and for existing people the loaded
                    // directory shows without a phone id.
                    bool shouldBePrimary = string.IsNullOrWhiteSpace(MemberView.MemberId) ||
                        !MembersView.Any(m => m.MemberId == MemberView.MemberId && !string.IsNullOrWhiteSpace(m.PhoneNumberId));

                    if (isNewPhone)
                    {
                        // A new phone is skipped when any stored number has the same digits; for
                        // example a stored "555-123-4567" matches a typed "(555) 123 4567", and no
                        // phone row is sent.
                        var distinct = await _members.GetDistinctPhoneNumbersAsync();
                        if (!distinct.Any(d => new string((d.PhoneNumber ?? string.Empty).Where(char.IsDigit).ToArray()) == phoneDigits))
                        {
                            long utcTicks = DateTime.UtcNow.Ticks;
                            phoneEntity = new PhoneNumberEntity
                            {
                                PhoneNumberId = isNewMember ? CharitySync.Helpers.UlidGenerator.NewUlid() : string.Empty,
                                MemberId = MemberView.MemberId,
                                Number = phoneDigits,
                                IsPrimary = shouldBePrimary ? true : (MemberView.IsPrimaryPhone == 1),
                                SendNotification = MemberView.SendNotification == 1,
                                PhoneCarrierId = MemberView.PhoneCarrierId,
                                TypeOfPhoneLineId = MemberView.TypeOfPhoneLineId ?? string.Empty,
                                DateCreated = DateTime.UtcNow,
                                CreatedAtUtc = utcTicks,
                                UpdatedAtUtc = utcTicks
                            };
                        }
                    }
                    else
                    {
                        // For an existing phone, an update is sent only when digits, line type,
                        // carrier, notification or primary flag differ from the baseline.
                        var original = _originalMemberView;
                        var originalPhoneDigits = new string((original?.PhoneNumber ?? string.Empty).Where(char.IsDigit).ToArray());
                        var originalPhoneLineId = original?.TypeOfPhoneLineId ?? string.Empty;
                        var originalCarrierId = original?.PhoneCarrierId;
                        var originalSend = original?.SendNotification ?? 0;
                        var originalPrimary = original?.IsPrimaryPhone ?? 0;

                        bool phoneChanged = originalPhoneDigits != phoneDigits ||
                                            originalPhoneLineId != (MemberView.TypeOfPhoneLineId ?? string.Empty) ||
                                            originalCarrierId != MemberView.PhoneCarrierId ||
                                            originalSend != MemberView.SendNotification ||
                                            originalPrimary != MemberView.IsPrimaryPhone;

                        if (phoneChanged)
                        {
                            long utcTicks = DateTime.UtcNow.Ticks;
                            phoneEntity = new PhoneNumberEntity
                            {
                                PhoneNumberId = MemberView.PhoneNumberId ?? string.Empty,
                                MemberId = MemberView.MemberId,
                                Number = phoneDigits,
                                IsPrimary = MemberView.IsPrimaryPhone == 1,
                                SendNotification = MemberView.SendNotification == 1,
                                PhoneCarrierId = MemberView.PhoneCarrierId,
                                TypeOfPhoneLineId = MemberView.TypeOfPhoneLineId ?? string.Empty,
                                UpdatedAtUtc = utcTicks
                            };
                        }
                    }
                }

                EmailAddressEntity? emailEntity = null;
                if (!string.IsNullOrWhiteSpace(email))
                {
                    // Email is primary for new people; for existing ones the stored primary flag
                    // is kept, as is the existing email id when present.
                    bool shouldBePrimaryEmail = isNewMember ? true : (MemberView.IsPrimaryEmail == 1);
                    emailEntity = new EmailAddressEntity
                    {
                        EmailAddressId = isNewMember ? CharitySync.Helpers.UlidGenerator.NewUlid() : string.Empty,
                        MemberId = MemberView.MemberId,
                        Email = email,
                        IsPrimary = shouldBePrimaryEmail,
                        SendNotification = MemberView.SendNotification == 1
                    };
                    if (!string.IsNullOrWhiteSpace(MemberView.EmailAddressId))
                    {
                        emailEntity.EmailAddressId = MemberView.EmailAddressId;
                    }
                }

                // Adding returns the new member's id, which the editor takes on; updating reuses
                // the existing id.
                if (isNewMember)
                {
                    var addedMember = await _members.AddMemberAsync(memberEntity, phoneEntity, emailEntity, _currentOrgId);
                    MemberView.MemberId = addedMember.MemberId;
                }
                else
                {
                    await _members.UpdateMemberAsync(memberEntity, phoneEntity, emailEntity);
                }

                var savedMemberId = MemberView.MemberId;
                // Organization-linked steps run only with an organization; a failed link throws
                // into the catch below.
                if (!string.IsNullOrWhiteSpace(_currentOrgId))
                {
                    var membershipLinked = await _members.EnsureMemberOrganizationMembershipAsync(_currentOrgId, savedMemberId);
                    if (!membershipLinked)
                    {
                        throw new InvalidOperationException("The member could not be linked to the selected organization.");
                    }

                    // Household settings are always written, with index 0 meaning none and an
                    // unset date of birth written as null; the editor is then updated to match
                    // what was written.
                    var household = SelectedHouseholdIndex > 0 && SelectedHouseholdIndex < Households.Count
                        ? Households[SelectedHouseholdIndex]
                        : null;
                    var relationship = SelectedHouseholdRelationship?.Value ?? HouseholdRelationshipType.Unspecified;
                    var givingAccess = SelectedHouseholdGivingAccess?.Value ?? HouseholdGivingAccessLevel.OwnOnly;
                    DateTime? householdDateOfBirth = HasHouseholdDateOfBirth ? HouseholdDateOfBirth.Date : null;
                    await _members.UpdateMemberHouseholdSettingsAsync(
                        _currentOrgId,
                        savedMemberId,
                        household?.HouseholdId,
                        relationship,
                        householdDateOfBirth,
                        givingAccess);
                    MemberView.HouseholdId = household?.HouseholdId;
                    MemberView.HouseholdName = household?.Name;
                    MemberView.HouseholdRelationship = relationship;
                    MemberView.DateOfBirth = householdDateOfBirth;
                    MemberView.HouseholdGivingAccess = givingAccess;
                    MemberView.CanCheckInHouseholdMembers = household is not null;

                    // Activity status is written only when the picker differs from the stored
                    // value, and a refused write is raised as an error.
                    if (!string.Equals(SelectedDirectoryActivityStatus, MemberView.DirectoryActivityStatus, StringComparison.Ordinal))
                    {
                        var activityUpdated = await _members.UpdateMemberDirectoryActivityAsync(
                            _currentOrgId,
                            savedMemberId,
                            SelectedDirectoryActivityStatus);
                        if (!activityUpdated)
                        {
                            throw new InvalidOperationException("The directory activity status could not be saved for this organization.");
                        }
                        MemberView.DirectoryActivityStatus = SelectedDirectoryActivityStatus;
                    }
                }

                // Reloads the directory and reopens the saved person as a read-only profile.
                await RefreshSavedMemberAsync(savedMemberId, phoneDigits);
                if (_incrementalSyncService != null || _firebaseSyncService != null)
                {
                    // "continuing" in this text makes the status hook show progress until the
                    // background task replaces it.
                    LoginManagementStatus = FormatPostSaveStatus("Member saved on this device. Synchronization is continuing.");
                    // The task is not awaited; CompletePostSaveSynchronizationAsync catches its
                    // own failures and reports them through the status.
                    _ = CompletePostSaveSynchronizationAsync(savedMemberId, email, null);
                }
                else
                {
                    LoginManagementStatus = FormatPostSaveStatus("Member saved locally.");
                }
            }
            catch (Exception ex)
            {
                // Error details are shown only to users who may manage household privacy; others
                // get a generic message.
                var detail = DiagnosticPrivacy.Sanitize(ex.GetBaseException().Message);
                LoginManagementStatus = CanManageHouseholdPrivacy
                    ? $"The member could not be saved. Review the highlighted fields and try again. Details: {detail}"
                    : "Changes could not be saved. Review the highlighted fields and try again.";
                OperationStatus.Fail(LoginManagementStatus);
            }
        }

        /// <summary>
        /// Builds the intake payload from the editor and pickers. Text is trimmed, the address is
        /// null when every part is blank, relationship and giving access fall back to their
        /// defaults without a household, and the date of birth is written in invariant form, so 5
        /// March 2012 becomes "2012-03-05".
        /// </summary>
        internal CharitySync.Services.PeopleIntakeDraft CapturePeopleIntakeDraft()
        {
            var address = new CharitySync.Services.PeopleIntakeAddress(
                Normalized(MemberView.Address1), Normalized(MemberView.Address2), Normalized(MemberView.City),
                Normalized(MemberView.State), Normalized(MemberView.Zip));
            if (string.IsNullOrEmpty(address.Address1) && string.IsNullOrEmpty(address.Address2) && string.IsNullOrEmpty(address.City) && string.IsNullOrEmpty(address.State) && string.IsNullOrEmpty(address.Zip)) address = null;
            string? membershipDefinitionId = SelectedMembershipDefinitionIndex > 0 && SelectedMembershipDefinitionIndex < MembershipDefinitions.Count
                ? NullableTrimmed(MembershipDefinitions[SelectedMembershipDefinitionIndex].MembershipDefinitionId)
                : null;
            string? householdId = SelectedHouseholdIndex > 0 && SelectedHouseholdIndex < Households.Count
                ? NullableTrimmed(Households[SelectedHouseholdIndex].HouseholdId)
                : null;
            var phoneDigits = new string((MemberView.PhoneNumber ?? string.Empty).Where(char.IsDigit).ToArray());
            var email = Normalized(MemberView.EmailAddress);
            var relationship = householdId is not null
                ? SelectedHouseholdRelationship?.Value ?? HouseholdRelationshipType.Unspecified
                : HouseholdRelationshipType.Unspecified;
            var givingAccess = householdId is not null
                ? SelectedHouseholdGivingAccess?.Value ?? HouseholdGivingAccessLevel.OwnOnly
                : HouseholdGivingAccessLevel.OwnOnly;
            return new CharitySync.Services.PeopleIntakeDraft(
                new CharitySync.Services.PeopleIntakePerson(Normalized(MemberView.FirstName), Normalized(MemberView.LastName), address, membershipDefinitionId),
                new CharitySync.Services.PeopleIntakeMembership(
                    SelectedDirectoryActivityStatus, householdId, (int)relationship,
                    HasHouseholdDateOfBirth ? HouseholdDateOfBirth.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : null,
                    (int)givingAccess),
                email.Length == 0 ? null : new CharitySync.Services.PeopleIntakeEmail(email, MemberView.SendNotification == 1),
                phoneDigits.Length == 0 ? null : new CharitySync.Services.PeopleIntakePhone(phoneDigits, NullableTrimmed(MemberView.TypeOfPhoneLineId), NullableTrimmed(MemberView.PhoneCarrierId), MemberView.SendNotification == 1));
        }

        /// <summary>
        /// An intake result may be applied only while its run is the newest, the organization is
        /// unchanged, the captured scope is still current and MemberView read access remains.
        /// </summary>
        private bool PeopleIntakeScopeCurrent(string organizationId, AuthAccessScope actor, long generation) =>
            generation == Volatile.Read(ref _peopleIntakeGeneration) &&
            _currentOrgId == organizationId &&
            (_authService?.IsCurrentAccessScope(actor) ?? false) &&
            _authService.LimitCachedViewAccess("MemberView", organizationId, ViewAccessLevel.Read) >= ViewAccessLevel.Read;

        /// <summary>
        /// Refreshes whether an earlier addition is pending. If the check fails, a pending addition
        /// is assumed, which blocks new licensed people until the user resumes it.
        /// </summary>
        internal async Task RefreshPeopleIntakeRecoveryAsync(string organizationId)
        {
            // Without licensed access or an intake service there is nothing to check.
            if (!UsesLicensedPeopleIntake || _peopleIntake is null) return;
            var actor = _authService!.CaptureAccessScope();
            var generation = Volatile.Read(ref _peopleIntakeGeneration);
            if (actor is null) return;
            try
            {
                var pending = await _peopleIntake.GetPendingAsync(organizationId);
                if (!PeopleIntakeScopeCurrent(organizationId, actor, generation)) return;
                HasPendingPeopleIntake = pending is not null;
                PeopleIntakeRecoveryText = pending?.StatusText ?? string.Empty;
            }
            catch (Exception)
            {
                if (!PeopleIntakeScopeCurrent(organizationId, actor, generation)) return;
                HasPendingPeopleIntake = true;
                PeopleIntakeRecoveryText = "Saved additions could not be checked. Reconnect and select Resume saved addition before adding another person.";
            }
        }

        /// <summary>
        /// A licensed new-person save submits the current draft.
        /// </summary>
        private Task SubmitLicensedPersonAsync() => RunPeopleIntakeAsync(resume: false);

        /// <summary>
        /// Resumes the pending addition; available only while one is pending and no intake runs.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanResumePeopleIntake))]
        private Task ResumePeopleIntakeAsync() => RunPeopleIntakeAsync(resume: true);

        /// <summary>
        /// Submits or resumes a licensed addition, then attaches the accepted member id to the
        /// editor when it is still the same draft, reloads the directory and reports the outcome.
        /// Every await is followed by PeopleIntakeScopeCurrent, so an organization or user change
        /// during the run leaves the new context alone.
        /// </summary>
        private async Task RunPeopleIntakeAsync(bool resume)
        {
            var organizationId = _currentOrgId;
            var actor = _authService?.CaptureAccessScope();
            if (_peopleIntake is null || string.IsNullOrWhiteSpace(organizationId) || actor is null)
            {
                // Nothing is sent without an intake service, an organization and a signed-in
                // scope; the form keeps its values.
                OperationStatus.ShowWarning("Connect and sign in again before adding this person. Your entry has been kept.");
                return;
            }
            // The editor instance, draft and command id are captured before any await so later
            // edits can be detected by comparing against them.
            var editor = MemberView;
            var originalDraft = CapturePeopleIntakeDraft();
            var editorCommandId = _newPersonCommandId;
            // Starting a run makes earlier intake runs and recovery checks stale.
            var generation = Interlocked.Increment(ref _peopleIntakeGeneration);
            if (!PeopleIntakeScopeCurrent(organizationId, actor, generation)) return;
            IsPeopleIntakeBusy = true;
            OperationStatus.Begin(resume ? "Checking the saved addition…" : "Saving person and organization membership…");
            var accepted = false;
            try
            {
                var editorKey = PeopleEditorKey(organizationId);
                // If this draft was already accepted earlier, its remembered editor holds the
                // member id; the editor is turned into an update of that person instead of
                // submitting again.
                if (IsNewMember && editorKey is not null &&
                    _organizationEditors.TryGetValue(editorKey, out var resolved) &&
                    resolved.Editor.CommandId == editorCommandId &&
                    !string.IsNullOrWhiteSpace(resolved.Editor.Draft.MemberId))
                {
                    MemberView = PersonProjection(originalDraft, resolved.Editor.Draft.MemberId!);
                    _originalMemberView = resolved.Editor.Baseline;
                    HasActiveEditor = true;
                    IsEditing = true;
                    await LoadMembersCoreAsync(preserveEditor: true);
                    if (PeopleIntakeScopeCurrent(organizationId, actor, generation))
                        OperationStatus.Complete("This person was already added. Your current changes have been kept; review them and select Update to save.");
                    return;
                }
                // A resume first reads the pending entry so its own command id and draft can be
                // remembered.
                var resumed = resume ? await _peopleIntake.GetPendingAsync(organizationId) : null;
                if (!PeopleIntakeScopeCurrent(organizationId, actor, generation)) return;
                var outcome = resume
                    ? await _peopleIntake.ResumeAsync(organizationId)
                    : await _peopleIntake.SubmitNewAsync(organizationId, originalDraft, editorCommandId);
                // The accepted id is remembered before the scope check, so it is kept even if the
                // user has moved on.
                if (outcome.AppliedLocally)
                    RememberAcceptedEditor(actor, organizationId, resumed?.CommandId ?? editorCommandId, resumed?.Draft ?? originalDraft, outcome.MemberId!, editor);
                if (!PeopleIntakeScopeCurrent(organizationId, actor, generation)) return;
                await RefreshPeopleIntakeRecoveryAsync(organizationId);
                if (!PeopleIntakeScopeCurrent(organizationId, actor, generation)) return;
                // Saved remotely but not applied locally: the addition stays pending and needs
                // review.
                if (!outcome.AppliedLocally)
                {
                    HasPendingPeopleIntake = true;
                    PeopleIntakeRecoveryText = "The person was saved online. Local changes have been kept and need review before this addition can finish.";
                    OperationStatus.ShowWarning(PeopleIntakeRecoveryText);
                    return;
                }
                accepted = true;
                var submitted = resumed?.Draft ?? originalDraft;
                var currentDraft = CapturePeopleIntakeDraft();
                // Results attach only to the same editor instance that is still a new person, and
                // when resuming only if the pending command belongs to this editor.
                var attachAccepted = ReferenceEquals(editor, MemberView) && IsNewMember &&
                    (!resume || editorCommandId == resumed?.CommandId);
                // Newer changes mean the form was edited after the draft was submitted.
                var hasNewerChanges = attachAccepted && submitted != currentDraft;
                if (attachAccepted)
                {
                    // The submitted draft becomes the baseline and the current draft the editor,
                    // both carrying the new id; with newer changes the form stays in edit mode so
                    // Update can save them.
                    var baseline = PersonProjection(submitted, outcome.MemberId!);
                    MemberView = PersonProjection(currentDraft, outcome.MemberId!);
                    _originalMemberView = baseline;
                    HasActiveEditor = true;
                    IsEditing = hasNewerChanges;
                }
                // Snapshot after attaching, to detect edits made while the directory reloads.
                var acceptedEditor = MemberView;
                var acceptedDraft = CapturePeopleIntakeDraft();
                var refreshed = await _members.GetMembersAsync(organizationId);
                if (!PeopleIntakeScopeCurrent(organizationId, actor, generation)) return;
                MembersView = new ObservableCollection<MembersPrimaryInformationViewEntity>(refreshed);
                ApplyFilter();
                ApplySort();
                // The editor is rebuilt from the refreshed row only when nothing changed during
                // the reload and the row exists; newer edits are merged over it, otherwise the
                // saved row opens as a profile.
                if (attachAccepted && ReferenceEquals(acceptedEditor, MemberView) && acceptedDraft == CapturePeopleIntakeDraft() &&
                    refreshed.FirstOrDefault(row => row.MemberId == outcome.MemberId) is { } savedRow)
                {
                    if (hasNewerChanges && CaptureEditorState() is { } newerState)
                    {
                        SelectRestoredEditor(PrepareEditorState(newerState));
                        IsEditing = true;
                    }
                    else
                    {
                        SelectMemberForEditing(savedRow);
                    }
                }
                OperationStatus.Complete(attachAccepted
                    ? hasNewerChanges
                        ? "The person was added. Your newer changes remain in the editor; select Update to save them."
                        : "Person and organization membership saved. App access is managed separately."
                    : "The saved addition is complete. Your current entry has been kept.");
            }
            catch (PeopleIntakeException error)
            {
                if (!PeopleIntakeScopeCurrent(organizationId, actor, generation)) return;
                // An error whose command was saved leaves the addition pending.
                if (error.CommandSaved) HasPendingPeopleIntake = true;
                await RefreshPeopleIntakeRecoveryAsync(organizationId);
                if (!PeopleIntakeScopeCurrent(organizationId, actor, generation)) return;
                // A capacity failure with nothing pending gets a new command id for this editor,
                // so the next try is a fresh submission.
                if (!HasPendingPeopleIntake && error.Failure is PeopleIntakeFailure.Capacity or PeopleIntakeFailure.LicensedCapacity && _newPersonCommandId == editorCommandId)
                    _newPersonCommandId = Guid.NewGuid().ToString("N");
                OperationStatus.ShowWarning(error.Message);
            }
            catch (Exception)
            {
                // The message depends on whether the addition had already been accepted before the
                // failure.
                if (!PeopleIntakeScopeCurrent(organizationId, actor, generation)) return;
                await RefreshPeopleIntakeRecoveryAsync(organizationId);
                if (PeopleIntakeScopeCurrent(organizationId, actor, generation))
                    OperationStatus.ShowWarning(accepted ? "The person was saved. The directory could not be refreshed; reopen People to review the saved record." : "The addition could not be completed. Your entry has been kept. Check saved additions before trying again.");
            }
            finally { if (generation == Volatile.Read(ref _peopleIntakeGeneration) && organizationId == _currentOrgId) IsPeopleIntakeBusy = false; }
        }

        /// <summary>
        /// Records the accepted member id in the editor memo for this member, user and
        /// organization. With no memo yet, one is built from the live editor only if it is still
        /// the same draft under the same owner; nothing is written when command ids differ, the
        /// memo already has an id, or the 250-entry cap blocks a new key.
        /// </summary>
        private void RememberAcceptedEditor(AuthAccessScope actor, string organizationId, string commandId,
            CharitySync.Services.PeopleIntakeDraft submitted, string memberId, MembersPrimaryInformationViewEntity editor)
        {
            var key = new PeopleEditorScope(actor.MemberId, actor.UserId, organizationId);
            _organizationEditors.TryGetValue(key, out var existing);
            if (existing is null && _currentOrgId == organizationId && ReferenceEquals(editor, MemberView) && _newPersonCommandId == commandId &&
                _editorActor?.MemberId == actor.MemberId && _editorActor.UserId == actor.UserId && CaptureEditorState() is { } captured)
                existing = new ScopedPeopleEditor(captured, HasActiveEditor, IsEditing);
            if (existing is null || existing.Editor.CommandId != commandId ||
                !string.IsNullOrWhiteSpace(existing.Editor.Draft.MemberId) ||
                (_organizationEditors.Count >= 250 && !_organizationEditors.ContainsKey(key))) return;
            var draft = CopyMemberView(existing.Editor.Draft);
            draft.MemberId = memberId;
            // The stored draft gets the id, and its baseline is projected from the submitted draft
            // without looking up display names.
            _organizationEditors[key] = new ScopedPeopleEditor(
                new MemberEditorState(draft, PersonProjection(submitted, memberId, resolveNames: false), commandId),
                existing.HasActiveEditor, existing.IsEditing);
        }

        /// <summary>
        /// Rebuilds an editor entity from an intake draft. Notification is 1 when either the email
        /// or the phone flag is set, definition and household names come from the current lists
        /// unless resolveNames is false, and the date of birth is parsed in the exact format
        /// written by CapturePeopleIntakeDraft.
        /// </summary>
        private MembersPrimaryInformationViewEntity PersonProjection(CharitySync.Services.PeopleIntakeDraft draft, string memberId, bool resolveNames = true) => new()
        {
            MemberId = memberId,
            FirstName = draft.Person.FirstName,
            LastName = draft.Person.LastName,
            Address1 = draft.Person.Address?.Address1,
            Address2 = draft.Person.Address?.Address2,
            City = draft.Person.Address?.City,
            State = draft.Person.Address?.State,
            Zip = draft.Person.Address?.Zip,
            EmailAddress = draft.Email?.Email,
            PhoneNumber = draft.Phone?.Number,
            PhoneCarrierId = draft.Phone?.PhoneCarrierId,
            TypeOfPhoneLineId = draft.Phone?.TypeOfPhoneLineId,
            SendNotification = (draft.Email?.SendNotification == true || draft.Phone?.SendNotification == true) ? 1 : 0,
            MembershipDefinitionId = draft.Person.MembershipDefinitionId,
            MembershipDefinitionName = resolveNames ? MembershipDefinitions.FirstOrDefault(row => row.MembershipDefinitionId == draft.Person.MembershipDefinitionId)?.Name : null,
            DirectoryActivityStatus = draft.Membership.DirectoryActivityStatus,
            HouseholdId = draft.Membership.HouseholdId,
            HouseholdName = resolveNames ? Households.FirstOrDefault(row => row.HouseholdId == draft.Membership.HouseholdId)?.Name : null,
            HouseholdRelationship = (HouseholdRelationshipType)draft.Membership.HouseholdRelationship,
            DateOfBirth = draft.Membership.DateOfBirth is null ? null : DateTime.ParseExact(draft.Membership.DateOfBirth, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            HouseholdGivingAccess = (HouseholdGivingAccessLevel)draft.Membership.HouseholdGivingAccess
        };

        private static bool IsValidEmail(string value)
        {
            try { return new System.Net.Mail.MailAddress(value).Address.Equals(value, StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>
        /// Returns null for a blank new form. Otherwise copies the editor, overlays the picker
        /// values the form keeps outside the entity, and pairs it with the current baseline, or
        /// with a copy of the editor when there is none.
        /// </summary>
        private MemberEditorState? CaptureEditorState()
        {
            var member = MemberView;
            if (member == null || (string.IsNullOrWhiteSpace(member.MemberId) && !HasUnsavedDraft(member))) return null;
            var draft = CopyMemberView(member);
            draft.MembershipDefinitionId = SelectedMembershipDefinitionIndex > 0 && SelectedMembershipDefinitionIndex < MembershipDefinitions.Count
                ? MembershipDefinitions[SelectedMembershipDefinitionIndex].MembershipDefinitionId
                : null;
            var household = SelectedHouseholdIndex > 0 && SelectedHouseholdIndex < Households.Count
                ? Households[SelectedHouseholdIndex]
                : null;
            draft.HouseholdId = household?.HouseholdId;
            draft.HouseholdName = household?.Name;
            draft.HouseholdRelationship = SelectedHouseholdRelationship?.Value ?? HouseholdRelationshipType.Unspecified;
            draft.HouseholdGivingAccess = SelectedHouseholdGivingAccess?.Value ?? HouseholdGivingAccessLevel.OwnOnly;
            draft.DirectoryActivityStatus = SelectedDirectoryActivityStatus;
            draft.DateOfBirth = HasHouseholdDateOfBirth ? HouseholdDateOfBirth.Date : null;
            var baseline = _originalMemberView is null ? CopyMemberView(member) : CopyMemberView(_originalMemberView);
            return new MemberEditorState(draft, baseline, _newPersonCommandId);
        }

        /// <summary>
        /// New or no-longer-listed people keep their draft and baseline. A listed person becomes
        /// the refreshed row with local edits reapplied, and the refreshed row becomes the new
        /// baseline.
        /// </summary>
        private RestoredEditorState PrepareEditorState(MemberEditorState state)
        {
            if (string.IsNullOrWhiteSpace(state.Draft.MemberId))
                return new RestoredEditorState(state.Draft, state.Baseline, state.CommandId);
            var refreshed = MembersView.FirstOrDefault(member =>
                string.Equals(member.MemberId, state.Draft.MemberId, StringComparison.OrdinalIgnoreCase));
            if (refreshed == null)
                return new RestoredEditorState(state.Draft, state.Baseline, state.CommandId);
            var baseline = CopyMemberView(refreshed);
            var merged = CopyMemberView(refreshed);
            ReapplyLocallyEditedFields(merged, state.Draft, state.Baseline);
            return new RestoredEditorState(merged, baseline, state.CommandId);
        }

        /// <summary>
        /// Reassigning the same instance would not raise a change, so the editor is first set to a
        /// blank entity to make OnMemberViewChanged run for the restored one. The restored baseline
        /// and command id then overwrite what that hook set.
        /// </summary>
        private void SelectRestoredEditor(RestoredEditorState restored)
        {
            if (ReferenceEquals(MemberView, restored.Member))
                MemberView = new MembersPrimaryInformationViewEntity();
            MemberView = restored.Member;
            SelectedDirectoryMember = MembersView.FirstOrDefault(member =>
                string.Equals(member.MemberId, restored.Member.MemberId, StringComparison.OrdinalIgnoreCase));
            HasActiveEditor = true;
            _originalMemberView = restored.Baseline;
            if (restored.CommandId is not null) _newPersonCommandId = restored.CommandId;
        }

        /// <summary>
        /// Field by field, the draft wins only where it differs from its baseline; otherwise the
        /// refreshed value stays. For example, with baseline City "A", draft "B" and refreshed "C"
        /// the result is "B", while an untouched draft "A" yields "C". Display names are copied
        /// together with their ids.
        /// </summary>
        private static void ReapplyLocallyEditedFields(
            MembersPrimaryInformationViewEntity refreshed,
            MembersPrimaryInformationViewEntity draft,
            MembersPrimaryInformationViewEntity baseline)
        {
            if (Changed(draft.FirstName, baseline.FirstName)) refreshed.FirstName = draft.FirstName;
            if (Changed(draft.LastName, baseline.LastName)) refreshed.LastName = draft.LastName;
            if (Changed(draft.EmailAddress, baseline.EmailAddress)) refreshed.EmailAddress = draft.EmailAddress;
            if (Changed(draft.Address1, baseline.Address1)) refreshed.Address1 = draft.Address1;
            if (Changed(draft.Address2, baseline.Address2)) refreshed.Address2 = draft.Address2;
            if (Changed(draft.City, baseline.City)) refreshed.City = draft.City;
            if (Changed(draft.State, baseline.State)) refreshed.State = draft.State;
            if (Changed(draft.Zip, baseline.Zip)) refreshed.Zip = draft.Zip;
            if (Changed(draft.MembershipDefinitionId, baseline.MembershipDefinitionId))
            {
                refreshed.MembershipDefinitionId = draft.MembershipDefinitionId;
                refreshed.MembershipDefinitionName = draft.MembershipDefinitionName;
            }
            if (Changed(draft.DirectoryActivityStatus, baseline.DirectoryActivityStatus)) refreshed.DirectoryActivityStatus = draft.DirectoryActivityStatus;
            if (Changed(draft.HouseholdId, baseline.HouseholdId))
            {
                refreshed.HouseholdId = draft.HouseholdId;
                refreshed.HouseholdName = draft.HouseholdName;
            }
            if (draft.HouseholdRelationship != baseline.HouseholdRelationship) refreshed.HouseholdRelationship = draft.HouseholdRelationship;
            if (draft.DateOfBirth != baseline.DateOfBirth) refreshed.DateOfBirth = draft.DateOfBirth;
            if (draft.HouseholdGivingAccess != baseline.HouseholdGivingAccess) refreshed.HouseholdGivingAccess = draft.HouseholdGivingAccess;
            if (Changed(draft.PhoneNumber, baseline.PhoneNumber)) refreshed.PhoneNumber = draft.PhoneNumber;
            if (Changed(draft.TypeOfPhoneLineId, baseline.TypeOfPhoneLineId))
            {
                refreshed.TypeOfPhoneLineId = draft.TypeOfPhoneLineId;
                refreshed.TypeOfPhone = draft.TypeOfPhone;
            }
            if (Changed(draft.PhoneCarrierId, baseline.PhoneCarrierId))
            {
                refreshed.PhoneCarrierId = draft.PhoneCarrierId;
                refreshed.CellCarrier = draft.CellCarrier;
                refreshed.Domain = draft.Domain;
            }
            if (Changed(draft.SendNotification, baseline.SendNotification)) refreshed.SendNotification = draft.SendNotification;
            if (Changed(draft.IsPrimaryPhone, baseline.IsPrimaryPhone)) refreshed.IsPrimaryPhone = draft.IsPrimaryPhone;
            if (Changed(draft.IsPrimaryEmail, baseline.IsPrimaryEmail)) refreshed.IsPrimaryEmail = draft.IsPrimaryEmail;
            if (Changed(draft.MembershipDefinitionId, baseline.MembershipDefinitionId))
            {
                refreshed.MembershipDefinitionId = draft.MembershipDefinitionId;
                refreshed.MembershipDefinitionName = draft.MembershipDefinitionName;
            }
            if (Changed(draft.HouseholdId, baseline.HouseholdId))
            {
                refreshed.HouseholdId = draft.HouseholdId;
                refreshed.HouseholdName = draft.HouseholdName;
            }
        }

        /// <summary>
        /// Equality uses the type's default comparer, so strings compare ordinally and null differs
        /// from empty.
        /// </summary>
        private static bool Changed<T>(T draft, T baseline) =>
            !EqualityComparer<T>.Default.Equals(draft, baseline);

        /// <summary>
        /// A blank form counts as a draft once any text, definition or household is set; line type,
        /// carrier and notification choices alone do not.
        /// </summary>
        private static bool HasUnsavedDraft(MembersPrimaryInformationViewEntity member) =>
            !string.IsNullOrWhiteSpace(member.FirstName) || !string.IsNullOrWhiteSpace(member.LastName) ||
            !string.IsNullOrWhiteSpace(member.EmailAddress) || !string.IsNullOrWhiteSpace(member.PhoneNumber) ||
            !string.IsNullOrWhiteSpace(member.Address1) || !string.IsNullOrWhiteSpace(member.Address2) ||
            !string.IsNullOrWhiteSpace(member.City) || !string.IsNullOrWhiteSpace(member.State) ||
            !string.IsNullOrWhiteSpace(member.Zip) ||
            !string.IsNullOrWhiteSpace(member.MembershipDefinitionId) || !string.IsNullOrWhiteSpace(member.HouseholdId);

        /// <summary>
        /// Removes the memo for the current organization only when the open editor belongs to it.
        /// </summary>
        private void ForgetCurrentEditorMemo()
        {
            var key = PeopleEditorKey(_currentOrgId);
            if (key is not null && _editorOrganizationId == _currentOrgId)
                _organizationEditors.Remove(key);
        }

        /// <summary>
        /// Keys exist only under licensed access, with a user id and a non-blank organization;
        /// otherwise memos are neither stored nor restored.
        /// </summary>
        private PeopleEditorScope? PeopleEditorKey(string? organizationId)
        {
            var actor = UsesLicensedPeopleIntake ? _authService!.CaptureAccessScope() : null;
            return actor?.UserId is null || string.IsNullOrWhiteSpace(organizationId)
                ? null
                : new PeopleEditorScope(actor.MemberId, actor.UserId, organizationId);
        }

        /// <summary>
        /// Reloads the directory and reopens the saved person, preferring the row whose phone
        /// digits match what was saved and falling back to any row with that id.
        /// </summary>
        private async Task RefreshSavedMemberAsync(string savedMemberId, string phoneDigits)
        {
            await LoadMembersAsync();
            var savedMember = MembersView.FirstOrDefault(row =>
                  string.Equals(row.MemberId, savedMemberId, StringComparison.OrdinalIgnoreCase) &&
                  string.Equals(
                      new string((row.PhoneNumber ?? string.Empty).Where(char.IsDigit).ToArray()),
                      phoneDigits,
                      StringComparison.Ordinal)) ??
                  MembersView.FirstOrDefault(row =>
                      string.Equals(row.MemberId, savedMemberId, StringComparison.OrdinalIgnoreCase));
            if (savedMember != null)
            {
                SelectedDirectoryMember = savedMember;
                MemberView = CopyMemberView(savedMember);
                HasActiveEditor = true;
                IsEditing = false;
            }
        }

        /// <summary>
        /// Runs in the background after a save. It returns without a further status when
        /// synchronization was skipped or failed; otherwise it reconciles the sign-in for
        /// non-licensed saves with an email, or reports plain success.
        /// </summary>
        private async Task CompletePostSaveSynchronizationAsync(
            string savedMemberId,
            string email,
            string? successMessage = null)
        {
            try
            {
                if (!await SyncFirebaseAsync().ConfigureAwait(false))
                {
                    return;
                }

                if (!UsesLicensedPeopleIntake &&
                    !string.IsNullOrWhiteSpace(savedMemberId) &&
                    !string.IsNullOrWhiteSpace(email) &&
                    _firebaseMemberIdentityService is not null)
                {
                    try
                    {
                        var identityResult = await _firebaseMemberIdentityService
                            .ReconcileAsync(savedMemberId, email)
                            .ConfigureAwait(false);

                        // When the reconciliation reports that password setup is needed, a repair
                        // and reset email are requested before reporting.
                        if (identityResult.RequiresPasswordSetup)
                        {
                            identityResult = await _firebaseMemberIdentityService
                                .RepairAndSendPasswordResetAsync(savedMemberId, email)
                                .ConfigureAwait(false);

                            // SetPostSaveStatus moves the update to the main thread, since this
                            // method continues off it.
                            SetPostSaveStatus("Member saved. A sign-in was created and a password-setup email was requested.");
                        }
                        else if (identityResult.EmailChanged)
                        {
                            SetPostSaveStatus("Member saved. Sign-in now uses the new email and keeps the existing password. The user will verify the new address at next login.");
                        }
                        else
                        {
                            SetPostSaveStatus("Member saved and sign-in is ready.");
                        }
                    }
                    catch (Exception identityException)
                    {
                        SetPostSaveStatus($"Member saved, but login synchronization needs administrator attention: {identityException.Message}");
                    }
                    return;
                }

                SetPostSaveStatus(successMessage ?? "Member saved and synchronization completed.");
            }
            catch (Exception syncException)
            {
                SetPostSaveStatus($"Member saved locally, but post-save synchronization needs attention: {DiagnosticPrivacy.Sanitize(syncException.Message)}");
            }
        }

        /// <summary>
        /// Removes the open person from the current organization only; nothing happens for a new
        /// person, and a refusal's message is shown. On success the editor closes, the directory
        /// reloads and synchronization runs.
        /// </summary>
        public async Task RemoveMemberFromCurrentOrganizationAsync()
        {
            if (!CanEdit)
            {
                LoginManagementStatus = "You have read-only access to People. Organization memberships cannot be changed.";
                OperationStatus.ShowWarning(LoginManagementStatus);
                return;
            }
            using var mutationScope = SyncMutationContext.Begin("MemberView", null);
            if (string.IsNullOrWhiteSpace(MemberView.MemberId))
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(_currentOrgId))
            {
                LoginManagementStatus = "Select an organization before removing a membership.";
                return;
            }
            bool removed;
            try
            {
                removed = await _members.RemoveMemberFromOrganizationAsync(_currentOrgId, MemberView.MemberId);
            }
            catch (InvalidOperationException error)
            {
                LoginManagementStatus = error.Message;
                return;
            }
            if (removed)
            {
                SelectedDirectoryMember = null;
                MemberView = new MembersPrimaryInformationViewEntity();
                HasActiveEditor = false;
                IsEditing = false;
                await LoadMembersAsync();
                await SyncFirebaseAsync();
            }
        }

        /// <summary>
        /// Retires the open person across all organizations after confirming the current password.
        /// On success the status includes the backup path when one is given, the editor closes, the
        /// directory reloads and synchronization runs.
        /// </summary>
        public async Task RetireMemberGloballyAsync(string currentPassword)
        {
            if (!CanRetireMemberGlobally)
            {
                LoginManagementStatus = "Application administrator access is required to retire a person globally. Organization administrators can remove the person from their organization instead.";
                OperationStatus.ShowWarning(LoginManagementStatus);
                return;
            }
            // The member and contact rows carry no organization; their deletes are sent under the
            // current one, where the save path wrote them.
            using var mutationScope = SyncMutationContext.Begin("MemberView", _currentOrgId);
            if (string.IsNullOrWhiteSpace(MemberView.MemberId))
            {
                return;
            }
            if (_memberRetirementService is null)
            {
                LoginManagementStatus = "Global member retirement is unavailable in this build.";
                return;
            }

            try
            {
                var result = await _memberRetirementService.RetireAsync(MemberView.MemberId, currentPassword);
                LoginManagementStatus = result.Success && !string.IsNullOrWhiteSpace(result.BackupPath)
                    ? $"{result.Message} Verified backup: {result.BackupPath}"
                    : result.Message;
                if (!result.Success) return;

                SelectedDirectoryMember = null;
                MemberView = new MembersPrimaryInformationViewEntity();
                HasActiveEditor = false;
                IsEditing = false;
                await LoadMembersAsync();
                await SyncFirebaseAsync();
            }
            catch (Exception error) when (error is InvalidOperationException or UnauthorizedAccessException)
            {
                LoginManagementStatus = error.Message;
            }
        }

        /// <summary>
        /// Starts a blank new person and clears the pending household name.
        /// </summary>
        [RelayCommand]
        private void SetMemberUsers(object member)
        {
            StartNewPerson();
            NewHouseholdName = string.Empty;
        }

        /// <summary>
        /// Case-insensitive substring search over names, address, email, phone, line type, carrier
        /// and household; for example "smi" matches LastName "Smith". Both branches end by sorting.
        /// </summary>
        private void ApplyFilter()
        {
            if (string.IsNullOrWhiteSpace(SearchQuery))
            {
                FilteredMembersView = new ObservableCollection<MembersPrimaryInformationViewEntity>(MembersView);
                ApplySort();
                return;
            }

            var lower = SearchQuery.ToLowerInvariant();
            var filtered = MembersView.Where(member =>
                (!string.IsNullOrEmpty(member.FirstName) && member.FirstName.ToLowerInvariant().Contains(lower)) ||
                (!string.IsNullOrEmpty(member.LastName) && member.LastName.ToLowerInvariant().Contains(lower)) ||
                (!string.IsNullOrEmpty(member.FullAddress) && member.FullAddress.ToLowerInvariant().Contains(lower)) ||
                (!string.IsNullOrEmpty(member.EmailAddress) && member.EmailAddress.ToLowerInvariant().Contains(lower)) ||
                (!string.IsNullOrEmpty(member.PhoneNumber) && member.PhoneNumber.ToLowerInvariant().Contains(lower)) ||
                (!string.IsNullOrEmpty(member.TypeOfPhone) && member.TypeOfPhone.ToLowerInvariant().Contains(lower)) ||
                (!string.IsNullOrEmpty(member.CellCarrier) && member.CellCarrier.ToLowerInvariant().Contains(lower)) ||
                (!string.IsNullOrEmpty(member.HouseholdName) && member.HouseholdName.ToLowerInvariant().Contains(lower))
            );
            
            FilteredMembersView = new ObservableCollection<MembersPrimaryInformationViewEntity>(filtered);
            ApplySort();
        }

        private void ApplySort()
        {
            if (string.IsNullOrWhiteSpace(_currentSortColumn)) return;

            // Unknown column names sort by MemberId.
            Func<MembersPrimaryInformationViewEntity, object> keySelector = _currentSortColumn switch
            {
                nameof(MembersPrimaryInformationViewEntity.LastName) => m => m.LastName,
                nameof(MembersPrimaryInformationViewEntity.FirstName) => m => m.FirstName,
                nameof(MembersPrimaryInformationViewEntity.EmailAddress) => m => m.EmailAddress,
                nameof(MembersPrimaryInformationViewEntity.PhoneNumber) => m => m.PhoneNumber,
                nameof(MembersPrimaryInformationViewEntity.TypeOfPhone) => m => m.TypeOfPhone,
                nameof(MembersPrimaryInformationViewEntity.CellCarrier) => m => m.CellCarrier,
                nameof(MembersPrimaryInformationViewEntity.HouseholdName) => m => m.HouseholdName,
                nameof(MembersPrimaryInformationViewEntity.FullAddress) => m => m.FullAddress,
                nameof(MembersPrimaryInformationViewEntity.Address1) => m => m.Address1,
                nameof(MembersPrimaryInformationViewEntity.Address2) => m => m.Address2,
                nameof(MembersPrimaryInformationViewEntity.City) => m => m.City,
                nameof(MembersPrimaryInformationViewEntity.State) => m => m.State,
                nameof(MembersPrimaryInformationViewEntity.Zip) => m => m.Zip,
                nameof(MembersPrimaryInformationViewEntity.MembershipDefinitionName) => m => m.MembershipDefinitionName,
                nameof(MembersPrimaryInformationViewEntity.SendNotification) => m => m.SendNotification,
                _ => m => m.MemberId
            };

            // LINQ ordering is stable, so rows with equal keys keep their filtered order.
            var sortedList = _currentSortAscending
                ? FilteredMembersView.OrderBy(keySelector).ToList()
                : FilteredMembersView.OrderByDescending(keySelector).ToList();

            FilteredMembersView = new ObservableCollection<MembersPrimaryInformationViewEntity>(sortedList);
        }

        /// <summary>
        /// Sorting the same column again flips its direction; a new column starts ascending.
        /// </summary>
        [RelayCommand]
        public void Sort(string column)
        {
            if (string.IsNullOrWhiteSpace(column)) return;

            if (_currentSortColumn == column)
            {
                _currentSortAscending = !_currentSortAscending;
            }
            else
            {
                _currentSortColumn = column;
                _currentSortAscending = true;
            }
            ApplySort();
        }

        /// <summary>
        /// The active sort column's label gets an arrow showing the direction.
        /// </summary>
        public string GetSortHeaderText(MemberListColumnOption column)
        {
            if (!string.Equals(_currentSortColumn, column.PropertyName, StringComparison.Ordinal))
                return column.Label;
            return column.Label + (_currentSortAscending ? " ↑" : " ↓");
        }

        /// <summary>
        /// Saves the open editor for the previous organization when it belongs to that context,
        /// switches organization, makes running loads and intakes stale, resets intake state and
        /// queues a reload. Under licensed access the screen is cleared at once so the previous
        /// organization's people stop showing.
        /// </summary>
        public void Receive(SelectedOrganizationChangedMessage message)
        {
            if (string.IsNullOrWhiteSpace(message.OrganizationId)) return;
            var previousEditorKey = PeopleEditorKey(_currentOrgId);
            var captured = previousEditorKey is null ||
                _editorActor is null || _editorActor.MemberId != previousEditorKey.MemberId ||
                _editorActor.UserId != previousEditorKey.UserId || _editorOrganizationId != previousEditorKey.OrganizationId
                ? null
                : CaptureEditorState();
            // Existing keys are always updated; new keys are added only below 250 entries.
            if (previousEditorKey is not null && captured is not null && (_organizationEditors.Count < 250 || _organizationEditors.ContainsKey(previousEditorKey)))
                _organizationEditors[previousEditorKey] = new ScopedPeopleEditor(captured, HasActiveEditor, IsEditing);
            _currentOrgId = message.OrganizationId;
            Interlocked.Increment(ref _memberLoadGeneration);
            Interlocked.Increment(ref _peopleIntakeGeneration);
            HasPendingPeopleIntake = false;
            PeopleIntakeRecoveryText = string.Empty;
            IsPeopleIntakeBusy = false;
            if (UsesLicensedPeopleIntake)
            {
                IsBusy = true;
                MembersView.Clear();
                FilteredMembersView.Clear();
                SelectedDirectoryMember = null;
                MemberView = new MembersPrimaryInformationViewEntity();
                HasActiveEditor = false;
                IsEditing = false;
            }
            _organizationLoads.Run(
                message.OrganizationId,
                async (organizationId, _) =>
                {
                    // The runner may start this after another change, so it loads only if the
                    // organization is still current.
                    if (_currentOrgId != organizationId) return;
                    await LoadMembersAsync();
                },
                OperationStatus,
                "loading people after an organization change",
                "People could not be loaded for the selected organization.");
        }

        /// <summary>
        /// Without an auth service every permission is granted except inviting existing members.
        /// </summary>
        private async Task RefreshAccessAsync()
        {
            if (_authService is null)
            {
                CanEdit = true;
                CanInviteExistingMember = false;
                CanManageHouseholdPrivacy = true;
                CanRetireMemberGlobally = true;
                return;
            }

            var memberAccess = await _authService
                .GetViewAccessLevelForCurrentUserAsync("MemberView", _currentOrgId);
            // Edit or higher on MemberView allows editing; Edit on organization access allows
            // invitations and privacy details.
            CanEdit = memberAccess >= ViewAccessLevel.Edit;

            var organizationAccess = await _authService
                .GetViewAccessLevelForCurrentUserAsync("OrganizationAccessView", _currentOrgId);
            CanInviteExistingMember = organizationAccess >= ViewAccessLevel.Edit;
            CanManageHouseholdPrivacy = CanInviteExistingMember;
            CanRetireMemberGlobally = await _authService.IsCurrentUserApplicationAdministratorAsync();
        }

        /// <summary>
        /// Ignores local echoes, other organizations, unrelated tables and changes arriving while a
        /// save runs. Otherwise it refreshes on the main thread, keeping the editor, unless a load
        /// is already busy.
        /// </summary>
        public void Receive(RemoteDataChangedMessage message)
        {
            if (message.IsLocalEchoOnly ||
                !string.Equals(_currentOrgId, message.OrganizationId, StringComparison.OrdinalIgnoreCase) ||
                !message.TableNames.Any(IsMemberDirectoryTable) ||
                SaveMemberCommand.IsRunning)
            {
                return;
            }

            MainThread.BeginInvokeOnMainThread(async () =>
            {
                if (IsBusy) return;
                try
                {
                    await RefreshMembersPreservingEditorAsync();
                }
                catch (Exception ex)
                {
                    _organizationLoads.ReportFailure(
                        ex,
                        OperationStatus,
                        "refreshing people after remote changes",
                        "People could not be refreshed after remote changes.");
                }
            });
        }

        /// <summary>
        /// Tables whose changes affect the directory or its lookup lists.
        /// </summary>
        private static bool IsMemberDirectoryTable(string tableName) => tableName switch
        {
            nameof(CharitySyncDbContext.Members) or
            nameof(CharitySyncDbContext.PhoneNumbers) or
            nameof(CharitySyncDbContext.EmailAddresses) or
            "OrganizationMemberships" or
            "MembershipDefinitions" or
            "Households" or
            nameof(CharitySyncDbContext.PhoneCarriers) or
            nameof(CharitySyncDbContext.Organizations) or
            nameof(CharitySyncDbContext.TypesOfPhoneLines) => true,
            _ => false
        };

        /// <summary>
        /// Returns true only when the incremental sync service ran without error; with no such
        /// service it returns false, and a failure sets a status and returns false.
        /// </summary>
        private async Task<bool> SyncFirebaseAsync()
        {
            if (_incrementalSyncService is null && _firebaseSyncService is null) return false;
            if (_incrementalSyncService is null) return false;
            try
            {
                await _incrementalSyncService.SynchronizeActiveOrganizationAsync().ConfigureAwait(false);
                return true;
            }
            catch (Exception syncException)
            {
                var syncDetail = DiagnosticPrivacy.Sanitize(syncException.GetBaseException().Message);
                SetPostSaveStatus($"Changes were saved on this device, but account synchronization needs attention: {syncDetail}");
                return false;
            }
        }

        /// <summary>
        /// Administrative detail is shown only to users who may manage household privacy; others
        /// see a plain "Changes saved.".
        /// </summary>
        internal string FormatPostSaveStatus(string administrativeMessage) =>
            CanManageHouseholdPrivacy ? administrativeMessage : "Changes saved.";

        private void SetPostSaveStatus(string administrativeMessage) =>
            SetLoginManagementStatus(FormatPostSaveStatus(administrativeMessage));

        /// <summary>
        /// The status changes bound properties, so it is set directly on the main thread or posted
        /// there from background continuations.
        /// </summary>
        private void SetLoginManagementStatus(string message)
        {
            if (MainThread.IsMainThread)
            {
                LoginManagementStatus = message;
                return;
            }

            MainThread.BeginInvokeOnMainThread(() =>
            {
                LoginManagementStatus = message;
            });
        }

        /// <summary>
        /// Normalized turns null or blank into "", while NullableTrimmed below turns them into
        /// null; "  Ann " becomes "Ann" in both.
        /// </summary>
        internal static string Normalized(string? value) =>
            (value ?? string.Empty).Trim();

        internal static string? NullableTrimmed(string? value) =>
            string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// <summary>
        /// Field-by-field copy, so later assignments on the copy leave the source row untouched.
        /// </summary>
        private static MembersPrimaryInformationViewEntity CopyMemberView(
            MembersPrimaryInformationViewEntity source)
        {
            return new MembersPrimaryInformationViewEntity
            {
                MemberId = source.MemberId,
                FirstName = source.FirstName,
                LastName = source.LastName,
                PhoneNumber = source.PhoneNumber,
                Address1 = source.Address1,
                Address2 = source.Address2,
                City = source.City,
                State = source.State,
                Zip = source.Zip,
                FullAddress = source.FullAddress,
                PhoneNumberId = source.PhoneNumberId,
                NotificationType = source.NotificationType,
                IsPrimaryPhone = source.IsPrimaryPhone,
                PhoneCarrierId = source.PhoneCarrierId,
                TypeOfPhoneLineId = source.TypeOfPhoneLineId,
                SendNotification = source.SendNotification,
                TypeOfPhone = source.TypeOfPhone,
                IsLandLine = source.IsLandLine,
                CellCarrier = source.CellCarrier,
                Domain = source.Domain,
                EmailAddressId = source.EmailAddressId,
                EmailAddress = source.EmailAddress,
                IsPrimaryEmail = source.IsPrimaryEmail,
                MembershipDefinitionId = source.MembershipDefinitionId,
                MembershipDefinitionName = source.MembershipDefinitionName,
                HouseholdId = source.HouseholdId,
                HouseholdName = source.HouseholdName,
                HouseholdRelationship = source.HouseholdRelationship,
                DateOfBirth = source.DateOfBirth,
                HouseholdGivingAccess = source.HouseholdGivingAccess,
                CanCheckInHouseholdMembers = source.CanCheckInHouseholdMembers,
                DirectoryActivityStatus = source.DirectoryActivityStatus
            };
        }

        /// <summary>
        /// Puts the status, relationship, giving access and date-of-birth pickers back to their
        /// defaults.
        /// </summary>
        private void ResetHouseholdPrivacyEditor()
        {
            SelectedDirectoryActivityStatus = "Active";
            SelectedHouseholdRelationship = HouseholdRelationshipChoices[0];
            SelectedHouseholdGivingAccess = HouseholdGivingAccessChoices[0];
            HasHouseholdDateOfBirth = false;
            HouseholdDateOfBirth = DateTime.Today;
        }

        /// <summary>
        /// A draft paired with the baseline it was edited from and its intake command id.
        /// </summary>
        private sealed record MemberEditorState(
            MembersPrimaryInformationViewEntity Draft,
            MembersPrimaryInformationViewEntity Baseline,
            string? CommandId = null);

        /// <summary>
        /// The result of PrepareEditorState, ready for SelectRestoredEditor.
        /// </summary>
        private sealed record RestoredEditorState(
            MembersPrimaryInformationViewEntity Member,
            MembersPrimaryInformationViewEntity Baseline,
            string? CommandId = null);

        /// <summary>
        /// Memo key; records compare by value, so equal member, user and organization find the same
        /// entry.
        /// </summary>
        private sealed record PeopleEditorScope(string MemberId, string UserId, string OrganizationId);
        /// <summary>
        /// A remembered editor with its open and editing flags.
        /// </summary>
        private sealed record ScopedPeopleEditor(MemberEditorState Editor, bool HasActiveEditor, bool IsEditing);
    }
}
