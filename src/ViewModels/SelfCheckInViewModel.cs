/*
 * Drives a self check-in screen: it holds an organization and a check-in code, resolves the code
 * through the check-in service into candidate meetings and household members, then submits
 * attendance for the chosen people. SetOrganization resets all resolution state, while
 * ApplyCheckInLink pins the organization so later SetOrganization calls keep it. CheckInAsync
 * works in two passes: it first resolves when needed and may stop so the user can choose, and a
 * later call with the same code skips resolution and submits. The household-derived display
 * properties are computed, so they are raised by hand after each list change.
 */
using System.Collections.ObjectModel;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CharitySync.ViewModels
{
    public sealed partial class HouseholdCheckInMember : ObservableObject
    {
        /// <summary>
        /// Bound to the selection toggle; CheckInAsync reads it to build the list of member ids it
        /// submits.
        /// </summary>
        [ObservableProperty]
        private bool isSelected;

        public HouseholdCheckInMember(string memberId, string displayName, bool isSelected)
        {
            MemberId = memberId;
            DisplayName = displayName;
            // Sets the backing field directly, so constructing a member raises no change
            // notification.
            this.isSelected = isSelected;
        }

        public string MemberId { get; }

        public string DisplayName { get; }
    }

    public partial class SelfCheckInViewModel : ObservableObject
    {
        private readonly IAttendanceCheckInService _checkInService;
        private string _organizationId;
        /// <summary>
        /// Set only by ApplyCheckInLink with a non-blank id, and never cleared here, so once set it
        /// overrides every later SetOrganization argument.
        /// </summary>
        private string _linkOrganizationId;
        /// <summary>
        /// The code that produced the current meeting and household lists; CheckInAsync re-resolves
        /// when CheckInCode differs from it, ignoring case.
        /// </summary>
        private string _resolvedCode;
        private string? _resolvedMeetingId;
        /// <summary>
        /// Starts true so the first CheckInAsync always resolves before submitting.
        /// </summary>
        private bool _resolutionPending = true;

        [ObservableProperty]
        private string organizationName;

        [ObservableProperty]
        private string checkInCode;

        [ObservableProperty]
        private string statusMessage;

        [ObservableProperty]
        private bool isBusy;

        [ObservableProperty]
        private bool isComplete;

        [ObservableProperty]
        private ObservableCollection<AttendanceMeetingChoice> meetingChoices;

        [ObservableProperty]
        private AttendanceMeetingChoice? selectedMeetingChoice;

        [ObservableProperty]
        private ObservableCollection<HouseholdCheckInMember> householdMembers;

        [ObservableProperty]
        private bool requiresMeetingSelection;

        public SelfCheckInViewModel(IAttendanceCheckInService checkInService)
        {
            _checkInService = checkInService;
            _organizationId = string.Empty;
            _linkOrganizationId = string.Empty;
            _resolvedCode = string.Empty;
            organizationName = string.Empty;
            checkInCode = string.Empty;
            statusMessage = string.Empty;
            meetingChoices = new ObservableCollection<AttendanceMeetingChoice>();
            householdMembers = new ObservableCollection<HouseholdCheckInMember>();
        }

        public bool HasHouseholdChoices => HouseholdMembers.Count > 1;

        public bool HasResolvedHousehold => HouseholdMembers.Count > 0;

        public string HouseholdEligibilityMessage =>
            HasHouseholdChoices
                ? "Select yourself and any approved members assigned to the same household."
                : "No additional household members are assigned to your household in this organization. An organization administrator can assign them on People > Members.";

        public string CheckInButtonText => HasHouseholdChoices ? "Check in selected people" : "Confirm I am here";

        public void SetOrganization(string organizationId, string organizationName)
        {
            // Example: after a link with "org-a", SetOrganization("org-b", ...) still keeps
            // "org-a" as the organization id.
            _organizationId = string.IsNullOrWhiteSpace(_linkOrganizationId)
                ? organizationId?.Trim() ?? string.Empty
                : _linkOrganizationId;
            OrganizationName = organizationName?.Trim() ?? string.Empty;
            StatusMessage = string.Empty;
            IsComplete = false;
            RequiresMeetingSelection = false;
            MeetingChoices.Clear();
            HouseholdMembers.Clear();
            NotifyHouseholdStateChanged();
            _resolvedCode = string.Empty;
            _resolvedMeetingId = null;
            // Forces a fresh resolution on the next check-in even if the code text is unchanged.
            _resolutionPending = true;
            SelectedMeetingChoice = null;
        }

        public void ApplyCheckInLink(string organizationId, string code)
        {
            if (!string.IsNullOrWhiteSpace(organizationId))
            {
                _linkOrganizationId = organizationId.Trim();
                _organizationId = _linkOrganizationId;
            }

            // Changing the code does not touch the resolution cache; CheckInAsync detects the
            // change by comparing with _resolvedCode.
            CheckInCode = code?.Trim() ?? string.Empty;
        }

        [RelayCommand]
        private async Task CheckInAsync()
        {
            // Prevents a second tap from starting an overlapping resolve or submit while one is
            // awaiting.
            if (IsBusy)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(_organizationId))
            {
                StatusMessage = "Select an organization before checking in.";
                return;
            }

            try
            {
                IsBusy = true;
                IsComplete = false;

                // Trace: the first tap resolves; if a meeting choice is required or more than one
                // household member exists, it returns for user input, and the second tap skips
                // this block and submits. With a single member and no choice required, the same
                // call falls through and submits at once.
                if (_resolutionPending || !string.Equals(_resolvedCode, CheckInCode, StringComparison.OrdinalIgnoreCase))
                {
                    StatusMessage = "Finding the intended meeting...";
                    var resolution = await _checkInService.ResolveAsync(
                        _organizationId,
                        CheckInCode);
                    ReplaceMeetingChoices(resolution.Meetings);
                    ReplaceHouseholdMembers(resolution.HouseholdMembers);
                    RequiresMeetingSelection = resolution.SelectionRequired;
                    _resolvedCode = CheckInCode;
                    _resolvedMeetingId = resolution.MeetingId;
                    // Cleared only after the service call succeeds; if ResolveAsync throws, the
                    // next attempt resolves again.
                    _resolutionPending = false;

                    if (resolution.SelectionRequired || HasHouseholdChoices)
                    {
                        StatusMessage = resolution.SelectionRequired
                            ? "This check-in is outside the automatic time window. Choose the intended meeting and who is here, then confirm attendance."
                            : "Choose who is here from your household, then confirm attendance.";
                        return;
                    }
                }

                // An explicit user choice wins over the meeting the service resolved
                // automatically.
                var meetingId = SelectedMeetingChoice?.MeetingId ?? _resolvedMeetingId;
                if (string.IsNullOrWhiteSpace(meetingId))
                {
                    StatusMessage = "Choose the intended meeting before checking in.";
                    return;
                }

                var selectedMemberIds = HouseholdMembers
                    .Where(item => item.IsSelected)
                    .Select(item => item.MemberId)
                    .ToArray();

                StatusMessage = "Confirming attendance...";
                var receipt = await _checkInService.CheckInAsync(
                    _organizationId,
                    CheckInCode,
                    meetingId,
                    selectedMemberIds);
                IsComplete = true;
                // Emptying the code makes the next attempt differ from _resolvedCode, so a new
                // code triggers a fresh resolution.
                CheckInCode = string.Empty;
                StatusMessage = receipt.AlreadyCheckedIn
                    ? $"Everyone selected was already checked in for {receipt.GroupName} on {receipt.MeetingDate:g}."
                    : $"{receipt.CheckedInCount} household member(s) checked in for {receipt.GroupName} on {receipt.MeetingDate:g}.";
            }
            catch (Exception exception)
            {
                // Every failure, from either service call, is shown as the status text; state
                // already cached by a successful resolve is kept for the retry.
                StatusMessage = exception.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void ReplaceMeetingChoices(IEnumerable<AttendanceMeetingChoice> choices)
        {
            // Remembers the current choice by id; if the new list lacks that id, the selection
            // becomes null.
            var selectedId = SelectedMeetingChoice?.MeetingId;
            MeetingChoices.Clear();
            foreach (var choice in choices)
            {
                MeetingChoices.Add(choice);
            }

            SelectedMeetingChoice = MeetingChoices.FirstOrDefault(item => item.MeetingId == selectedId);
            // A lone meeting is picked automatically unless the user must choose.
            if (!RequiresMeetingSelection && MeetingChoices.Count == 1)
            {
                SelectedMeetingChoice = MeetingChoices[0];
            }
        }

        private void ReplaceHouseholdMembers(IEnumerable<AttendanceHouseholdMember> members)
        {
            // Ordinal set of ids already ticked, so selections survive a re-resolution; the user's
            // own entry (IsSelf) is always selected.
            var selectedMemberIds = HouseholdMembers
                .Where(item => item.IsSelected)
                .Select(item => item.MemberId)
                .ToHashSet(StringComparer.Ordinal);

            HouseholdMembers.Clear();
            foreach (var member in members)
            {
                HouseholdMembers.Add(
                    new HouseholdCheckInMember(
                        member.MemberId,
                        member.DisplayName,
                        member.IsSelf || selectedMemberIds.Contains(member.MemberId)));
            }

            NotifyHouseholdStateChanged();
        }

        /// <summary>
        /// All four properties are computed from HouseholdMembers and have no backing fields, so
        /// bindings update only when these events are raised after the list changes.
        /// </summary>
        private void NotifyHouseholdStateChanged()
        {
            OnPropertyChanged(nameof(HasHouseholdChoices));
            OnPropertyChanged(nameof(HasResolvedHousehold));
            OnPropertyChanged(nameof(HouseholdEligibilityMessage));
            OnPropertyChanged(nameof(CheckInButtonText));
        }
    }
}
