using CharitySync.Data.Entities;

namespace CharitySync.Data.Repositories;

/// <summary>
/// Most members are scoped by organization id; phone carriers, phone line types, distinct phone
/// numbers and the unscoped email lookup are not.
/// </summary>
public interface IMemberRepository
{
    Task<List<PhoneCarrierEntity>> GetPhoneCarriersAsync();
    Task<List<TypeOfPhoneLineEntity>> GetTypesOfPhoneLinesAsync();
    Task<List<MembershipDefinitionEntity>> GetMembershipDefinitionsAsync(string organizationId);
    Task<List<HouseholdEntity>> GetHouseholdsAsync(string organizationId);
    Task<HouseholdEntity> AddHouseholdAsync(string organizationId, string name);
    Task<bool> AssignMemberHouseholdAsync(string organizationId, string memberId, string householdId);
    /// <summary>
    /// Household membership, relationship, birth date and giving access are set together in one
    /// call.
    /// </summary>
    Task<bool> UpdateMemberHouseholdSettingsAsync(
        string organizationId,
        string memberId,
        string householdId,
        HouseholdRelationshipType relationship,
        DateTime? dateOfBirth,
        HouseholdGivingAccessLevel givingAccess);
    Task<List<MembersPrimaryInformationViewEntity>> GetMembersAsync(string organizationId);
    Task<List<DistinctPhoneNumbersEntity>> GetDistinctPhoneNumbersAsync();
    /// <summary>
    /// Returns every matching member id, since one email may belong to several members; the
    /// organization variant narrows the match to one organization.
    /// </summary>
    Task<IReadOnlyList<string>> GetMemberIdsByEmailAsync(string email);
    Task<IReadOnlyList<string>> GetMemberIdsByEmailForOrganizationAsync(string email, string organizationId);
    Task<string> GetPeopleListColumnsJsonAsync(string organizationId);
    Task<MemberEntity> AddMemberAsync(MemberEntity member, PhoneNumberEntity phone, EmailAddressEntity email, string organizationId);
    Task<bool> UpdateMemberAsync(MemberEntity member, PhoneNumberEntity phone, EmailAddressEntity email);
    Task<bool> EnsureMemberOrganizationMembershipAsync(string organizationId, string memberId);
    Task<bool> RemoveMemberFromOrganizationAsync(string organizationId, string memberId);
    /// <summary>
    /// The default body throws NotSupportedException, so implementations that do not override it
    /// fail at call time instead of silently doing nothing.
    /// </summary>
    Task<bool> UpdateMemberDirectoryActivityAsync(string organizationId, string memberId, string activity)
        => throw new NotSupportedException("Directory activity updates are unavailable in this repository.");
}

/// <summary>
/// Every member here forwards directly to DatabaseContext with the same arguments, apart from the
/// renamed member-list calls and the removal call below.
/// </summary>
public sealed class MemberRepository : IMemberRepository
{
    private readonly DatabaseContext _database;
    public MemberRepository(DatabaseContext database) => _database = database;
    public Task<List<PhoneCarrierEntity>> GetPhoneCarriersAsync() => _database.GetPhoneCarriersAsync();
    public Task<List<TypeOfPhoneLineEntity>> GetTypesOfPhoneLinesAsync() => _database.GetTypesOfPhoneLinesAsync();
    public Task<List<MembershipDefinitionEntity>> GetMembershipDefinitionsAsync(string organizationId) => _database.GetMembershipDefinitionsAsync(organizationId);
    public Task<List<HouseholdEntity>> GetHouseholdsAsync(string organizationId) => _database.GetHouseholdsAsync(organizationId);
    public Task<HouseholdEntity> AddHouseholdAsync(string organizationId, string name) => _database.AddHouseholdAsync(organizationId, name);
    public Task<bool> AssignMemberHouseholdAsync(string organizationId, string memberId, string householdId) => _database.AssignMemberHouseholdAsync(organizationId, memberId, householdId);
    public Task<bool> UpdateMemberHouseholdSettingsAsync(string organizationId, string memberId, string householdId, HouseholdRelationshipType relationship, DateTime? dateOfBirth, HouseholdGivingAccessLevel givingAccess) => _database.UpdateMemberHouseholdSettingsAsync(organizationId, memberId, householdId, relationship, dateOfBirth, givingAccess);
    /// <summary>
    /// The interface name GetMembers maps to SelectMembersAsync; the same holds for distinct phone
    /// numbers.
    /// </summary>
    public Task<List<MembersPrimaryInformationViewEntity>> GetMembersAsync(string organizationId) => _database.SelectMembersAsync(organizationId);
    public Task<List<DistinctPhoneNumbersEntity>> GetDistinctPhoneNumbersAsync() => _database.SelectDistinctPhoneNumbersAsync();
    public Task<IReadOnlyList<string>> GetMemberIdsByEmailAsync(string email) => _database.GetMemberIdsByEmailAsync(email);
    public Task<IReadOnlyList<string>> GetMemberIdsByEmailForOrganizationAsync(string email, string organizationId) => _database.GetMemberIdsByEmailForOrganizationAsync(email, organizationId);
    public Task<string> GetPeopleListColumnsJsonAsync(string organizationId) => _database.GetPeopleListColumnsJsonAsync(organizationId);
    public Task<MemberEntity> AddMemberAsync(MemberEntity member, PhoneNumberEntity phone, EmailAddressEntity email, string organizationId) => _database.AddMemberAsync(member, phone, email, organizationId);
    public Task<bool> UpdateMemberAsync(MemberEntity member, PhoneNumberEntity phone, EmailAddressEntity email) => _database.UpdateMemberAsync(member, phone, email);
    public Task<bool> EnsureMemberOrganizationMembershipAsync(string organizationId, string memberId) => _database.EnsureMemberOrganizationMembershipAsync(organizationId, memberId);
    /// <summary>
    /// The third argument is always passed as null here, so callers of this repository cannot
    /// supply it.
    /// </summary>
    public Task<bool> RemoveMemberFromOrganizationAsync(string organizationId, string memberId) => _database.RemoveMemberFromOrganizationAsync(organizationId, memberId, null);
    /// <summary>
    /// This override replaces the throwing default, so directory activity updates work through this
    /// implementation.
    /// </summary>
    public Task<bool> UpdateMemberDirectoryActivityAsync(string organizationId, string memberId, string activity) => _database.UpdateMemberDirectoryActivityAsync(organizationId, memberId, activity);
}
