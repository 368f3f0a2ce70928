// Stand-in for the Firebase backend (not Firebase): the HTTPS functions at /functions/{name}, one per
// FirebaseSync endpoint setting, and the member and identity functions answered from stored tables.
// Licensing, entitlement, onboarding prices, checkout, purchase and licensed-organisation creation
// are always refused or unpaid here: nothing is sold and no licence key is ever made.
using System.Text;
using System.Text.Json.Nodes;
using static FirebaseStandIn.Store;

namespace FirebaseStandIn;

/// <summary>
/// Answers each named function by looking its handler up case-insensitively, reading the whole
/// request body once, and parsing it as a JSON object only when the content type mentions json;
/// malformed JSON there gives 400. The caller is then verified from its token inside store.Locked,
/// so verification and the handler's reads and writes of stored tables and user objects run
/// together under that lock, and a handler marked as signed-in gets 401 when no caller is found.
/// Call hands each handler the store, the context, the caller, the parsed body and the raw bytes
/// and text, with Value falling back from the body to the query string. ServeFile returns a stored
/// file only while its link has not expired and its path exists.
/// </summary>
sealed record Call(Store Store, HttpContext Http, Caller? Caller, JsonObject Body, byte[] Raw, string RawText)
{
    /// <summary>A request value from the JSON body or, for uploads, from the query string.</summary>
    public string? Value(string name) => Str(Body, name) ?? (Http.Request.Query.TryGetValue(name, out var value) ? value.ToString() : null);
}

