/*
 * Defines the stored record of one merchandise movement at a location, keyed by a local integer id
 * and described by a transaction number, class, type, department, dates, quantity, money amounts,
 * closing details and source. The enum-valued class, department, type and source mode properties
 * are mapped to text-typed columns. InventoryItem and ImportRecord are marked NotMapped and
 * JsonIgnore, so neither is stored nor serialized with the row. As in InventoryUnit, only IsDirty
 * raises PropertyChanged.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using CharitySync.Data.Models.Assets;
using CharitySync.Data.Models.Entities;
using CharitySync.Data.Models.Programs;

namespace CharitySync.Data.Models.Financial;

/// <summary>
/// Represents an in-kind merchandise donation or outflow associated with a specific warehouse facility.
/// The external <see cref="TransactionNumber"/> identifies the document or line record, while
/// <see cref="WarehouseTransactionId"/> is the local database identity for this warehouse transaction.
/// Merchandise quantities are sign-free internally; direction comes from <see cref="Type"/>.
/// </summary>
public class MerchandiseTransaction : INotifyPropertyChanged
{
    private bool _isDirty;

    [Key]
    public int WarehouseTransactionId { get; set; }

    public int? ImportRecordRowNumber { get; set; }

    [Required]
    [MaxLength(10)]
    public string LocationCode { get; set; } = string.Empty; // Foreign key reference

    /// <summary>
    /// Required yet NotMapped: the initializer gives each transaction its own fresh, empty
    /// InventoryUnit, so the property is non-null after construction, but that unit is neither
    /// loaded from nor saved with this row.
    /// </summary>
    [Required]
    [NotMapped]
    [JsonIgnore]
    public InventoryUnit InventoryItem { get; set; } = new();

    [Required]
    [MaxLength(64)]
    public string TransactionNumber { get; set; } = string.Empty;

    [MaxLength(32)]
    [Column("transaction_class", TypeName = "text")]
    public MerchandiseTransactionClass TransactionClass { get; set; } = MerchandiseTransactionClass.Purchase;

    [MaxLength(256)]
    [Column("department", TypeName = "text")]
    public FinancialClassification Department { get; set; }

    /// <summary>
    /// Defaults to local midnight of the day the object is built; for example, an object built at
    /// 15:40 gets that same day at 00:00.
    /// </summary>
    public DateTime TransactionDate { get; set; } = DateTime.Now.Date;

    [MaxLength(128)]
    public string ProductCode { get; set; } = string.Empty; // Foreign key reference

    [Required]
    [MaxLength(2048)]
    public string ItemDescription { get; set; } = string.Empty;

    public int Quantity { get; set; }

    /// <summary>
    /// Amount and Cost are nullable, so a missing value stays null rather than reading as zero.
    /// </summary>
    public decimal? Amount { get; set; }

    public decimal? Cost { get; set; }

    [MaxLength(32)]
    [Column("type", TypeName = "text")]
    public MerchandiseTransactionType Type { get; set; } = MerchandiseTransactionType.Reception;

    [MaxLength(64)]
    public string Closed { get; set; } = string.Empty;

    [MaxLength(32)]
    public string UOM { get; set; } = string.Empty;

    public DateTime? DateClosed { get; set; }

    [MaxLength(256)]
    public string ClosedBy { get; set; } = string.Empty;

    [MaxLength(64)]
    public string ReferenceOrDocumentReference { get; set; } = string.Empty;

    [MaxLength(256)]
    public string ContactOrDonor { get; set; } = string.Empty;

    [MaxLength(4096)]
    public string Notes { get; set; } = string.Empty;

    [MaxLength(32)]
    [Column("source_mode", TypeName = "text")]
    public MerchandiseTransactionSourceMode SourceMode { get; set; } = MerchandiseTransactionSourceMode.Manual;

    [MaxLength(512)]
    public string SourceLabel { get; set; } = string.Empty;

    [NotMapped]
    [JsonIgnore]
    public ImportRecord? ImportRecord { get; set; }

    [NotMapped]
    [JsonIgnore]
    public bool IsDirty
    {
        get => _isDirty;
        set
        {
            if (_isDirty != value)
            {
                _isDirty = value;
                OnPropertyChanged(nameof(IsDirty));
            }
        }
    }

    /// <summary>
    /// Nullable here, unlike InventoryUnit.LastModifiedUtc, but it still starts at the UTC time of
    /// construction.
    /// </summary>
    public DateTime? LastModifiedUtc { get; set; } = DateTime.UtcNow;

    [MaxLength(256)]
    public string LastActor { get; set; } = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
