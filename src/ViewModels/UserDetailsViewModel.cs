/*
 * Backs a member's own profile screen: loading and editing profile fields, phone metadata, and
 * donation lists filtered by date and optional household scope. LoadAsync fills the phone lists,
 * the profile fields and the household permissions before it loads donations, and SaveAsync
 * validates and then writes the edited profile back. Both share IsBusy, so only one runs at a
 * time. A selected organization change received while busy sets a pending flag, and whichever
 * operation is running starts one fresh load when it ends. Changing GroupByHousehold, FromDate or
 * ToDate starts a donation reload on its own, without awaiting it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using CharitySync.Data.Entities;
using CharitySync.Messages;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.Controls;

namespace CharitySync.ViewModels;

public class UserDetailsViewModel : ObservableObject
    , CommunityToolkit.Mvvm.Messaging.IRecipient<SelectedOrganizationChangedMessage>
{
    private readonly AuthService _auth;
    private readonly MemberProfileProvider _profiles;
    private readonly IOperationErrorReporter? _errors;
    /// <summary>
    /// Runs the organization-change reloads that Receive requests; it defaults to a runner built
    /// with the same error reporter.
    /// </summary>
    private readonly LatestOrganizationTaskRunner _organizationLoads;
    /// <summary>
    /// Set by Receive while an operation is busy; cleared and acted on in
    /// RunPendingOrganizationReload, so several changes during one operation collapse into a single
    /// reload.
    /// </summary>
    private bool _organizationReloadPending;
    public OperationStatus OperationStatus { get; } = new();
    private bool _isBusy;
    /// <summary>
    /// Work happens only when the value really changes; the casts work because both commands are
    /// built as MAUI Commands, and re-querying them greys out Refresh and Save while busy.
    /// </summary>
    public bool IsBusy { get => _isBusy; private set { if (!SetProperty(ref _isBusy, value)) return; OnPropertyChanged(nameof(IsNotBusy)); (RefreshCommand as Command)?.ChangeCanExecute(); (SaveCommand as Command)?.ChangeCanExecute(); } }
    public bool IsNotBusy => !IsBusy;

    private string _firstName = string.Empty;
    /// <summary>
    /// A changed value clears its stale error right away; ValidateProfile sets the error again on
    /// the next save. Phone, LastName and State follow the same pattern.
    /// </summary>
    public string FirstName { get => _firstName; set { if (SetProperty(ref _firstName, value)) FirstNameError = string.Empty; } }
    private string _lastName = string.Empty;
    public string LastName { get => _lastName; set { if (SetProperty(ref _lastName, value)) LastNameError = string.Empty; } }
    private string _email = string.Empty;
    public string Email { get => _email; set => SetProperty(ref _email, value); }
    private string _phone = string.Empty;
    public string Phone { get => _phone; set { if (SetProperty(ref _phone, value)) PhoneError = string.Empty; } }
    private string _address = string.Empty;
    public string Address { get => _address; set => SetProperty(ref _address, value); }
    private string _city = string.Empty;
    public string City { get => _city; set => SetProperty(ref _city, value); }
    private string _state = string.Empty;
    public string State { get => _state; set { if (SetProperty(ref _state, value)) StateError = string.Empty; } }
    private string _householdName = string.Empty;
    public string HouseholdName { get => _householdName; set => SetProperty(ref _householdName, value); }

    private string _firstNameError = string.Empty;
    public string FirstNameError { get => _firstNameError; private set => SetProperty(ref _firstNameError, value); }
    private string _lastNameError = string.Empty;
    public string LastNameError { get => _lastNameError; private set => SetProperty(ref _lastNameError, value); }
    private string _phoneError = string.Empty;
    public string PhoneError { get => _phoneError; private set => SetProperty(ref _phoneError, value); }
    private string _stateError = string.Empty;
    public string StateError { get => _stateError; private set => SetProperty(ref _stateError, value); }
    public bool HasFirstNameError => !string.IsNullOrWhiteSpace(FirstNameError);
    public bool HasLastNameError => !string.IsNullOrWhiteSpace(LastNameError);
    public bool HasPhoneError => !string.IsNullOrWhiteSpace(PhoneError);
    public bool HasStateError => !string.IsNullOrWhiteSpace(StateError);
    /// <summary>
    /// The Has*Error flags are computed from the error strings, so each error change raises its
    /// matching Has* change here; otherwise bindings to the flags would not update.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs? e)
    {
        base.OnPropertyChanged(e);
        if (e?.PropertyName == nameof(FirstNameError)) OnPropertyChanged(new PropertyChangedEventArgs(nameof(HasFirstNameError)));
        if (e?.PropertyName == nameof(LastNameError)) OnPropertyChanged(new PropertyChangedEventArgs(nameof(HasLastNameError)));
        if (e?.PropertyName == nameof(PhoneError)) OnPropertyChanged(new PropertyChangedEventArgs(nameof(HasPhoneError)));
        if (e?.PropertyName == nameof(StateError)) OnPropertyChanged(new PropertyChangedEventArgs(nameof(HasStateError)));
    }

    private bool _canGroupByHousehold;
    public bool CanGroupByHousehold { get => _canGroupByHousehold; set => SetProperty(ref _canGroupByHousehold, value); }
    private bool _canViewHouseholdDonationDetails;
    public bool CanViewHouseholdDonationDetails { get => _canViewHouseholdDonationDetails; set => SetProperty(ref _canViewHouseholdDonationDetails, value); }
    private bool _groupByHousehold;
    public bool GroupByHousehold
    {
        get => _groupByHousehold;
        // The reload is started without being awaited, and only when the value actually changes.
        set { if (!SetProperty(ref _groupByHousehold, value)) return; OnPropertyChanged(nameof(DonationScopeDescription)); _ = ReloadDonationDataAsync(); }
    }
    /// <summary>
    /// Reads the personal text unless grouping is both requested and allowed; after that, the
    /// details permission picks between the totals-only text and the totals-and-entries text.
    /// </summary>
    public string DonationScopeDescription => !GroupByHousehold || !CanGroupByHousehold ? "Showing only your donations." : !CanViewHouseholdDonationDetails ? $"Showing combined totals for {HouseholdName}; individual entries remain private." : $"Showing combined donation totals and entries for {HouseholdName}.";
    public ObservableCollection<YearDonation> DonationsByYear { get; } = [];
    public ObservableCollection<DonationEntry> DonationEntries { get; } = [];
    private DateTime _fromDate;
    public DateTime FromDate { get => _fromDate; set { if (SetProperty(ref _fromDate, value)) _ = LoadDonationsAsync(); } }
    private DateTime _toDate;
    public DateTime ToDate { get => _toDate; set { if (SetProperty(ref _toDate, value)) _ = LoadDonationsAsync(); } }

    public ICommand RefreshCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand FilterCommand { get; }

    public ObservableCollection<PhoneCarrierEntity> PhoneCarriers { get; } = [];
    public ObservableCollection<TypeOfPhoneLineEntity> PhoneTypes { get; } = [];
    private PhoneCarrierEntity? _selectedCarrier;
    public PhoneCarrierEntity? SelectedCarrier { get => _selectedCarrier; set => SetProperty(ref _selectedCarrier, value); }
    private TypeOfPhoneLineEntity? _selectedPhoneType;
    public TypeOfPhoneLineEntity? SelectedPhoneType { get => _selectedPhoneType; set => SetProperty(ref _selectedPhoneType, value); }

    /// <summary>
    /// The reporter is optional; without it, Report builds its own user message. Registering with
    /// the weak-reference messenger does not keep this instance alive.
    /// </summary>
    public UserDetailsViewModel(AuthService auth, MemberProfileProvider profiles, IOperationErrorReporter? errors = null, LatestOrganizationTaskRunner? organizationLoads = null)
    {
        _auth = auth;
        _profiles = profiles;
        _errors = errors;
        _organizationLoads = organizationLoads ?? new LatestOrganizationTaskRunner(errors);
        RefreshCommand = new Command(async () => await LoadAsync(), () => !IsBusy);
        SaveCommand = new Command(async () => await SaveAsync(), () => !IsBusy);
        FilterCommand = new Command(async () => await LoadDonationsAsync());
        // Each date assignment starts an unawaited LoadDonationsAsync. When FromDate is set first,
        // ToDate still holds DateTime.MinValue, so that first call stops at the From-after-To
        // check.
        FromDate = DateTime.Today.AddYears(-1);
        ToDate = DateTime.Today;
        // Registration routes SelectedOrganizationChangedMessage to Receive.
        CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Register<SelectedOrganizationChangedMessage>(this);
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Loads do not overlap: a Refresh arriving mid-load is dropped, not queued; an organization
        // change is queued by Receive and runs once the current operation ends.
        if (IsBusy) return;
        IsBusy = true;
        OperationStatus.Begin("Loading your profile and donation summary…");
        try
        {
            var memberId = _auth.GetCurrentMemberId();
            // The return still runs the finally block, which clears IsBusy and any pending reload.
            if (string.IsNullOrWhiteSpace(memberId)) { OperationStatus.ShowWarning("Sign in again to load your profile."); return; }

            // The phone lists load before the profile so that the selection lookups further down
            // find entries in them.
            await LoadPhoneMetadataAsync();
            var profile = await _profiles.GetMemberProfileAsync(memberId);
            if (profile is null) { OperationStatus.ShowEmpty("No profile is linked to this login. Ask an administrator to link your member record."); return; }

            // Null profile fields become empty strings, and each assignment goes through its
            // setter, which also clears that field's error.
            FirstName = profile.FirstName ?? string.Empty; LastName = profile.LastName ?? string.Empty;
            Email = profile.Email ?? string.Empty; Phone = profile.Phone ?? string.Empty;
            Address = profile.Address ?? string.Empty; City = profile.City ?? string.Empty;
            State = profile.State ?? string.Empty; HouseholdName = profile.HouseholdName ?? string.Empty;
            // Household grouping needs both a household name and some access level other than
            // OwnOnly; viewing individual entries needs at least HouseholdDetails, which relies on
            // the enum's numeric order.
            CanGroupByHousehold = !string.IsNullOrWhiteSpace(HouseholdName) && profile.HouseholdGivingAccess != HouseholdGivingAccessLevel.OwnOnly;
            CanViewHouseholdDonationDetails = profile.HouseholdGivingAccess >= HouseholdGivingAccessLevel.HouseholdDetails;
            // Turning off a grouping that is not allowed goes through the setter, which starts its
            // own reload when the value was true.
            if (!CanGroupByHousehold) GroupByHousehold = false;
            // Raised by hand because the text also depends on CanGroupByHousehold and
            // HouseholdName, and their setters do not raise it.
            OnPropertyChanged(nameof(DonationScopeDescription));
            SelectedPhoneType = PhoneTypes.FirstOrDefault(t => t.TypeOfPhoneLineId == profile.TypeOfPhoneLineId);
            SelectedCarrier = PhoneCarriers.FirstOrDefault(c => c.PhoneCarrierId == profile.PhoneCarrierId);

            // Errors are suppressed so a donation failure still lets the profile show and the
            // status clear; previous donation data stays in place.
            await ReloadDonationDataAsync(showErrors: false);
            OperationStatus.Clear();
        }
        catch (Exception exception)
        {
            // Only failures from the member lookup, the phone metadata or the profile itself reach
            // here, because the donation loaders catch their own exceptions.
            OperationStatus.Fail(Report(exception, "loading your profile", "Your profile could not be loaded. Check your connection and select Refresh."));
        }
        finally
        {
            IsBusy = false;
            RunPendingOrganizationReload();
        }
    }

    private async Task LoadPhoneMetadataAsync()
    {
        PhoneCarriers.Clear(); PhoneTypes.Clear();
        foreach (var c in await _profiles.GetPhoneCarriersAsync()) PhoneCarriers.Add(c);
        foreach (var t in await _profiles.GetTypesOfPhoneLinesAsync()) PhoneTypes.Add(t);
    }

    private async Task SaveAsync()
    {
        // Validation runs only when not busy, because of the short-circuit; a failure shows its
        // warning and leaves IsBusy untouched.
        if (IsBusy || !ValidateProfile()) return;
        IsBusy = true; OperationStatus.Begin("Saving your profile…");
        try
        {
            var memberId = _auth.GetCurrentMemberId();
            if (string.IsNullOrWhiteSpace(memberId)) { OperationStatus.ShowWarning("Your sign-in expired. Sign in again before saving."); return; }
            // Names, address and city are trimmed, Email is sent as entered, Phone keeps digits
            // only, and State is uppercased: " ny " becomes "NY". HouseholdName is not sent.
            await _profiles.UpdateMemberProfileAsync(memberId, new MemberProfile
            {
                FirstName = FirstName.Trim(), LastName = LastName.Trim(), Email = Email,
                Phone = new string((Phone ?? string.Empty).Where(char.IsDigit).ToArray()),
                Address = Address.Trim(), City = City.Trim(), State = State.Trim().ToUpperInvariant(),
                PhoneCarrierId = SelectedCarrier?.PhoneCarrierId, TypeOfPhoneLineId = SelectedPhoneType?.TypeOfPhoneLineId
            });
            OperationStatus.Complete("Profile saved on this device. Synchronization is queued.");
        }
        catch (Exception exception) { OperationStatus.Fail(Report(exception, "saving your profile", "Your profile was not saved. Review the fields and try again.")); }
        finally { IsBusy = false; RunPendingOrganizationReload(); }
    }

    private bool ValidateProfile()
    {
        // Each error goes through its private setter, so the Has* flags read below already reflect
        // the new values.
        FirstNameError = string.IsNullOrWhiteSpace(FirstName) ? "First name is required." : string.Empty;
        LastNameError = string.IsNullOrWhiteSpace(LastName) ? "Last name is required." : string.Empty;
        var digits = new string((Phone ?? string.Empty).Where(char.IsDigit).ToArray());
        // An empty phone is allowed. Otherwise only digits count: "(555) 123-4567" gives
        // "5551234567", 10 digits, which passes; 9 or 16 digits fail.
        PhoneError = !string.IsNullOrWhiteSpace(Phone) && (digits.Length < 10 || digits.Length > 15) ? "Enter a valid phone number with 10 to 15 digits." : string.Empty;
        // Only the trimmed length is checked: blank passes, " ny " passes, "NYC" fails.
        StateError = string.IsNullOrWhiteSpace(State) || State.Trim().Length == 2 ? string.Empty : "Use the two-letter state abbreviation.";
        var valid = !HasFirstNameError && !HasLastNameError && !HasPhoneError && !HasStateError;
        if (!valid) OperationStatus.ShowWarning("Correct the highlighted profile fields before saving.");
        return valid;
    }

    /// <summary>
    /// Entries load before the yearly totals, one after the other, and both use the same showErrors
    /// setting.
    /// </summary>
    private async Task ReloadDonationDataAsync(bool showErrors = true)
    {
        await LoadDonationsAsync(showErrors);
        await LoadDonationsByYearAsync(showErrors);
    }

    private async Task LoadDonationsByYearAsync(bool showErrors = true)
    {
        try
        {
            // The household flag is true only when grouping is both requested and permitted.
            var yearDonations = await _profiles.GetDonationsByYearAsync(5, GroupByHousehold && CanGroupByHousehold);
            // Clearing happens only after the fetch succeeds, so a failed call keeps the previous
            // totals.
            DonationsByYear.Clear();
            foreach (var item in yearDonations) DonationsByYear.Add(item);
        }
        catch (Exception exception)
        {
            if (showErrors) OperationStatus.Fail(Report(exception, "loading yearly donations", "Donation totals could not be loaded. Select Refresh to try again."));
        }
    }

    private Task LoadDonationsAsync() => LoadDonationsAsync(showErrors: true);

    private async Task LoadDonationsAsync(bool showErrors)
    {
        // Equal dates pass; From after To stops before any fetch, and the warning appears only
        // when showErrors is true.
        if (FromDate > ToDate) { if (showErrors) OperationStatus.ShowWarning("The donation From date must be on or before the To date."); return; }
        try
        {
            // Household entries need one more condition than totals: the details permission.
            // Without it, only the member's own entries are requested.
            var donations = await _profiles.GetDonationEntriesAsync(FromDate, ToDate, GroupByHousehold && CanGroupByHousehold && CanViewHouseholdDonationDetails);
            DonationEntries.Clear();
            foreach (var d in donations) DonationEntries.Add(d);
        }
        catch (Exception exception)
        {
            if (showErrors) OperationStatus.Fail(Report(exception, "loading donation entries", "Donation entries could not be loaded. Check the dates and select Refresh."));
        }
    }

    /// <summary>
    /// Falls back to the user message plus the sanitized innermost exception message when there is
    /// no reporter or the reporter returns null.
    /// </summary>
    private string Report(Exception exception, string operation, string userMessage) => _errors?.Report(exception, operation, userMessage) ?? userMessage + " Details: " + DiagnosticPrivacy.Sanitize(exception.GetBaseException().Message);

    private void RunPendingOrganizationReload()
    {
        if (!_organizationReloadPending) return;
        // The flag is cleared before LoadAsync starts, so that load's own finally block does not
        // start a second reload for the same request.
        _organizationReloadPending = false;
        _ = LoadAsync();
    }

    /// <summary>
    /// The lambda ignores its arguments. When busy, it only marks a reload as pending; otherwise it
    /// loads at once under the runner's status and error texts.
    /// </summary>
    public void Receive(SelectedOrganizationChangedMessage message)
        => _organizationLoads.Run(
            message.OrganizationId,
            async (_, _) => { if (IsBusy) _organizationReloadPending = true; else await LoadAsync(); },
            OperationStatus,
            "loading the user profile after an organization change",
            "Your profile could not be loaded for the selected organization.");
}

/// <summary>
/// One row of yearly totals, as filled into DonationsByYear.
/// </summary>
public class YearDonation
{
    public int Year { get; set; }
    public decimal TotalAmount { get; set; }
}

/// <summary>
/// One donation row for the selected date range, as filled into DonationEntries.
/// </summary>
public class DonationEntry
{
    public DateTime Date { get; set; }
    public decimal Amount { get; set; }
    public string IncomeType { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Fund { get; set; } = string.Empty;
    public string PaymentMethod { get; set; } = string.Empty;
}