static class Functions
{
    static readonly Dictionary<string, (bool SignedIn, Func<Call, IResult> Handler)> Handlers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["syncCommand"] = (true, Sync.Command),
        ["syncChanges"] = (true, Sync.Changes),
        ["syncSnapshot"] = (true, Sync.Snapshot),
        ["generationPublish"] = (true, Sync.Publish),
        ["financialConflictGroup"] = (true, Sync.Group),
        ["financialGroupCommand"] = (true, Sync.GroupCommand),
        ["syncUsageAdministration"] = (true, Usage.Administer),
        ["identityLink"] = (true, IdentityLink),
        ["memberBootstrap"] = (true, Bootstrap),
        ["passwordResetPolicy"] = (true, PasswordResetPolicy),
        ["passwordResetPreparation"] = (false, _ => Results.Json(new JsonObject { ["prepared"] = true })),
        ["memberIdentityReconciliation"] = (true, Reconcile),
        ["identityAudit"] = (true, IdentityAudit),
        ["orphanIdentityDisable"] = (true, DisableOrphan),
        ["personalDataExport"] = (true, Export),
        ["accountDeletionRequest"] = (true, RequestDeletion),
        ["memberDirectoryLink"] = (true, Organization.Invitations),
        ["organizationLifecycle"] = (true, Organization.Lifecycle),
        ["trainingDocuments"] = (true, Organization.TrainingDocuments),
        ["auditActivity"] = (true, Organization.AuditActivity),
        ["personIntake"] = (true, Organization.PersonIntake),
        ["notifications"] = (true, Organization.Notify),
        ["attendanceCheckIn"] = (true, Attendance.CheckIn),
        ["accountOnboarding"] = (true, _ => Err(403, "account_onboarding_unavailable")),
        ["organizationLicensing"] = (true, _ => Err(403, "organization_licensing_unavailable")),
        ["organizationEntitlements"] = (true, _ => Err(403, "organization_entitlements_unavailable")),
        ["createPaidCheckout"] = (true, Unpaid),
        ["purchaseSetup"] = (true, Unpaid),
        ["createLicensedOrganization"] = (true, Unpaid),
    };

    public static IResult Err(int status, string code) => Results.Json(new JsonObject { ["error"] = code }, statusCode: status);

    static IResult Unpaid(Call call) => Results.Json(new JsonObject
    {
        ["accepted"] = false, ["status"] = "Unpaid", ["error"] = "payment_not_available", ["commandId"] = call.Value("commandId"),
    }, statusCode: 402);

    public static async Task<JsonObject> ReadObjectAsync(HttpContext http)
    {
        var text = await new StreamReader(http.Request.Body).ReadToEndAsync();
        try { return JsonNode.Parse(text, Loose) as JsonObject ?? new JsonObject(Loose); }
        catch (System.Text.Json.JsonException) { return new JsonObject(Loose); }
    }

    public static async Task<IResult> DispatchAsync(Store store, HttpContext http, string name)
    {
        if (!Handlers.TryGetValue(name, out var function)) return Err(404, "function_not_found");
        using var buffer = new MemoryStream();
        await http.Request.Body.CopyToAsync(buffer);
        var raw = buffer.ToArray();
        var text = Encoding.UTF8.GetString(raw);
        JsonObject body = new(Loose);
        if (http.Request.ContentType?.Contains("json", StringComparison.OrdinalIgnoreCase) == true)
            try { body = JsonNode.Parse(text, Loose) as JsonObject ?? body; }
            catch (System.Text.Json.JsonException) { return Err(400, "invalid_json"); }
        return store.Locked(() =>
        {
            var caller = Identity.Verify(store, http);
            return function.SignedIn && caller is null
                ? Err(401, "unauthenticated")
                : function.Handler(new Call(store, http, caller, body, raw, text));
        });
    }

    public static IResult ServeFile(Store store, string token) => store.Locked(() =>
        Obj(store.State, "fileLinks")[token] is JsonObject link && Num(link, "expires") > Now() && File.Exists((string)link["path"]!)
            ? Results.File(File.ReadAllBytes((string)link["path"]!), (string?)link["contentType"], (string?)link["fileName"])
            : Results.NotFound());

    static IEnumerable<JsonObject> LiveOf(Store store, string table, string field, ICollection<string?> values) =>
        store.Live(table).Select(item => item.Record).Where(row => values.Contains(Str(row, field)));

    /// <summary>One copy per record id: the latest, where a record was written on two planes.</summary>
    static JsonArray Array(IEnumerable<JsonObject> rows, string key) =>
        new(rows.OrderByDescending(row => Num(row, "Version")).ThenByDescending(row => Num(row, "ServerUpdatedAtUtc")).DistinctBy(row => Str(row, key)).Select(row => (JsonNode)row.DeepClone()).ToArray());

    static List<string?> EmailOwners(Store store, string? email) =>
        store.Live("EmailAddresses").Select(item => item.Record)
            .Where(row => string.Equals(Str(row, "Email")?.Trim(), email?.Trim(), StringComparison.OrdinalIgnoreCase))
            .Select(row => Str(row, "MemberId")).Distinct().ToList();

    static bool MemberExists(Store store, string? memberId) =>
        memberId is not null && store.Live("Members").Any(item => Str(item.Record, "MemberId") == memberId);

    /// <summary>IdentityLinkEndpoint: links the verified caller to the one member holding its e-mail.</summary>
    static IResult IdentityLink(Call call)
    {
        var user = call.Caller!.User;
        if (!Flag(user, "emailVerified")) return Err(403, "verified_email_required");
        var owners = EmailOwners(call.Store, call.Caller.Email);
        if (owners.Count == 0) return Err(409, "member_email_not_found");
        if (owners.Count > 1) return Err(409, "member_email_not_unique");
        user["memberId"] = owners[0];
        return Results.Json(new JsonObject { ["linked"] = true, ["memberId"] = owners[0] });
    }

    /// <summary>MemberBootstrapEndpoint: the linked member's own rows, organisations and roles.</summary>
    static IResult Bootstrap(Call call)
    {
        var (store, memberId) = (call.Store, call.Caller!.MemberId);
        var member = store.Live("Members").Select(item => item.Record).Where(row => Str(row, "MemberId") == memberId)
            .MaxBy(row => Num(row, "Version"));
        if (member is null) return Results.Json(new JsonObject { ["schemaVersion"] = 3, ["member"] = null });
        var memberships = store.Live("OrganizationMemberships").Select(item => item.Record).Where(row => Str(row, "MemberId") == memberId).ToList();
        var organizationIds = memberships.Select(row => Str(row, "OrganizationId")).ToHashSet();
        var organizations = store.Live("Organizations").Select(item => item.Record)
            .Where(row => Access.IsApplicationAdmin(store, memberId) || organizationIds.Contains(Str(row, "OrganizationId")));
        var memberRoles = LiveOf(store, "OrganizationMemberRoles", "OrganizationMembershipId",
            memberships.Select(row => Str(row, "OrganizationMembershipId")).ToHashSet()).ToList();
        var directRoles = LiveOf(store, "RoleToMemberXref", "MemberId", [memberId]).ToList();
        var roleIds = memberRoles.Concat(directRoles).Select(row => Str(row, "RoleId")).ToHashSet();
        return Results.Json(new JsonObject
        {
            ["schemaVersion"] = 3, ["minimumClientVersion"] = "1.0.0", ["member"] = member.DeepClone(),
            ["requiresPasswordReset"] = Flag(call.Caller.User, "requiresPasswordReset"),
            ["emailAddresses"] = Array(LiveOf(store, "EmailAddresses", "MemberId", [memberId]), "EmailAddressId"),
            ["organizations"] = Array(organizations, "OrganizationId"),
            ["organizationMemberships"] = Array(memberships, "OrganizationMembershipId"),
            ["households"] = Array(LiveOf(store, "Households", "HouseholdId", memberships.Select(row => Str(row, "HouseholdId")).ToHashSet()), "HouseholdId"),
            ["organizationMemberRoles"] = Array(memberRoles, "OrganizationMemberRoleId"),
            ["roles"] = Array(LiveOf(store, "Roles", "RoleId", roleIds), "RoleId"),
            ["roleToMemberXrefs"] = Array(directRoles, "RoleToMemberXrefId"),
            ["roleToViewXrefs"] = Array(LiveOf(store, "RoleToViewXref", "RoleId", roleIds), "RoleToViewXrefId"),
            ["viewNames"] = Array(store.Live("ViewNames").Select(item => item.Record), "ViewNameId"),
        });
    }

    /// <summary>The caller manages a member's sign-in when it is that member, an Application Admin,
    /// or an administrator of an organisation the member belongs to.</summary>
    static bool ManagesMember(Store store, Caller caller, string? memberId) =>
        caller.MemberId == memberId || Access.IsApplicationAdmin(store, caller.MemberId) ||
        Access.Memberships(store, memberId).Any(row => Access.IsOrganizationAdmin(store, caller.MemberId, Str(row, "OrganizationId")!));

    static List<JsonObject> UsersOf(Store store, string? memberId) =>
        store.Users.Select(pair => pair.Value!.AsObject()).Where(user => memberId is not null && (string?)user["memberId"] == memberId).ToList();

    /// <summary>PasswordResetPolicyEndpoint: {memberId, required}; a member may clear, not set, its own flag.</summary>
    static IResult PasswordResetPolicy(Call call)
    {
        var memberId = Str(call.Body, "memberId");
        if (!ManagesMember(call.Store, call.Caller!, memberId) ||
            memberId == call.Caller!.MemberId && Flag(call.Body, "required") && !Access.IsApplicationAdmin(call.Store, memberId))
            return Err(403, "member_identity_not_authorized");
        var users = UsersOf(call.Store, memberId);
        if (users.Count == 0) return Err(404, "member_identity_not_found");
        foreach (var user in users) user["requiresPasswordReset"] = Flag(call.Body, "required");
        return Results.Json(new JsonObject { ["updated"] = true, ["required"] = Flag(call.Body, "required") });
    }

    /// <summary>MemberIdentityReconciliationEndpoint: makes, moves or confirms the one sign-in of a
    /// member for its saved e-mail.</summary>
    static IResult Reconcile(Call call)
    {
        var store = call.Store;
        var (memberId, email) = (Str(call.Body, "memberId"), Str(call.Body, "email")?.Trim().ToLowerInvariant());
        if (!ManagesMember(store, call.Caller!, memberId)) return Err(403, "member_identity_not_authorized");
        var owners = EmailOwners(store, email);
        if (owners.Count == 0) return Err(409, "member_email_not_found");
        if (!owners.Contains(memberId)) return Err(409, "member_email_mismatch");
        if (owners.Count > 1) return Err(409, "member_email_not_unique");
        if (!Access.Memberships(store, memberId).Any() && !Access.IsApplicationAdmin(store, memberId)) return Err(409, "approved_organization_required");
        var linked = UsersOf(store, memberId);
        if (linked.Count > 1) return Err(409, "multiple_member_identities");
        var holder = Identity.ByEmail(store, email);
        if (holder is not null && (string?)holder["memberId"] is { } other && other != memberId) return Err(409, "firebase_email_in_use");
        bool created = false, changed = false;
        var user = linked.FirstOrDefault() ?? holder;
        if (user is null)
        {
            user = Identity.CreateUser(store.Users, email!, null, verified: true);
            created = true;
        }
        else if (!string.Equals((string?)user["email"], email, StringComparison.OrdinalIgnoreCase))
        {
            if (holder is not null && holder != user) return Err(409, "firebase_email_in_use");
            user["email"] = email;
            changed = true;
        }
        user["memberId"] = memberId;
        return Results.Json(new JsonObject
        {
            ["memberId"] = memberId, ["email"] = email, ["identityCreated"] = created, ["emailChanged"] = changed,
            ["requiresPasswordSetup"] = user["hash"] is null,
        });
    }

    static bool Orphaned(Store store, JsonObject user) =>
        !MemberExists(store, (string?)user["memberId"]) || !Access.Memberships(store, (string?)user["memberId"]).Any() &&
        !Access.IsApplicationAdmin(store, (string?)user["memberId"]);

    /// <summary>IdentityAuditEndpoint: the sign-ins of an organisation's members, and for an
    /// Application Admin also the sign-ins no member holds any more.</summary>
    static IResult IdentityAudit(Call call)
    {
        var (store, organizationId) = (call.Store, Str(call.Body, "organizationId") ?? "");
        if (!Access.IsOrganizationAdmin(store, call.Caller!.MemberId, organizationId)) return Err(403, "organization_administrator_required");
        var applicationAdmin = Access.IsApplicationAdmin(store, call.Caller.MemberId);
        var since = Now() - 30L * 24 * 3600 * 1000;
        var audit = Arr(store.Org(organizationId), "audit").Select(line => line!.AsObject()).Where(line => Num(line, "ChangedAtUtc") >= since).ToList();
        var items = store.Users.Select(pair => pair.Value!.AsObject())
            .Select(user => (User: user, Orphan: Orphaned(store, user), MemberId: (string?)user["memberId"]))
            .Where(item => item.Orphan ? applicationAdmin : Access.Memberships(store, item.MemberId, organizationId).Any())
            .Select(item =>
            {
                var changes = audit.Where(line => (string?)line["ChangedByMemberId"] == item.MemberId && item.MemberId is not null).ToList();
                return (JsonNode)new JsonObject
                {
                    ["uid"] = (string)item.User["uid"]!, ["email"] = (string?)item.User["email"], ["memberId"] = item.MemberId ?? "",
                    ["status"] = item.Orphan ? "orphaned_member" : "healthy", ["disabled"] = Flag(item.User, "disabled"),
                    ["detail"] = item.Orphan ? "No active member holds this sign-in." : "Linked to an active member of this organization.",
                    ["lastSignInAtUtc"] = (string?)item.User["lastSignInAtUtc"], ["createdAtUtc"] = (string?)item.User["createdAtUtc"],
                    ["recordedChangesLast30Days"] = changes.Count,
                    ["lastRecordedChangeAtUtc"] = changes.Count == 0 ? null : changes.Max(line => Num(line, "ChangedAtUtc")),
                    ["recordedChangeBreakdown"] = changes.Count == 0 ? "No recorded changes"
                        : string.Join(", ", changes.GroupBy(line => (string?)line["TableName"]).Select(group => $"{group.Key}: {group.Count()}")),
                };
            }).ToArray();
        return Results.Json(new JsonObject { ["identities"] = new JsonArray(items) });
    }

    /// <summary>OrphanIdentityDisableEndpoint: {uid}, for Application Admins, orphaned sign-ins only.</summary>
    static IResult DisableOrphan(Call call)
    {
        if (!Access.IsApplicationAdmin(call.Store, call.Caller!.MemberId)) return Err(403, "application_administrator_required");
        if (call.Store.Users[Str(call.Body, "uid") ?? ""] is not JsonObject user) return Err(404, "identity_not_found");
        if (!Orphaned(call.Store, user)) return Err(409, "identity_not_orphaned");
        user["disabled"] = true;
        Arr(user, "refreshTokens").Clear();
        return Results.Json(new JsonObject { ["disabled"] = true });
    }

    /// <summary>PersonalDataExportEndpoint: the caller's account and every stored row of its member.</summary>
    static IResult Export(Call call)
    {
        var (store, user, memberId) = (call.Store, call.Caller!.User, call.Caller.MemberId);
        var rows = new JsonObject();
        foreach (var (key, org) in store.Orgs)
            foreach (var row in Rows(org!.AsObject()).Where(row => memberId is not null && Str(row["record"], "MemberId") == memberId))
                Arr(rows, (string)row["table"]!).Add(row["record"]!.DeepClone());
        return Results.Json(new JsonObject
        {
            ["exportedAtUtc"] = Now(),
            ["account"] = new JsonObject
            {
                ["uid"] = (string)user["uid"]!, ["email"] = (string?)user["email"], ["emailVerified"] = Flag(user, "emailVerified"),
                ["createdAtUtc"] = (string?)user["createdAtUtc"], ["lastSignInAtUtc"] = (string?)user["lastSignInAtUtc"], ["memberId"] = memberId,
            },
            ["records"] = rows,
        });
    }

    /// <summary>AccountDeletionRequestEndpoint: recorded for an operator and the caller's sign-in
    /// disabled, unless the caller is the last Application Admin or the last administrator of an organisation.</summary>
    static IResult RequestDeletion(Call call)
    {
        var (store, memberId) = (call.Store, call.Caller!.MemberId);
        if (Access.IsApplicationAdmin(store, memberId) &&
            !store.Users.Any(pair => (string?)pair.Value!["memberId"] is { } other && other != memberId && Access.IsApplicationAdmin(store, other)))
            return Err(409, "final_application_administrator_transfer_required");
        if (Access.Memberships(store, memberId).Any(row => Access.OrganizationAdmins(store, Str(row, "OrganizationId")!) is { } admins &&
                admins.Contains(memberId!) && admins.Count == 1))
            return Err(409, "final_organization_administrator_transfer_required");
        var id = NewId();
        store.Record("deletion-requests", id, new JsonObject
        {
            ["requestId"] = id, ["uid"] = call.Caller.Uid, ["email"] = call.Caller.Email, ["memberId"] = memberId, ["requestedAtUtc"] = Now(),
        });
        call.Caller.User["disabled"] = true;
        Arr(call.Caller.User, "refreshTokens").Clear();
        return Results.Json(new JsonObject { ["accepted"] = true, ["message"] = "Your deletion request was recorded for review." });
    }
}
