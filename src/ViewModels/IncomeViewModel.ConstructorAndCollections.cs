/*
 * Holds the state of an income entry page: observable lists of incomes, donors, income types,
 * donor types, funds, payment methods and bank accounts, the current selection in each, and text
 * fields bound to the form. The constructor stores the data context, session factory and
 * reference-data service, builds page access state, and attaches change handlers before it
 * registers for organization-change messages.
 */
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Messages;
using CharitySync.Services;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Data.Sqlite;

namespace CharitySync.ViewModels;

public partial class IncomeViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    private IList<object>              _selectedIncomeItems = new ObservableCollection<object>();
    public ObservableCollection<IncomeFundEntry>    FundEntries    { get; } = new();
    public ObservableCollection<IncomeFundChoice>    MultiFundChoices { get; } = new();
    [ObservableProperty] private ObservableCollection<IncomeModelViewEntity> incomes = new();
    /// <summary>
    /// Changing the selected income also raises change notices for the four listed properties, so
    /// bindings that depend on the selection refresh with it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(SelectedAllocation),
        nameof(HasSelectedAllocation),
        nameof(HasSourceIncomeType),
        nameof(SourceIncomeTypeCaption))]
    private IncomeModelViewEntity selectedIncome = new() { DonationDate = DateTime.Today };

    [ObservableProperty] private ObservableCollection<MemberEntity> donors = new();
    /// <summary>
    /// Starts as a placeholder donor with empty strings, so bindings have an object to read before
    /// any real donor is chosen.
    /// </summary>
    [ObservableProperty] private MemberEntity selectedDonor = new MemberEntity
    {
        MemberId = string.Empty,
        FirstName = string.Empty,
        LastName = string.Empty
    };

    [ObservableProperty] private ObservableCollection<IncomeTypeEntity> incomeTypes = new();

    [ObservableProperty] private ObservableCollection<DonorTypeEntity> donorTypes = new();
    [ObservableProperty] private DonorTypeEntity selectedDonorType = new DonorTypeEntity
    {
        DonorTypeId = string.Empty,
        Name = string.Empty
    };

    [ObservableProperty] private ObservableCollection<FundEntity> funds = new();
    [ObservableProperty] private FundEntity selectedFund = new FundEntity
    {
        FundId = string.Empty,
        Name = string.Empty
    };

    [ObservableProperty] private string newFundName = string.Empty;            // New Fund name

    [ObservableProperty] private ObservableCollection<PaymentMethodEntity> paymentMethods = new();
    [ObservableProperty] private PaymentMethodEntity selectedPaymentMethod = new PaymentMethodEntity
    {
        PaymentMethodId = string.Empty,
        Name = string.Empty
    };
    [ObservableProperty] private string searchQuery = string.Empty;

    [ObservableProperty]
    private ObservableCollection<IncomeModelViewEntity> filteredIncomes = new();
    [ObservableProperty] private bool isExpanded = true;

    [ObservableProperty] private string buttonImage = "chevron_down.png"; // default matches IsExpanded = true
    [ObservableProperty] private string busyMessage = "Processing...";
    public OperationStatus      OperationStatus { get; } = new();
    [ObservableProperty] private string referenceText = string.Empty;
    [ObservableProperty] private string checkNumberText = string.Empty;
    [ObservableProperty] private string memoText = string.Empty;
    [ObservableProperty] private string receiptNumberText = string.Empty;
    [ObservableProperty] private string amountText = string.Empty;
    [ObservableProperty] private string validationMessage = string.Empty;
    [ObservableProperty] private string errorMessage = string.Empty;
    [ObservableProperty] private ObservableCollection<BankAccountEntity> bankAccounts = new();

    /// <summary>
    /// Always the inverse of IsNewFundMode, so the fund picker and the new fund entry are never
    /// shown at the same time.
    /// </summary>
    public bool ShowFundPicker
    {
        get => !IsNewFundMode;
    }

    private bool _currentSortAscending = true;
    /// <summary>
    /// Starts as an empty array, so code that reads the filtered rows before any filter has run
    /// sees zero rows.
    /// </summary>
    private IReadOnlyList<IncomeModelViewEntity> _filteredAllocationRows = Array.Empty<IncomeModelViewEntity>();
    /// <summary>
    /// Uses ordinal comparison, so group keys that differ only in letter case count as different
    /// groups.
    /// </summary>
    private readonly HashSet<string> _expandedTransactionGroups = new(StringComparer.Ordinal);
    /// <summary>
    /// Represents choosing no donor type, with an empty id; it is one shared instance, so it can be
    /// matched by reference.
    /// </summary>
    private readonly DonorTypeEntity _noDonorChoice = new()
    {
        DonorTypeId = string.Empty,
        Name = "No donor",
    };

    public IncomeViewModel(
        CharitySync.Data.DatabaseContext context,
        CharitySync.Services.IApplicationDataSessionFactory sessions,
        CharitySync.Services.IOrganizationReferenceDataService referenceData,
        CharitySync.Services.AuthService? authService = null,
        LatestOrganizationTaskRunner? organizationLoads = null)
    {
        _context = context;
        _sessions = sessions;
        _referenceData = referenceData;
        // When no runner is injected, a local one is created with a null argument.
        _organizationLoads = organizationLoads ?? new LatestOrganizationTaskRunner(null);
        Access = new PageAccessState(authService, "IncomeView", "Income");
        // Passes any change in page access on as a change to CanEditReceipt, so the receipt
        // controls refresh when access changes.
        Access.PropertyChanged += (_, _) => OnPropertyChanged(nameof(CanEditReceipt));
        DonorTypes.CollectionChanged += OnDonorTypesCollectionChanged;
        InitializeFundChoices();

        // The handler is attached to the instance made by the field initializer.
        SelectedIncome.PropertyChanged += OnSelectedIncomePropertyChanged;
        // Registration comes last, so a message can only reach this object after its handlers and
        // choices are set up; the weak messenger also does not keep the view model alive.
        WeakReferenceMessenger.Default.Register<SelectedOrganizationChangedMessage>(this);
    }
}
