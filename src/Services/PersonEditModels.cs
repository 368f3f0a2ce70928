/*
 * Immutable records for a person's name, optional address and membership definition id.
 */
namespace CharitySync.Services;

public sealed record PeopleIntakeAddress(
    string? Address1, string? Address2, string? City, string? State, string? Zip);

public sealed record PeopleIntakePerson(
    string? FirstName, string? LastName, PeopleIntakeAddress? Address,
    string? MembershipDefinitionId);
