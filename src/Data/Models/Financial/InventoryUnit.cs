/*
 * Defines the stored stock record for one product at one location, with data annotations giving
 * its key, required fields, column lengths and a text-typed status column. Besides the stored
 * columns, it carries an import record link and an IsDirty flag, both marked NotMapped and
 * JsonIgnore. Only IsDirty raises PropertyChanged, so changing any other property sends no
 * notification and leaves IsDirty as it was.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using CharitySync.Data.Models.Assets;
using CharitySync.Data.Models.Programs;

namespace CharitySync.Data.Models.Financial;

/// <summary>
/// Represents a specific quantity module tracked within one warehouse.
/// The stored quantity in each location is authoritative for that location.
/// </summary>
public class InventoryUnit : INotifyPropertyChanged
{
    /// <summary>
    /// Backing field for IsDirty; it starts false, so a newly constructed unit reads as clean.
    /// </summary>
    private bool _isDirty;

    [Key]
    public int Id { get; set; }

    [Required]
    [MaxLength(10)]
    public string LocationCode { get; set; } = string.Empty; // Foreign key reference

    [Required]
    [MaxLength(128)]
    public string ProductCode { get; set; } = string.Empty; // Foreign key reference

    [MaxLength(32)]
    public string BinLocation { get; set; } = string.Empty;

    public int Quantity { get; set; }

    [MaxLength(2048)]
    public string Notes { get; set; } = string.Empty;

    [MaxLength(32)]
    [Column("status", TypeName = "text")]
    public InventoryStockStatus Status { get; set; } = InventoryStockStatus.Available;

    /// <summary>
    /// This is not nullable and has no initializer, so it holds DateTime.MinValue until assigned.
    /// </summary>
    public DateTime FirstStockedLocalTimestamp { get; set; }

    public DateTime? LastStockedLocalTimestamp { get; set; }

    public DateTime? LastIssuedLocalTimestamp { get; set; }

    /// <summary>
    /// Set from the UTC clock when the object is constructed, not when it is saved; later edits
    /// leave it unchanged unless code assigns it.
    /// </summary>
    public DateTime LastModifiedUtc { get; set; } = DateTime.UtcNow;

    [MaxLength(256)]
    public string LastActor { get; set; } = string.Empty;

    public int? ImportRecordRowNumber { get; set; }

    public int? ImportedSourceRowNumber { get; set; }

    public DateTime? ImportedOriginalDateAcquired { get; set; }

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
            // Notifies only on a real change, so setting the same value twice raises one event.
            if (_isDirty != value)
            {
                _isDirty = value;
                OnPropertyChanged(nameof(IsDirty));
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
