/*
 * Plain data classes that hold organization, membership, budgeting and bank-reconciliation
 * records, each with string ids and decimal amounts. Most classes derive from AuditableEntity and
 * share its timestamp, version, Lamport and soft-delete fields. Most get a new id from
 * UlidGenerator.NewUlid() when constructed, so a record has a key before it is ever saved.
 * Properties marked NotMapped are left out of the schema by the data-annotations mapping and hold
 * display or computed values only. BudgetItemEntity raises change notifications from every setter,
 * including for its derived UnderOver value.
 */
using CharitySync.Helpers;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.CompilerServices;

#nullable disable

namespace CharitySync.Data.Entities;

/// <summary>
/// Full joins Address1, City, State and Zip with single spaces and skips parts that are null or
/// whitespace, so Address1 "A", City " ", State "B" and Zip "C" give "A B C"; Address2 is not part
/// of Full.
/// </summary>
public class Address
{


    public int PresenceFlag { get; set; } = 1;
    public string Address1 { get; set; }
    public string Address2 { get; set; }
    public string City { get; set; }
    public string State { get; set; }
    public string Zip { get; set; }

    public string Full =>
        string.Join(' ',
            new[] { Address1, City, State, Zip }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
}
/// <summary>
/// Links one member to one meeting within an organization by id strings; Present stays false until
/// set.
/// </summary>
public class AttendanceRecordEntity : AuditableEntity
{
    /// <summary>
    /// Assigned at construction, so a loaded record simply has this value overwritten.
    /// </summary>
    public string AttendanceRecordId { get; set; } = UlidGenerator.NewUlid();
    public string MeetingId { get; set; } = string.Empty;
    public string MemberId { get; set; } = string.Empty;
    public bool Present { get; set; } = false;
    public string OrganizationId { get; set; } = string.Empty;

}
/// <summary>
/// Every audit field is nullable or defaulted, so a new entity carries no audit data until
/// something assigns it; IsDeleted stays false and DeletedAtUtc stays null until a soft delete sets
/// both.
/// </summary>
public abstract class AuditableEntity
{
    /// <summary>Unix time (ms since epoch) when the record was created.</summary>
    public long? CreatedAtUtc { get; set; }

    /// <summary>Unix time (ms since epoch) when the record was last saved.</summary>
    public long? UpdatedAtUtc { get; set; }

    /// <summary>
    /// Unix time (ms since epoch) when this record was last confirmed on the server.
    /// </summary>
    public long? ServerUpdatedAtUtc { get; set; }

    /// <summary>Per-entity edit version.</summary>
    public int? Version { get; set; }

    /// <summary>Lamport logical clock reading at the time of the last save.</summary>
    public int? Lamport { get; set; }

    /// <summary>Soft-delete flag — true means the record is logically removed but retained for sync.</summary>
    public bool IsDeleted { get; set; } = false;

    /// <summary>Unix time (ms since epoch) when this record was soft-deleted; null if not deleted.</summary>
    public long? DeletedAtUtc { get; set; }

    /// <summary>DeviceId of the device that last wrote this record.</summary>
    public string? LastModifiedByDeviceId { get; set; }

    /// <summary>MemberId of the user who last wrote this record.</summary>
    public string? LastModifiedByUserId { get; set; }
}

/// <summary>
/// Holds one statement period's totals, with separate field groups for reconciliation and for
/// reopening after reconciliation.
/// </summary>
public class BankStatementCycleEntity : AuditableEntity
{
    public string BankStatementCycleId { get; set; } = UlidGenerator.NewUlid();
    public string OrganizationId { get; set; } = string.Empty;
    /// <summary>
    /// DateTime.Today is the local date at midnight, unlike DateOccurred in BudgetExpenseEntity,
    /// which takes UtcNow including the time.
    /// </summary>
    public DateTime CycleDate { get; set; } = DateTime.Today;
    public string? BankAccountId { get; set; }
    public DateTime? StatementStartDate { get; set; }

    public decimal StatementTotal { get; set; }     // StatementTotal
    public decimal InterestEarned { get; set; }     // InterestEarned
    public decimal OpeningBalance { get; set; }     // OpeningBalance

