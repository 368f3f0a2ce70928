/*
 * Database row for a donation or pledge amount, optionally linked to a donor and an account, with
 * Arabic display labels that are computed rather than stored.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CharitySync.Database.Entities;

[Table("Income")]
public class Income
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int Id { get; set; }

    [Required]
    [StringLength(20)]
    public string Type { get; set; } = "Donation";

    [Required]
    public decimal Amount { get; set; }

    public int? DonorId { get; set; }

    public int? AccountId { get; set; }

    [Required]
    [DataType(DataType.Date)]
    public DateTime EntryDate { get; set; } = DateTime.Today;

    [StringLength(300)]
    public string? Note { get; set; }

    [NotMapped]
    public string TypeAr => Type == "Pledge" ? "تعهد" : "تبرع";

    [NotMapped]
    public string StatusAr { get; set; } = "مستلم";
}
