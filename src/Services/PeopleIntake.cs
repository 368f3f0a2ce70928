/*
 * Positional records describe a person intake: a draft bundles person, membership, email and phone
 * parts, a request wraps the same four parts with schema version, client version, command,
 * organization and source-view fields, and a stored record pairs a table name and id with raw
 * JSON.
 */
using System.Text.Json;

namespace CharitySync.Services;

public sealed record PeopleIntakeMembership(
    string DirectoryActivityStatus,
    string HouseholdId,
    int HouseholdRelationship,
    string DateOfBirth,
    int HouseholdGivingAccess);

public sealed record PeopleIntakeEmail(
    string Email,
    bool SendNotification);

public sealed record PeopleIntakePhone(
    string Number,
    string TypeOfPhoneLineId,
    string PhoneCarrierId,
    bool SendNotification);

public sealed record PeopleIntakeDraft(
    PeopleIntakePerson Person,
    PeopleIntakeMembership Membership,
    PeopleIntakeEmail Email,
    PeopleIntakePhone Phone);

public sealed record PeopleIntakeRequest(
    int SchemaVersion,
    string ClientVersion,
    string CommandId,
    string OrganizationId,
    string SourceView,
    PeopleIntakePerson Person,
    PeopleIntakeMembership Membership,
    PeopleIntakeEmail Email,
    PeopleIntakePhone Phone);

/// <summary>
/// Record stays an untyped JsonElement, so its fields are not checked against any schema here.
/// </summary>
public sealed record PeopleIntakeRecord(
    string TableName,
    string RecordId,
    JsonElement Record);