    public bool IsReconciled { get; set; }
    public long? ReconciledAtUtc { get; set; }
    public string? ReconciledByMemberId { get; set; }
    /// <summary>
    /// Starts at 0 and is kept apart from the reconcile fields, so reopening does not by itself
    /// clear ReconciledAtUtc or ReconciledByMemberId.
    /// </summary>
    public int ReopenCount { get; set; }
    public long? ReopenedAtUtc { get; set; }
    public string? ReopenedByMemberId { get; set; }
    public string? ReopenReason { get; set; }
}

/// <summary>
/// Records one imported statement file for a bank account, with its row count and how many matches
/// were applied.
/// </summary>
public sealed class BankStatementImportSessionEntity : AuditableEntity
{
    public string BankStatementImportSessionId { get; set; } = UlidGenerator.NewUlid();
    public string OrganizationId { get; set; } = string.Empty;
    public string BankAccountId { get; set; } = string.Empty;
    /// <summary>
    /// With nullable checks disabled and no initializer, FileName and ImportedByMemberId start as
    /// null, while the other strings start empty.
    /// </summary>
    public string FileName { get; set; }
    public string FileFingerprint { get; set; } = string.Empty;
    public string ProfileName { get; set; } = string.Empty;
    public int RowCount { get; set; }
    public int AppliedMatchCount { get; set; }
    /// <summary>
    /// Non-nullable, so it reads 0 until assigned.
    /// </summary>
    public long ImportedAtUtc { get; set; }
    public string ImportedByMemberId { get; set; }
}

/// <summary>
/// Join row that links a bank statement cycle to an income record within an organization.
/// </summary>
public class BankStatementIncomeXrefEntity : AuditableEntity
{
    public string BankStatementIncomeXrefId { get; set; } = UlidGenerator.NewUlid();
    public string OrganizationId { get; set; } = string.Empty;
    public string BankStatementCycleId { get; set; } = string.Empty;
    public string IncomeId { get; set; } = string.Empty;
}

public class BooleanResponseEntity : AuditableEntity
{
    public string ResponseId { get; set; } = UlidGenerator.NewUlid();
    /// <summary>
    /// The required modifier makes the compiler reject any object initializer that leaves this
    /// unset.
    /// </summary>
    public required string ResponseValue { get; set; }

}
public class BudgetCategoryEntity : AuditableEntity
{
    public string BudgetCategoryId { get; set; } = UlidGenerator.NewUlid();
    public string OrganizationId { get; set; } = string.Empty;
    /// <summary>
    /// Required at construction, like ResponseValue in BooleanResponseEntity.
    /// </summary>
    public required string Name { get; set; }
}

/// <summary>
/// Every link to a transaction, category, item, fund, bank account or reconciled cycle is optional,
/// so an expense can exist with none of them.
/// </summary>
public class BudgetExpenseEntity : AuditableEntity
{
    public string BudgetExpenseId { get; set; } = UlidGenerator.NewUlid();
    public string OrganizationId { get; set; } = string.Empty;
    public string? ExpenseTransactionId { get; set; }
    public string? BudgetCategoryId { get; set; }
    public string? BudgetItemId { get; set; }
    public string? FundId { get; set; }
    public DateTime DateOccurred { get; set; } = DateTime.UtcNow;
    public string? Vendor { get; set; }
    public decimal Amount { get; set; }
    public string? Description { get; set; }
    public string? Memo { get; set; }
    public bool IsDesignated { get; set; }
    public bool Cleared { get; set; } = false;
    public string? BankAccountId { get; set; }
    public string? ReconciledBankStatementCycleId { get; set; }
    public long? ReconciledAtUtc { get; set; }

    /// <summary>
    /// This and the following NotMapped properties are not stored; after a load they keep their
    /// defaults until code assigns them.
    /// </summary>
    [NotMapped]
    public string? BankAccountName { get; set; }

    [NotMapped]
    public string? CategoryName { get; set; }

    [NotMapped]
    public string? FundName { get; set; }

    [NotMapped]
    public bool IsTransactionSummary { get; set; }

    /// <summary>
    /// Defaults to 1 rather than 0, so an expense reads as a single allocation unless told
    /// otherwise.
    /// </summary>
    [NotMapped]
    public int AllocationCount { get; set; } = 1;

    [NotMapped]
    public string? ReceiptUri { get; set; }

    [NotMapped]
    public string? ReceiptDescription { get; set; }

    /// <summary>
    /// Not persisted, so every instance, loaded or new, reads "Draft" until assigned.
    /// </summary>
    [NotMapped]
    public string ApprovalStatus { get; set; } = "Draft";

