using CharitySync.Helpers;

namespace CharitySync.Data.Entities;

/// <summary>
/// Represents an individual income record allocated to a fund.
/// </summary>
public class IncomeEntity : AuditableEntity
{
    /// <summary>
    /// Gets or sets the unique identifier for the income allocation record.
    /// </summary>
    public string IncomeId { get; set; } = UlidGenerator.NewUlid();

    /// <summary>
    /// Gets or sets the unique identifier for the related donor.
    /// </summary>
    public string? DonorId { get; set; }

    /// <summary>
    /// Gets or sets the unique identifier for the related donor type.
    /// </summary>
    public string DonorTypeId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the transaction amount allocated to the fund.
    /// </summary>
    public decimal Amount { get; set; }

    /// <summary>
    /// Gets or sets the unique identifier for the related payment method.
    /// </summary>
    public string PaymentMethodId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the deposit or transaction ID reference.
    /// </summary>
    public string? TransactionId { get; set; }

    /// <summary>
    /// Gets or sets the grouping identifier that binds multiple fund allocation rows from the same user entry.
    /// </summary>
    public string? IncomeGroupId { get; set; }

    /// <summary>
    /// Gets or sets the original fund identifier entered by the user for the allocation group.
    /// </summary>
    public string? EnteredFundId { get; set; }

    /// <summary>
    /// Gets or sets the original transaction total entered by the user for the allocation group.
    /// </summary>
    public decimal? IncomeGroupTotal { get; set; }

    /// <summary>
    /// Gets or sets the number of allocation rows in the source income group.
    /// </summary>
    public int? IncomeGroupAllocationCount { get; set; }

    /// <summary>
    /// Gets or sets the identifier of the fund receiving this allocation.
    /// </summary>
    public string? FundId { get; set; }

    /// <summary>
    /// Gets or sets the organization identifier isolated per server tenant.
    /// </summary>
    public string OrganizationId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the specific bank account identifier tied to this transaction allocation row.
    /// </summary>
    public string BankAccountId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets whether this transaction uses a donor restriction (true = Yes, false = No).
    /// </summary>
    public bool Restriction { get; set; }

    /// <summary>
    /// Gets or sets whether the financial transaction allocation row has been cleared/balanced in bookkeeping.
    /// </summary>
    public bool Cleared { get; set; }

    /// <summary>
    /// Gets or sets notes pertaining to the allocation row.
    /// </summary>
    public string? Notes { get; set; }

    /// <summary>
    /// Gets or sets the value of in-kind goods donated.
    /// </summary>
    public string? InKind { get; set; }

    /// <summary>
    /// Gets or sets the official donation date.
    /// </summary>
    public DateTime DonationDate { get; set; }

    /// <summary>
    /// Gets or sets the date the donation was formally deposited.
    /// </summary>
    public DateTime? DepositDate { get; set; }

    /// <summary>
    /// Gets or sets the bank deposit batch number used to group cash and check transactions.
    /// </summary>
    public string? DepositBatchId { get; set; }

    /// <summary>
    /// Gets or sets the immutable bank statement cycle that reconciled this income.
    /// </summary>
    public string? ReconciledBankStatementCycleId { get; set; }

    /// <summary>
    /// Gets or sets when this income was reconciled.
    /// </summary>
    public long? ReconciledAtUtc { get; set; }

    /// <summary>
    /// Gets or sets the unique identifier for the income category type selected by the user.
    /// </summary>
    public string? IncomeTypeId { get; set; }
}
