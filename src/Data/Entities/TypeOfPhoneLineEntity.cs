/*
 * A lookup of phone line type names with a land-line flag. The name must be set when the object is
 * created, and IsLandLine starts as false.
 */
using CharitySync.Helpers;

namespace CharitySync.Data.Entities;

public class TypeOfPhoneLineEntity : AuditableEntity
{
    public string TypeOfPhoneLineId { get; set; } = UlidGenerator.NewUlid();
    public required string TypeOfPhone { get; set; }
    public bool IsLandLine { get; set; } = false;
}