    [NotMapped]
    public string? ExpenseVendorId { get; set; }
}

/// <summary>
/// Bindable budget line for one year, with twelve monthly amounts, an annual budget and the
/// year-to-date expense. Each setter goes through SetField, so PropertyChanged fires only when a
/// value actually changes.
/// </summary>
public class BudgetItemEntity : AuditableEntity, INotifyPropertyChanged
{
    private string _organizationId = string.Empty;
    private string _budgetItemId = UlidGenerator.NewUlid();
    private string _category = string.Empty;
    private string? _budgetCategoryId;
    /// <summary>
    /// Starts at 0 until Year is set.
    /// </summary>
    private int _year;
    private string? _frequencyPaid;
    private int _startMonth = 1;
    private decimal _jan;
    private decimal _feb;
    private decimal _mar;
    private decimal _apr;
    private decimal _may;
    private decimal _jun;
    private decimal _jul;
    private decimal _aug;
    private decimal _sep;
    private decimal _oct;
    private decimal _nov;
    private decimal _dec;
    private decimal _budgetAnnualAmount;
    private decimal _expenseYTD;

    public string OrganizationId
    {
        get => _organizationId;
        set => SetField(ref _organizationId, value);
    }

    public string BudgetItemId
    {
        get => _budgetItemId;
        set => SetField(ref _budgetItemId, value);
    }

    public string Category
    {
        get => _category;
        set => SetField(ref _category, value);
    }

    public string? BudgetCategoryId
    {
        get => _budgetCategoryId;
        set => SetField(ref _budgetCategoryId, value);
    }

    public int Year
    {
        get => _year;
        set => SetField(ref _year, value);
    }

    public string? FrequencyPaid
    {
        get => _frequencyPaid;
        set => SetField(ref _frequencyPaid, value);
    }

    public int StartMonth
    {
        get => _startMonth;
        // The value is clamped before comparison, so 0 becomes 1 and 15 becomes 12; if the current
        // value is already 12, setting 13 clamps to 12 and raises no event.
        set => SetField(ref _startMonth, Math.Clamp(value, 1, 12));
    }

    public decimal Jan
    {
        get => _jan;
        set => SetField(ref _jan, value);
    }

    public decimal Feb
    {
        get => _feb;
        set => SetField(ref _feb, value);
    }

    public decimal Mar
    {
        get => _mar;
        set => SetField(ref _mar, value);
    }

    public decimal Apr
    {
        get => _apr;
        set => SetField(ref _apr, value);
    }

    public decimal May
    {
        get => _may;
        set => SetField(ref _may, value);
    }

    public decimal Jun
    {
        get => _jun;
        set => SetField(ref _jun, value);
    }

    public decimal Jul
    {
        get => _jul;
        set => SetField(ref _jul, value);
    }

    public decimal Aug
    {
        get => _aug;
        set => SetField(ref _aug, value);
    }

    public decimal Sep
    {
        get => _sep;
        set => SetField(ref _sep, value);
    }

    public decimal Oct
    {
        get => _oct;
        set => SetField(ref _oct, value);
    }

    public decimal Nov
    {
        get => _nov;
        set => SetField(ref _nov, value);
    }

    public decimal Dec
    {
        get => _dec;
        set => SetField(ref _dec, value);
    }

    /// <summary>
    /// UnderOver is computed, so it has no setter to raise its own event; this setter and
    /// ExpenseYTD's raise it for it.
    /// </summary>
    public decimal BudgetAnnualAmount
    {
        get => _budgetAnnualAmount;
        set
        {
            // Only when SetField reports a real change, so an unchanged value sends no extra
            // UnderOver event.
            if (SetField(ref _budgetAnnualAmount, value))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UnderOver)));
            }
        }
    }

    public decimal ExpenseYTD
    {
        get => _expenseYTD;
        set
        {
            if (SetField(ref _expenseYTD, value))
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UnderOver)));
            }
        }
    }

    /// <summary>
    /// Budget minus spending: an annual amount of 1200 with ExpenseYTD of 1500 gives -300. The
    /// monthly fields do not feed into it.
    /// </summary>
    public decimal UnderOver => BudgetAnnualAmount - ExpenseYTD;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// EqualityComparer&lt;T&gt;.Default compares strings by value and decimals numerically, so
    /// reassigning an equal value is a no-op. CallerMemberName fills in the calling property's
    /// name, so each setter reports itself. The field is written before the event fires, so
    /// handlers read the new value. The return value tells a caller such as BudgetAnnualAmount
    /// whether to raise further events.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}

