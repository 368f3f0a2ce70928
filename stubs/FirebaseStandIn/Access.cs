// Stand-in for the Firebase backend (not Firebase): who may do what, read from the stored tables
// (approved OrganizationMemberships, "Admin" organisation roles, the "Application Admin" role), and
// the canonical JSON (keys in ordinal order, no spaces) that hashes and fingerprints are taken over.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using static FirebaseStandIn.Store;

namespace FirebaseStandIn;

static class Access
{
    public static string? RoleName(Store store, string? roleId) =>
        store.Live("Roles").Select(item => item.Record).FirstOrDefault(role => Str(role, "RoleId") == roleId) is { } found ? Str(found, "RoleName") : null;

    public static bool IsApplicationAdmin(Store store, string? memberId) =>
        memberId is not null && store.Live("RoleToMemberXref").Any(item => Str(item.Record, "MemberId") == memberId &&
            string.Equals(RoleName(store, Str(item.Record, "RoleId")), "Application Admin", StringComparison.OrdinalIgnoreCase));

    /// <summary>Approved, live memberships of a member, in one organisation or in all.</summary>
    public static IEnumerable<JsonObject> Memberships(Store store, string? memberId, string? organizationId = null) =>
        memberId is null ? [] : store.Live("OrganizationMemberships").Select(item => item.Record)
            .Where(row => Str(row, "MemberId") == memberId && (organizationId is null || Str(row, "OrganizationId") == organizationId) &&
                Str(row, "Status") is "1" or "Approved");

    public static bool IsMember(Store store, string? memberId, string organizationId) =>
        IsApplicationAdmin(store, memberId) || Memberships(store, memberId, organizationId).Any();

    public static bool IsOrganizationAdmin(Store store, string? memberId, string organizationId) =>
        IsApplicationAdmin(store, memberId) || OrganizationAdmins(store, organizationId).Contains(memberId ?? "");

    public static HashSet<string> OrganizationAdmins(Store store, string organizationId)
    {
        var adminMemberships = store.Live("OrganizationMemberRoles").Select(item => item.Record)
            .Where(row => (RoleName(store, Str(row, "RoleId")) ?? "").Contains("Admin", StringComparison.OrdinalIgnoreCase))
            .Select(row => Str(row, "OrganizationMembershipId")).ToHashSet();
        return store.Live("OrganizationMemberships").Select(item => item.Record)
            .Where(row => Str(row, "OrganizationId") == organizationId && Str(row, "Status") is "1" or "Approved" &&
                adminMemberships.Contains(Str(row, "OrganizationMembershipId")))
            .Select(row => Str(row, "MemberId")!).ToHashSet();
    }

    /// <summary>Members of an organisation may read and write it; an organisation nobody belongs to
    /// yet may be set up by whoever creates it.</summary>
    public static bool Allowed(Store store, Caller caller, string organizationId) =>
        !string.IsNullOrWhiteSpace(organizationId) &&
        (!Rows(store.Org(organizationId), "OrganizationMemberships").Any(row => !Flag(row["record"], "IsDeleted")) ||
         IsMember(store, caller.MemberId, organizationId));
}

static class Canonical
{
    public static string Write(JsonNode? node)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream)) Emit(writer, node);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    static void Emit(Utf8JsonWriter writer, JsonNode? node)
    {
        switch (node)
        {
            case null: writer.WriteNullValue(); break;
            case JsonObject obj:
                writer.WriteStartObject();
                foreach (var (name, value) in obj.OrderBy(pair => pair.Key, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(name);
                    Emit(writer, value);
                }
                writer.WriteEndObject();
                break;
            case JsonArray array:
                writer.WriteStartArray();
                foreach (var item in array) Emit(writer, item);
                writer.WriteEndArray();
                break;
            default: node.WriteTo(writer); break;
        }
    }
}
