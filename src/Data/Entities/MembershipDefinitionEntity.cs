/*
 * Holds a named membership definition in an organization, with an optional description, keyed by a
 * generated ULID.
 */
using System.ComponentModel.DataAnnotations;

namespace CharitySync.Data.Entities;

public class MembershipDefinitionEntity : AuditableEntity
{
    [Key]
    public string MembershipDefinitionId { get; set; } = Helpers.UlidGenerator.NewUlid();
    public string OrganizationId { get; set; } = string.Empty;
    public required string Name { get; set; }
    public string? Description { get; set; }
}