/// <summary>
/// Not an AuditableEntity: it records one change to another entity by type and id, with optional
/// JSON snapshots from before and after, plus restore details.
/// </summary>
public sealed class ChangeHistoryEntity
{
    public string ChangeHistoryId { get; set; } = UlidGenerator.NewUlid();
    public string EntityType { get; set; } = string.Empty;
    public string EntityId { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string? OrganizationId { get; set; }
    public string? BeforeJson { get; set; }
    public string? AfterJson { get; set; }
    public long ChangedAtUtc { get; set; }
    public string? ChangedByMemberId { get; set; }

    /// <summary>
    /// Not stored; it stays null after a load until assigned.
    /// </summary>
    [NotMapped]
    public string? ChangedByDisplayName { get; set; }

    public bool IsRestorable { get; set; }
    public long? RestoredAtUtc { get; set; }
    public string? RestoredByMemberId { get; set; }
}

/// <summary>
/// Links a deposit batch to an income record. The description and amount are kept on this row
/// itself, not read through IncomeId.
/// </summary>
public sealed class DepositBatchAllocationEntity : AuditableEntity
{
    public string DepositBatchAllocationId { get; set; } = UlidGenerator.NewUlid();
    public string OrganizationId { get; set; } = string.Empty;
    public string DepositBatchId { get; set; } = string.Empty;
    public string IncomeId { get; set; } = string.Empty;
    /// <summary>
    /// Has no initializer, so it is DateTime.MinValue until set.
    /// </summary>
    public DateTime DonationDate { get; set; }
    public string? DescriptionSnapshot { get; set; }
    public decimal AmountSnapshot { get; set; }
}

/// <summary>
/// One deposit into a bank account, with separate fields for posting and for reversal.
/// </summary>
public sealed class DepositBatchEntity : AuditableEntity
{
    public string DepositBatchId { get; set; } = UlidGenerator.NewUlid();
    public string OrganizationId { get; set; } = string.Empty;
    public string BankAccountId { get; set; } = string.Empty;
    public DateTime DepositDate { get; set; } = DateTime.Today;
    public string? Reference { get; set; }
    public decimal TotalAmount { get; set; }
    /// <summary>
    /// Non-nullable, so an unposted batch reads 0.
    /// </summary>
    public long PostedAtUtc { get; set; }
    public string? PostedByMemberId { get; set; }
    public bool IsReversed { get; set; }
    public long? ReversedAtUtc { get; set; }
    public string? ReversedByMemberId { get; set; }
    public string? ReversalReason { get; set; }
}

/// <summary>
/// Only EmailAddress and SendNotification are mapped; the name, selection and status properties are
/// filled in or computed in memory.
/// </summary>
public class DistinctEmailAddressesEntity
{
    [NotMapped]
    public string? MemberId { get; set; }

    [NotMapped]
    public string? FirstName { get; set; }

    [NotMapped]
    public string? LastName { get; set; }

    public string? EmailAddress { get; set; }
    public bool SendNotification { get; set; } = false;

    [NotMapped]
    public bool IsNotificationEligible => SendNotification;

    [NotMapped]
    public bool IsSelected { get; set; }

    /// <summary>
    /// Joins the non-blank name parts, so FirstName "A" with a null LastName gives "A", and two
    /// blank parts give an empty string.
    /// </summary>
    [NotMapped]
    public string DisplayName => string.Join(" ",
        new[] { FirstName, LastName }.Where(value => !string.IsNullOrWhiteSpace(value)));

    /// <summary>
    /// Derived from SendNotification through IsNotificationEligible, so it has no setter of its
    /// own.
    /// </summary>
    [NotMapped]
    public string NotificationStatus => IsNotificationEligible ? "Opted in" : "Opted out";
}

/// <summary>
/// Same shape as DistinctEmailAddressesEntity, with PhoneNumber, TypeOfPhone and SendNotification
/// as the mapped fields.
/// </summary>
public class DistinctPhoneNumbersEntity
{
    [NotMapped]
    public string? MemberId { get; set; }

    [NotMapped]
    public string? FirstName { get; set; }

    [NotMapped]
    public string? LastName { get; set; }

    public string? PhoneNumber { get; set; }
    public string? TypeOfPhone { get; set; }
    public bool SendNotification { get; set; } = false;

    [NotMapped]
    public bool IsNotificationEligible => SendNotification;

    [NotMapped]
    public bool IsSelected { get; set; }

    [NotMapped]
    public string DisplayName => string.Join(" ",
        new[] { FirstName, LastName }.Where(value => !string.IsNullOrWhiteSpace(value)));

    [NotMapped]
    public string NotificationStatus => IsNotificationEligible ? "Opted in" : "Opted out";
}
/// <summary>
/// One email address belonging to a member. Email is required at construction, and Member is an
/// optional reference to the member that MemberId names.
/// </summary>
public class EmailAddressEntity : AuditableEntity
{
    public string EmailAddressId { get; set; } = UlidGenerator.NewUlid();
    public string MemberId { get; set; } = string.Empty;
    public required string Email { get; set; }
    public bool IsPrimary { get; set; } = false;
    public bool SendNotification { get; set; } = false;
    public MemberEntity? Member { get; set; }
}
