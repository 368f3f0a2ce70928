/*
 * Runs a messaging page that sends one typed message to chosen recipients of the current
 * organization, either by email or by text message, where non-cell numbers get a call instead. An
 * organization change arrives through the messenger, or from the shell at construction, and is
 * handed to LatestOrganizationTaskRunner. The runner's callback sets _currentOrgId and then
 * reloads sending numbers, groups and recipient lists. RefreshRecipientsAsync picks the recipient
 * source from the override flag, the selected group and the organization. SendMessage checks edit
 * access, validates fields in a fixed order, then sends to each selected eligible recipient one at
 * a time, logs every attempt and reports totals through OperationStatus.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.ObjectModel;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Messages;
using CharitySync.Services;
using System.Linq;

namespace CharitySync.ViewModels
{
    public partial class MessagingViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
    {
        /// <summary>
        /// Organization scope for every load and send. It is set in the constructor and again in
        /// the Receive callback. Null or whitespace means loads are unfiltered, and SendMessage
        /// refuses to send.
        /// </summary>
        private string _currentOrgId;

        private readonly DatabaseContext _context;
        private readonly IMessageLogService _messageLog;
        private readonly INotificationGateway _notificationGateway;
        /// <summary>
        /// Runs organization-change loads and also reports failures from organization detection and
        /// from message logging. A new runner is created when none is injected.
        /// </summary>
        private readonly LatestOrganizationTaskRunner _organizationLoads;
        /// <summary>
        /// Shared status surface: load failures from Receive, access refusals and send results are
        /// all reported through it.
        /// </summary>
        public OperationStatus OperationStatus { get; } = new();

        [ObservableProperty] public partial ObservableCollection<GroupPhoneNumberEntity> GroupPhoneNumbers { get; set; } = new();
        [ObservableProperty] public partial GroupPhoneNumberEntity SelectedGroupPhoneNumber { get; set; }
        [ObservableProperty] public partial ObservableCollection<GroupEntity> Groups { get; set; } = new();
        [ObservableProperty] public partial GroupEntity SelectedGroup { get; set; }
        [ObservableProperty]
        public partial bool IsEmailChannel { get; set; }
        [ObservableProperty]
        public partial bool IsTextChannel { get; set; } = true;
        [ObservableProperty] public partial string EmailSubject { get; set; } = string.Empty;

        [ObservableProperty] public partial bool IsBusy { get; set; }
        [ObservableProperty] public partial string BusyText { get; set; } = "Processing...";
        [ObservableProperty] public partial string SendStatus { get; set; } = string.Empty;
        public PageAccessState Access { get; }

        /// <summary>
        /// This is a plain property with no change notification. It is kept in step with
        /// SelectedGroupPhoneNumber by the load logic and UpdateFromPhoneNumber, and SendMessage
        /// uses it as the sender for texts and calls.
        /// </summary>
        public string FromPhoneNumber { get; set; }
        [ObservableProperty]
        public partial string FromPhoneError { get; set; } = string.Empty;
        [ObservableProperty]
        public partial string EmailSubjectError { get; set; } = string.Empty;
        [ObservableProperty]
        public partial string MessageError { get; set; } = string.Empty;
        [ObservableProperty]
        public partial string RecipientsError { get; set; } = string.Empty;

        /// <summary>
        /// These computed texts are not generated properties, so OnIsEmailChannelChanged raises
        /// their change notifications by hand.
        /// </summary>
        public string SendActionText => IsEmailChannel ? "Send Email" : "Send Text Message";
        public string MessagePlaceholder => IsEmailChannel ? "Enter email message" : "Enter text message";

        public MessagingViewModel(DatabaseContext context, IMessageLogService messageLog, INotificationGateway notificationGateway, Services.AuthService authService = null, LatestOrganizationTaskRunner organizationLoads = null)
        {
            _context = context;
            _messageLog = messageLog;
            _notificationGateway = notificationGateway;
            _organizationLoads = organizationLoads ?? new LatestOrganizationTaskRunner();
            Access = new PageAccessState(authService, "MessagingView", "Messaging");
            // The messenger holds only a weak reference, so this registration alone does not keep
            // the view model alive. Registering before reading the shell means later organization
            // changes also reach Receive.
            WeakReferenceMessenger.Default.Register<SelectedOrganizationChangedMessage>(this);
            try
            {
                // If the current page is not an AppShell, or no organization is selected, nothing
                // loads until a SelectedOrganizationChangedMessage arrives.
                var shell = AppPage.Current as AppShell;
                if (shell?.SelectedOrganization != null)
                {
                    _currentOrgId = shell.SelectedOrganization.OrganizationId;
                    // Calling Receive directly sends the initial load through the same runner path
                    // that messenger notifications use.
                    Receive(new SelectedOrganizationChangedMessage(_currentOrgId));
                }
            }
            catch (Exception exception)
            {
                // Detection errors are caught and reported so the constructor still completes. No
                // OperationStatus is passed with the report.
                _organizationLoads.ReportFailure(
                    exception,
                    null,
                    "detecting the selected organization for messaging",
                    "The selected organization could not be detected.");
            }
        }

        // LISTS OF DISTINCT PHONE NUMBERS AND EMAIL ADDRESSES FOR RECIPIENT LIST
        public List<DistinctPhoneNumbersEntity> ToPhoneNumbers { get; set; } = new List<DistinctPhoneNumbersEntity>();
        /// <summary>
        /// Both recipient lists are replaced as a whole by RefreshRecipientsAsync, which raises
        /// their notifications itself. SendMessage reads the IsSelected flags the user sets on
        /// these entries, so a refresh discards any earlier selections.
        /// </summary>
        public List<DistinctEmailAddressesEntity> ToEmailAddresses { get; set; } = new List<DistinctEmailAddressesEntity>();
        [ObservableProperty] public partial string MessageVal { get; set; } = string.Empty;
        /// <summary>
        /// Alias for MessageVal, so writes go through the generated setter and raise MessageVal's
        /// change notification.
        /// </summary>
        public string MessageText { get => MessageVal; set => MessageVal = value; }
        /// <summary>
        /// Read only inside RefreshRecipientsAsync, so changing it affects recipients from the next
        /// refresh onward. When true, recipients come from the whole organization and the selected
        /// group is ignored.
        /// </summary>
        [ObservableProperty] public partial bool UseOrganizationOverride { get; set; } = false;

        /// <summary>
        /// Generated hook that keeps IsTextChannel the opposite of IsEmailChannel, so one channel
        /// is active after each switch. Field errors are cleared because they may refer to the
        /// other channel's fields.
        /// </summary>
        partial void OnIsEmailChannelChanged(bool value)
        {
            IsTextChannel = !value;
            ClearValidationErrors();
            OnPropertyChanged(nameof(SendActionText));
            OnPropertyChanged(nameof(MessagePlaceholder));
        }

        [RelayCommand]
        private void ShowTextChannel() => IsEmailChannel = false;

        [RelayCommand]
        private void ShowEmailChannel() => IsEmailChannel = true;

        // DATA FETCH HELPER METHODS
        public async Task LoadGroupPhoneNumbersAsync()
        {
            await Access.RefreshAsync(_currentOrgId);
            // The same collection instances are cleared and refilled rather than replaced, so
            // bound views see the Clear and each Add.
            GroupPhoneNumbers.Clear();
            Groups.Clear();

            // ExecuteAsync does not rethrow, so if a query fails the lists stay partly filled and
            // the code after this call still runs.
            await ExecuteAsync(async () =>
            {
                // The two branches differ only in the data source: organization-filtered queries
                // here, unfiltered queries below.
                if (!string.IsNullOrWhiteSpace(_currentOrgId))
                {
                    // Load org-filtered data
                    var orgPhoneNumbers = await _context.GetGroupPhoneNumbersForOrganizationAsync(_currentOrgId);
                    foreach (var item in orgPhoneNumbers)
                        GroupPhoneNumbers.Add(item);

                    // Auto-select the sending phone number when exactly one exists.
                    if (GroupPhoneNumbers.Count == 1)
                    {
                        // A sending number is chosen automatically only when there is exactly one.
                        // With zero or two or more, the selection is cleared and the user must
                        // pick.
                        SelectedGroupPhoneNumber = GroupPhoneNumbers[0];
                        FromPhoneNumber = SelectedGroupPhoneNumber?.GroupPhoneNumber;
                    }
                    else
                    {
                        SelectedGroupPhoneNumber = null;
                        FromPhoneNumber = null;
                    }

                    var orgGroups = await _context.GetGroupsForOrganizationAsync_Filtered(_currentOrgId);
                    foreach (var item in orgGroups)
                        Groups.Add(item);

                    // The group marked IsDefaultForMessaging wins, otherwise the first group is
                    // used. With no groups, SelectedGroup becomes null and recipients fall back to
                    // organization or all.
                    SelectedGroup = Groups.FirstOrDefault(group => group.IsDefaultForMessaging) ?? Groups.FirstOrDefault();
                }
                else
                {
                    // Load all data (no org filter)
                    var allPhoneNumbers = await _context.GetGroupPhoneNumbersAsync();
                    foreach (var item in allPhoneNumbers)
                        GroupPhoneNumbers.Add(item);

                    // Auto-select the sending phone number when exactly one exists.
                    if (GroupPhoneNumbers.Count == 1)
                    {
                        SelectedGroupPhoneNumber = GroupPhoneNumbers[0];
                        FromPhoneNumber = SelectedGroupPhoneNumber?.GroupPhoneNumber;
                    }
                    else
                    {
                        SelectedGroupPhoneNumber = null;
                        FromPhoneNumber = null;
                    }

                    var allGroups = await _context.GetGroupsAsync();
                    foreach (var item in allGroups)
                        Groups.Add(item);

                    SelectedGroup = Groups.FirstOrDefault(group => group.IsDefaultForMessaging) ?? Groups.FirstOrDefault();
                }

                await RefreshRecipientsAsync();
            }, "Fetching PhoneNumbers...");

            // This repeats the selection and refresh outside ExecuteAsync, so it also runs after a
            // failed load. Any exception from this RefreshRecipientsAsync reaches the caller,
            // unlike the one inside.
            if (GroupPhoneNumbers.Count == 1)
            {
                SelectedGroupPhoneNumber = GroupPhoneNumbers[0];
                FromPhoneNumber = SelectedGroupPhoneNumber.GroupPhoneNumber;
            }
            else
            {
                SelectedGroupPhoneNumber = null;
                FromPhoneNumber = null;
            }

            SelectedGroup = Groups.FirstOrDefault(group => group.IsDefaultForMessaging) ?? Groups.FirstOrDefault();

            await RefreshRecipientsAsync();
        }
        /// <summary>
        /// Any argument that is not a GroupPhoneNumberEntity, null included, clears both the
        /// selection and FromPhoneNumber.
        /// </summary>
        [RelayCommand]
        public void UpdateFromPhoneNumber(object selectedItem)
        {
            if (selectedItem is GroupPhoneNumberEntity selectedPhoneNumber)
            {
                SelectedGroupPhoneNumber = selectedPhoneNumber;
                FromPhoneNumber = selectedPhoneNumber.GroupPhoneNumber;
            }
            else
            {
                SelectedGroupPhoneNumber = null;
                FromPhoneNumber = null;
            }
        }
        /// <summary>
        /// The group drives which recipients are listed, so the lists are reloaded after every
        /// group change, even to null.
        /// </summary>
        [RelayCommand]
        public async Task UpdateGroup(object selectedItem)
        {
            if (selectedItem is GroupEntity selectedGroup)
            {
                SelectedGroup = selectedGroup;
            }
            else
            {
                SelectedGroup = null;
            }
            await RefreshRecipientsAsync();
        }

        /// <summary>
        /// Precedence: override first, then selected group, then organization, then everything. For
        /// example, override on with organization A gives A's numbers, and override off with group
        /// G gives G's numbers scoped by _currentOrgId. With no group and no organization, every
        /// distinct number is listed. Override on with no organization yields empty lists.
        /// </summary>
        public async Task RefreshRecipientsAsync()
        {
            var phones = UseOrganizationOverride
                ? (string.IsNullOrWhiteSpace(_currentOrgId) ? new List<DistinctPhoneNumbersEntity>() : await _context.SelectDistinctPhoneNumbersForOrganizationAsync(_currentOrgId))
                : SelectedGroup != null
                    ? await _context.SelectDistinctPhoneNumbersForGroupAsync(SelectedGroup.GroupId, _currentOrgId)
                    : !string.IsNullOrWhiteSpace(_currentOrgId)
                        ? await _context.SelectDistinctPhoneNumbersForOrganizationAsync(_currentOrgId)
                        : await _context.SelectDistinctPhoneNumbersAsync();
            ToPhoneNumbers = phones;

            var emails = UseOrganizationOverride
                ? (string.IsNullOrWhiteSpace(_currentOrgId) ? new List<DistinctEmailAddressesEntity>() : await _context.SelectDistinctEmailAddressesForOrganizationAsync(_currentOrgId))
                : SelectedGroup != null
                    ? await _context.SelectDistinctEmailAddressesForGroupAsync(SelectedGroup.GroupId, _currentOrgId)
                    : !string.IsNullOrWhiteSpace(_currentOrgId)
                        ? await _context.SelectDistinctEmailAddressesForOrganizationAsync(_currentOrgId)
                        : await _context.SelectDistinctEmailAddressesAsync();

            ToEmailAddresses = emails;

            // These are plain properties, so their change notifications must be raised manually
            // after the lists are assigned.
            OnPropertyChanged(nameof(ToPhoneNumbers));
            OnPropertyChanged(nameof(ToEmailAddresses));
        }

        [RelayCommand]
        private async Task SendMessage()
        {
            var channelName = IsEmailChannel ? "email" : "notification";
            // The access check receives OperationStatus, and the send stops without changing any
            // fields when it returns false.
            if (!Access.RequireEdit(OperationStatus, $"Sending {channelName}s"))
                return;
            // Disposed when the method exits, so the mutation scope covers validation, every early
            // return and the whole send loop.
            using var mutationScope = Access.BeginMutation();
            // Clears status and errors from any earlier attempt, so only this attempt's problems
            // are shown.
            SendStatus = string.Empty;
            ClearValidationErrors();

            // Missing gateway setup is reported as a failure rather than a warning, and it is
            // checked before any field.
            if (!_notificationGateway.IsConfigured)
            {
                SendStatus = "Messaging is not available yet. Ask an administrator to finish the messaging setup.";
                OperationStatus.Fail(SendStatus);
                return;
            }

            // Checks run in a fixed order: sender, subject, subject length, organization, message,
            // message length, recipients. The first one that fails sets a single error and
            // returns, so at most one field is highlighted per attempt.
            if (IsTextChannel && string.IsNullOrWhiteSpace(FromPhoneNumber))
            {
                FromPhoneError = "Select a sending phone number.";
                SendStatus = "Correct the highlighted messaging fields before sending.";
                OperationStatus.ShowWarning(SendStatus);
                return;
            }

            if (IsEmailChannel && string.IsNullOrWhiteSpace(EmailSubject))
            {
                EmailSubjectError = "Enter an email subject.";
                SendStatus = "Correct the highlighted email fields before sending.";
                OperationStatus.ShowWarning(SendStatus);
                return;
            }

            // Length is measured after trimming. A 200-character subject passes; 201 characters
            // fail.
            if (IsEmailChannel && EmailSubject.Trim().Length > 200)
            {
                EmailSubjectError = "Keep the email subject under 200 characters.";
                SendStatus = "Correct the highlighted email fields before sending.";
                OperationStatus.ShowWarning(SendStatus);
                return;
            }

            if (string.IsNullOrWhiteSpace(_currentOrgId))
            {
                SendStatus = "Select an organization before sending notifications.";
                OperationStatus.ShowWarning(SendStatus);
                return;
            }

            if (string.IsNullOrWhiteSpace(MessageText))
            {
                MessageError = "Enter a message to send.";
                SendStatus = "Correct the highlighted messaging fields before sending.";
                OperationStatus.ShowWarning(SendStatus);
                return;
            }

            // SMS is capped at 1,600 characters; email is capped separately at 20,000.
            var maxLength = IsEmailChannel ? 20000 : 1600;
            // Trimmed length is compared, so padding whitespace does not count. For example, 1,601
            // visible characters on the text channel fails, while 1,600 plus trailing spaces
            // passes.
            if (MessageText.Trim().Length > maxLength)
            {
                MessageError = IsEmailChannel
                    ? "Keep the email message under 20,000 characters."
                    : "Keep the text message under 1,600 characters.";
                SendStatus = "Correct the highlighted messaging fields before sending.";
                OperationStatus.ShowWarning(SendStatus);
                return;
            }

            // A recipient must be both selected and notification-eligible. Both lists are
            // filtered, but only the active channel's list is used below.
            var selectedPhones = ToPhoneNumbers.Where(number => number.IsSelected && number.IsNotificationEligible).ToList();
            var selectedEmails = ToEmailAddresses.Where(address => address.IsSelected && address.IsNotificationEligible).ToList();

            if ((IsTextChannel && selectedPhones.Count == 0)
                || (IsEmailChannel && selectedEmails.Count == 0))
            {
                RecipientsError = "Select at least one eligible recipient.";
                SendStatus = "Correct the highlighted messaging fields before sending.";
                OperationStatus.ShowWarning(SendStatus);
                return;
            }

            // Busy state is managed here rather than through ExecuteAsync, so exceptions are not
            // swallowed wholesale. Send errors are caught per recipient instead.
            IsBusy = true;
            BusyText = IsEmailChannel ? "Sending emails..." : "Sending notifications...";
            OperationStatus.Begin(BusyText);
            var successCount = 0;
            var failureCount = 0;
            // Only the first exception message is kept for the summary; later failures are only
            // counted.
            string firstFailure = null;

            try
            {
                if (IsEmailChannel)
                {
                    foreach (var address in selectedEmails)
                    {
                        // Entries without an address or member id are skipped silently and counted
                        // as neither success nor failure, so the totals can be lower than the
                        // selection.
                        if (string.IsNullOrWhiteSpace(address.EmailAddress) || string.IsNullOrWhiteSpace(address.MemberId))
                            continue;

                        var success = false;
                        string failure = null;
                        try
                        {
                            // Sends are awaited one after another, and an exception affects only
                            // this recipient; the loop continues with the next.
                            await _notificationGateway.SendEmailAsync(
                                _currentOrgId,
                                address.MemberId,
                                address.EmailAddress,
                                EmailSubject.Trim(),
                                MessageText.Trim());
                            success = true;
                        }
                        catch (Exception ex)
                        {
                            failure = ex.Message;
                            firstFailure ??= failure;
                        }

                        if (success) successCount++; else failureCount++;

                        // Every attempt is logged with its outcome. Logging has its own try, so a
                        // logging error never changes the counts or stops the loop.
                        try
                        {
                            await _messageLog.LogAsync(new MessageLogEntity
                            {
                                DeliveryChannel = "email",
                                Subject = EmailSubject.Trim(),
                                ToAddress = address.EmailAddress,
                                GroupId = SelectedGroup?.GroupId,
                                GroupName = SelectedGroup?.GroupName,
                                MemberId = address.MemberId,
                                IsSuccess = success,
                                FailureReason = failure,
                                IsCall = false,
                                SentUtc = DateTime.UtcNow,
                                OrganizationId = _currentOrgId
                            });
                        }
                        catch (Exception logEx)
                        {
                            _organizationLoads.ReportFailure(
                                logEx,
                                null,
                                "recording a sent email",
                                "The email was sent, but its local history could not be recorded.");
                        }
                    }
                }
                else
                {
                    foreach (var number in selectedPhones)
                    {
                        if (string.IsNullOrWhiteSpace(number.PhoneNumber) || string.IsNullOrWhiteSpace(number.MemberId))
                            continue;

                        var message = MessageText ?? string.Empty;
                        // Anything other than "cell", compared case-insensitively, gets a call.
                        // "Cell" sends a text, while "home", an empty value or null places a call.
                        var isCall = !(number.TypeOfPhone ?? string.Empty).Equals("cell", StringComparison.OrdinalIgnoreCase);
                        var success = false;
                        string failure = null;

                        try
                        {
                            if (isCall)
                            {
                                // FromPhoneNumber was already required to be non-blank for the
                                // text channel, so the empty fallback only guards the null type.
                                await _notificationGateway.PlaceCallAsync(
                                    _currentOrgId,
                                    number.MemberId,
                                    FromPhoneNumber ?? string.Empty,
                                    number.PhoneNumber,
                                    message);
                            }
                            else
                            {
                                await _notificationGateway.SendSmsAsync(
                                    _currentOrgId,
                                    number.MemberId,
                                    FromPhoneNumber ?? string.Empty,
                                    number.PhoneNumber,
                                    message);
                            }
                            success = true;
                        }
                        catch (Exception callEx)
                        {
                            failure = callEx.Message;
                            firstFailure ??= failure;
                        }

                        if (success) successCount++; else failureCount++;

                        try
                        {
                            await _messageLog.LogAsync(new MessageLogEntity
                            {
                                DeliveryChannel = isCall ? "call" : "sms",
                                FromPhoneNumber = FromPhoneNumber,
                                GroupId = SelectedGroup?.GroupId,
                                GroupName = SelectedGroup?.GroupName,
                                ToPhoneNumber = number.PhoneNumber,
                                MemberId = number.MemberId,
                                IsSuccess = success,
                                FailureReason = failure,
                                IsCall = isCall,
                                SentUtc = DateTime.UtcNow,
                                OrganizationId = _currentOrgId
                            });
                        }
                        catch (Exception logEx)
                        {
                            _organizationLoads.ReportFailure(
                                logEx,
                                null,
                                "recording a sent notification",
                                "The notification was sent, but its local history could not be recorded.");
                        }
                    }
                }

                // Example: 3 successes and 1 failure with message "timeout" gives "Sent 3; failed
                // 1. timeout", reported through Fail. With 0 failures, the result goes to
                // Complete.
                var noun = IsEmailChannel ? "email(s)" : "notification(s)";
                SendStatus = failureCount == 0
                    ? $"Sent {successCount} {noun}."
                    : $"Sent {successCount}; failed {failureCount}. {firstFailure}";
                if (failureCount == 0)
                {
                    OperationStatus.Complete(SendStatus);
                }
                else
                {
                    OperationStatus.Fail(SendStatus);
                }
            }
            finally
            {
                // Runs even if reporting the status throws, so the busy indicator is always reset.
                IsBusy = false;
                BusyText = "Processing...";
            }
        }

        /// <summary>
        /// Called on channel switch and at the start of each send so stale highlights disappear.
        /// </summary>
        private void ClearValidationErrors()
        {
            FromPhoneError = string.Empty;
            EmailSubjectError = string.Empty;
            MessageError = string.Empty;
            RecipientsError = string.Empty;
        }

        /// <summary>
        /// The callback sets _currentOrgId before loading, so the access refresh and every query
        /// use the new organization. The runner's second callback argument is ignored.
        /// </summary>
        public void Receive(SelectedOrganizationChangedMessage message)
        {
            _organizationLoads.Run(
                message.OrganizationId,
                async (organizationId, _) =>
                {
                    _currentOrgId = organizationId;
                    await LoadGroupPhoneNumbersAsync();
                },
                OperationStatus,
                "loading messaging recipients after an organization change",
                "Messaging recipients could not be loaded for the selected organization.");
        }

        /// <summary>
        /// Shows a busy indicator around the operation. Any exception ends the operation early and
        /// is discarded, so the caller continues as if it had completed, and the busy text always
        /// returns to the default.
        /// </summary>
        private async Task ExecuteAsync(Func<Task> operation, string busyText = null)
        {
            IsBusy = true;
            BusyText = busyText ?? "Processing...";
            try
            {
                await operation();
            }
            catch (Exception)
            {
            }
            finally
            {
                IsBusy = false;
                BusyText = "Processing...";
            }
        }
    }
}
