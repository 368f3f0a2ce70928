// Stand-in for the Firebase backend (not Firebase): the organisation functions — invitations,
// closure lifecycle, training documents and signatures (files in the data folder), audit activity,
// person intake, and the notification gateway (dispatches recorded in notifications/, not sent).
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static FirebaseStandIn.Store;

namespace FirebaseStandIn;

/// <summary>
/// Each public handler takes a Call, checks the caller with the Access helpers, reads or changes
/// JSON held in the store, and answers with Results.Json or a status and error code from
/// Functions.Err. Invitations live in one shared map, expire 14 days after creation, and on accept
/// go through Join, which adds the membership and role rows with store.Put. Closure requests form a
/// per-organization history in which only the latest entry can move, from Pending to
/// ApprovedForClosure to Archived to Restored; archiving and restoring also rewrite the
/// Organizations row through SetLifecycle. Person intake keys each command by uid and commandId and
/// compares request hashes, so a repeated identical command gets back its earlier result and a
/// changed one is rejected.
/// </summary>
static class Organization
{
    static IResult Err(int status, string code) => Functions.Err(status, code);

    static string? OrganizationName(Store store, string? organizationId) =>
        store.Live("Organizations").Select(item => item.Record).FirstOrDefault(row => Str(row, "OrganizationId") == organizationId) is { } row
            ? Str(row, "Name") : null;

    /// <summary>MemberDirectoryLinkEndpoint: create, list, listSent, cancel, accept and decline.</summary>
    public static IResult Invitations(Call call)
    {
        var (store, caller, body) = (call.Store, call.Caller!, call.Body);
        var invitations = Obj(store.State, "invitations");
        var organizationId = Str(body, "organizationId") ?? "";
        var now = Now();
        JsonObject? Own(string? id) => invitations[id ?? ""] is JsonObject found && Str(found, "status") == "Pending" &&
            Num(found, "expiresAtUtc") > now ? found : null;
        switch (Str(body, "operation"))
        {
            case "create":
                var email = Str(body, "email")?.Trim().ToLowerInvariant();
                if (string.IsNullOrWhiteSpace(email) || !email.Contains('@') || OrganizationName(store, organizationId) is null)
                    return Err(400, "invalid_organization_invitation_request");
                if (!Access.IsOrganizationAdmin(store, caller.MemberId, organizationId)) return Err(403, "organization_administrator_required");
                var id = NewId();
                invitations[id] = new JsonObject
                {
                    ["invitationId"] = id, ["organizationId"] = organizationId, ["email"] = email, ["initialRoleId"] = Str(body, "initialRoleId"),
                    ["status"] = "Pending", ["createdByMemberId"] = caller.MemberId, ["createdAtUtc"] = now, ["expiresAtUtc"] = now + 14L * 24 * 3600 * 1000,
                };
                return Results.Json(new JsonObject { ["invitationId"] = id });
            case "list":
                return Results.Json(new JsonObject
                {
                    ["invitations"] = new JsonArray(invitations.Select(pair => Own(pair.Key)).OfType<JsonObject>()
                        .Where(item => string.Equals(Str(item, "email"), caller.Email, StringComparison.OrdinalIgnoreCase))
                        .Select(item => (JsonNode)new JsonObject
                        {
                            ["invitationId"] = Str(item, "invitationId"), ["organizationId"] = Str(item, "organizationId"),
                            ["organizationName"] = OrganizationName(store, Str(item, "organizationId")) ?? "", ["expiresAtUtc"] = Num(item, "expiresAtUtc"),
                            ["initialRoleName"] = Access.RoleName(store, Str(item, "initialRoleId")),
                        }).ToArray()),
                });
            case "listSent":
                if (!Access.IsOrganizationAdmin(store, caller.MemberId, organizationId)) return Err(403, "organization_administrator_required");
                return Results.Json(new JsonObject
                {
                    ["invitations"] = new JsonArray(invitations.Select(pair => pair.Value!.AsObject())
                        .Where(item => Str(item, "organizationId") == organizationId).OrderByDescending(item => Num(item, "createdAtUtc"))
                        .Select(item => (JsonNode)new JsonObject
                        {
                            ["invitationId"] = Str(item, "invitationId"), ["emailHint"] = Regex.Replace(Str(item, "email")!, "(?<=^.).*(?=@)", "***"),
                            ["status"] = Str(item, "status") == "Pending" && Num(item, "expiresAtUtc") <= now ? "Expired" : Str(item, "status"),
                            ["createdAtUtc"] = Num(item, "createdAtUtc"), ["expiresAtUtc"] = Num(item, "expiresAtUtc"),
                            ["initialRoleName"] = Access.RoleName(store, Str(item, "initialRoleId")),
                        }).ToArray()),
                });
            case "cancel":
                if (!Access.IsOrganizationAdmin(store, caller.MemberId, organizationId)) return Err(403, "organization_administrator_required");
                if (Own(Str(body, "invitationId")) is not { } cancelled || Str(cancelled, "organizationId") != organizationId)
                    return Err(404, "organization_invitation_not_found");
                cancelled["status"] = "Cancelled";
                return Results.Json(new JsonObject { ["cancelled"] = true });
            case "accept" or "decline":
                var invitation = invitations[Str(body, "invitationId") ?? ""] as JsonObject;
                if (invitation is null || Str(invitation, "status") != "Pending" ||
                    !string.Equals(Str(invitation, "email"), caller.Email, StringComparison.OrdinalIgnoreCase))
                    return Err(404, "organization_invitation_not_found");
                if (Num(invitation, "expiresAtUtc") <= now) return Err(410, "organization_invitation_expired");
                if (Str(body, "operation") == "decline")
                {
                    invitation["status"] = "Declined";
                    return Results.Json(new JsonObject { ["accepted"] = false });
                }
                if (caller.MemberId is null) return Err(409, "member_identity_required");
                Join(store, caller.MemberId, Str(invitation, "organizationId")!, Str(invitation, "initialRoleId"), Str(invitation, "invitationId")!);
                invitation["status"] = "Accepted";
                return Results.Json(new JsonObject { ["accepted"] = true });
            default:
                return Err(400, "invalid_organization_invitation_request");
        }
    }

    /// <summary>Adds the approved membership (and its first role) that an accepted invitation grants.</summary>
    static void Join(Store store, string memberId, string organizationId, string? roleId, string commandId)
    {
        var membership = Access.Memberships(store, memberId, organizationId).FirstOrDefault();
        var membershipId = Str(membership, "OrganizationMembershipId") ?? NewId();
        JsonObject Audit(JsonObject record) => Stamp(record, 1, commandId, created: true);
        if (membership is null)
            store.Put(organizationId, "OrganizationMemberships", membershipId, Audit(new JsonObject
            {
                ["OrganizationMembershipId"] = membershipId, ["OrganizationId"] = organizationId, ["MemberId"] = memberId, ["Status"] = 1,
                ["DirectoryActivityStatus"] = "Active", ["HouseholdRelationship"] = 0, ["HouseholdGivingAccess"] = 0, ["CanCheckInHouseholdMembers"] = false,
            }), commandId, "OrganizationAccessView", memberId, "UpsertTable");
        if (roleId is not null && Access.RoleName(store, roleId) is not null)
        {
            var id = NewId();
            store.Put(organizationId, "OrganizationMemberRoles", id, Audit(new JsonObject
            {
                ["OrganizationMemberRoleId"] = id, ["OrganizationMembershipId"] = membershipId, ["RoleId"] = roleId,
            }), commandId, "OrganizationAccessView", memberId, "UpsertTable");
        }
    }

    /// <summary>OrganizationLifecycleEndpoint: status, request, cancel, approve, reject, archive, restore.</summary>
    public static IResult Lifecycle(Call call)
    {
        var (store, caller, body) = (call.Store, call.Caller!, call.Body);
        var organizationId = Str(body, "organizationId") ?? "";
        if (OrganizationName(store, organizationId) is null) return Err(404, "organization_not_found");
        var state = Obj(Obj(store.State, "lifecycle"), organizationId);
        var history = Arr(state, "history");
        var latest = history.LastOrDefault()?.AsObject();
        var action = Str(body, "action");
        var now = Now();
        var appAdmin = Access.IsApplicationAdmin(store, caller.MemberId);
        if (action == "status" ? !Access.IsMember(store, caller.MemberId, organizationId) : !Access.IsOrganizationAdmin(store, caller.MemberId, organizationId))
            return Err(403, "organization_lifecycle_not_authorized");
        JsonObject? Open(string status) => latest is not null && Str(latest, "RequestId") == Str(body, "requestId") && Str(latest, "Status") == status ? latest : null;
        void Step(JsonObject request, string status, string? who, string? at)
        {
            request["Status"] = status;
            request["UpdatedAtUtc"] = now;
            if (who is not null) { request[who] = caller.MemberId; request[at!] = now; }
        }
        switch (action)
        {
            case "status": break;
            case "request":
                if (latest is not null && Str(latest, "Status") is "Pending" or "ApprovedForClosure") return Err(409, "organization_closure_request_already_pending");
                history.Add(new JsonObject
                {
                    ["RequestId"] = Str(body, "requestId") ?? NewId(), ["OrganizationId"] = organizationId, ["Status"] = "Pending",
                    ["RequestedByMemberId"] = caller.MemberId, ["RequestedAtUtc"] = now, ["UpdatedAtUtc"] = now,
                    ["BackupSha256"] = Str(body, "backupSha256"), ["AssessmentSha256"] = Str(body, "assessmentSha256"), ["Reason"] = Str(body, "reason") ?? "",
                    ["ReviewedByMemberId"] = null, ["ReviewedAtUtc"] = null,
                });
                break;
            case "cancel" when Open("Pending") is { } pending: Step(pending, "Cancelled", null, null); break;
            case "approve" or "reject" or "archive" or "restore" when !appAdmin: return Err(403, "application_administrator_required");
            case "approve" when Open("Pending") is { } pending: Step(pending, "ApprovedForClosure", "ReviewedByMemberId", "ReviewedAtUtc"); break;
            case "reject" when Open("Pending") is { } pending: Step(pending, "Rejected", "ReviewedByMemberId", "ReviewedAtUtc"); break;
            case "archive" when Open("ApprovedForClosure") is { } approved:
                Step(approved, "Archived", "ArchivedByMemberId", "ArchivedAtUtc");
                SetLifecycle(store, organizationId, "Archived", caller, "ArchivedAtUtc", "ArchivedByMemberId");
                state["archiveExecuted"] = true;
                break;
            case "restore" when Open("Archived") is { } archived:
                Step(archived, "Restored", "RestoredByMemberId", "RestoredAtUtc");
                SetLifecycle(store, organizationId, "Active", caller, "RestoredAtUtc", "RestoredByMemberId");
                state["archiveExecuted"] = false;
                break;
            default: return Err(404, "organization_closure_request_not_found");
        }
        return Results.Json(new JsonObject
        {
            ["current"] = history.LastOrDefault()?.DeepClone(), ["historyCount"] = history.Count, ["archiveExecuted"] = Flag(state, "archiveExecuted"),
        });
    }

    static void SetLifecycle(Store store, string organizationId, string status, Caller caller, string at, string by)
    {
        var row = store.Row(organizationId, "Organizations", organizationId)?["record"]?.DeepClone().AsObject();
        if (row is null) return;
        row["LifecycleStatus"] = status;
        row[at] = Now() / 1000;
        row[by] = caller.MemberId;
        var commandId = NewId();
        store.Put(organizationId, "Organizations", organizationId, Stamp(row, Num(row, "Version") + 1, commandId), commandId, "OrganizationAccessView", caller.MemberId, "UpsertTable");
    }

    static readonly string[] DocumentTypes = [".pdf", ".docx", ".pptx", ".xlsx", ".png", ".jpg", ".jpeg", ".txt"];
    static bool SafeId(string? value) => value is not null && Regex.IsMatch(value, "^[A-Za-z0-9_-]{1,128}$");

    /// <summary>TrainingDocumentEndpoint: list, upload, view, delete and the signature actions.</summary>
    public static IResult TrainingDocuments(Call call)
    {
        var (store, caller) = (call.Store, call.Caller!);
        var (organizationId, sessionId, documentId, attendanceId) =
            (call.Value("organizationId"), call.Value("trainingSessionId"), call.Value("documentId"), call.Value("attendanceId"));
        if (!SafeId(organizationId) || !SafeId(sessionId)) return Err(400, "invalid_training_document_request");
        if (!Access.IsMember(store, caller.MemberId, organizationId!)) return Err(403, "training_document_not_authorized");
        var documents = Obj(Obj(Obj(store.State, "trainingDocuments"), organizationId!), sessionId!);
        var folder = Path.Combine(store.Dir, "files", organizationId!, sessionId!);
        Directory.CreateDirectory(folder);
        var action = call.Value("action");
        if (action?.StartsWith("signature_") == true && !SafeId(attendanceId) || action is "upload" or "view" or "delete" && !SafeId(documentId))
            return Err(400, "invalid_training_document_request");
        var signature = Path.Combine(folder, "signature-" + attendanceId + ".png");
        switch (action)
        {
            case "list":
                return Results.Json(new JsonObject { ["documents"] = new JsonArray(documents.Select(pair => pair.Value!.DeepClone()).ToArray()) });
            case "upload":
                var fileName = Path.GetFileName(call.Value("fileName") ?? "");
                if (!DocumentTypes.Contains(Path.GetExtension(fileName).ToLowerInvariant())) return Err(415, "training_document_type_not_supported");
                if (call.Raw.Length == 0 || call.Raw.Length > 15L * 1024 * 1024) return Err(400, "training_document_content_invalid");
                if (documents[documentId!] is not null) return Err(409, "training_document_already_exists");
                if (documents.Count >= 25) return Err(409, "training_document_session_limit_reached");
                File.WriteAllBytes(Path.Combine(folder, documentId!), call.Raw);
                documents[documentId!] = new JsonObject
                {
                    ["documentId"] = documentId, ["fileName"] = fileName, ["contentType"] = call.Http.Request.ContentType ?? "application/octet-stream",
                    ["sizeBytes"] = call.Raw.Length, ["uploadedAtUtc"] = Now(), ["uploadedByMemberId"] = caller.MemberId ?? "",
                };
                return Results.Json(new JsonObject { ["uploaded"] = true });
            case "view":
                if (documents[documentId!] is not JsonObject document) return Err(404, "training_document_not_found");
                var token = NewId();
                Obj(store.State, "fileLinks")[token] = new JsonObject
                {
                    ["path"] = Path.Combine(folder, documentId!), ["contentType"] = Str(document, "contentType"), ["fileName"] = Str(document, "fileName"),
                    ["expires"] = Now() + 15 * 60 * 1000,
                };
                return Results.Json(new JsonObject { ["url"] = $"{call.Http.Request.Scheme}://{call.Http.Request.Host}/files/{token}" });
            case "delete":
                File.Delete(Path.Combine(folder, documentId!));
                return Results.Json(new JsonObject { ["deleted"] = documents.Remove(documentId!) });
            case "signature_upload":
                if (call.Raw.Length == 0 || call.Raw.Length > 1024 * 1024) return Err(400, "training_signature_invalid");
                File.WriteAllBytes(signature, call.Raw);
                return Results.Json(new JsonObject { ["uploaded"] = true });
            case "signature_download":
                return File.Exists(signature) ? Results.Bytes(File.ReadAllBytes(signature), "image/png") : Err(404, "training_signature_not_found");
            case "signature_delete":
                var existed = File.Exists(signature);
                File.Delete(signature);
                return Results.Json(new JsonObject { ["deleted"] = existed });
            default:
                return Err(400, "invalid_training_document_request");
        }
    }

    /// <summary>AuditActivityEndpoint: the newest accepted changes of an organisation.</summary>
    public static IResult AuditActivity(Call call)
    {
        var organizationId = Str(call.Body, "organizationId") ?? "";
        if (!Access.IsMember(call.Store, call.Caller!.MemberId, organizationId)) return Err(403, "organization_not_authorized");
        var limit = (int)Math.Clamp(Num(call.Body, "limit"), 1, 200);
        var lines = Arr(call.Store.Org(organizationId), "audit").Reverse().Take(limit).Select(line => line!.DeepClone()).ToArray();
        return Results.Json(new JsonObject { ["activity"] = new JsonArray(lines) });
    }

    /// <summary>NotificationGateway:Endpoint: e-mail, text and call dispatches, recorded once per id.</summary>
    public static IResult Notify(Call call)
    {
        var body = call.Body;
        var (organizationId, dispatchId, kind) = (Str(body, "organizationId") ?? "", Str(body, "dispatchId"), Str(body, "kind"));
        if (!SafeId(dispatchId) || kind is not ("email" or "sms" or "call") || string.IsNullOrWhiteSpace(Str(body, "to")) ||
            string.IsNullOrWhiteSpace(Str(body, "message")))
            return Err(400, "invalid_notification");
        if (!Access.IsMember(call.Store, call.Caller!.MemberId, organizationId)) return Err(403, "organization_not_authorized");
        var record = body.DeepClone().AsObject();
        record["senderUid"] = call.Caller.Uid;
        record["recordedAtUtc"] = DateTimeOffset.UtcNow.ToString("O");
        call.Store.Record("notifications", dispatchId!, record);
        return Results.Json(new JsonObject { ["accepted"] = true, ["dispatchId"] = dispatchId, ["delivered"] = false }, statusCode: 202);
    }

    /// <summary>PersonIntakeEndpoint: POST admits one new person (member, membership, e-mail, phone)
    /// under ids derived from the caller and command; PUT only tells what became of a command.</summary>
    public static IResult PersonIntake(Call call)
    {
        var store = call.Store;
        var (uid, actor) = (call.Caller!.Uid, call.Caller.MemberId);
        var request = (JsonNode.Parse(call.RawText) as JsonObject)!;
        var (commandId, organizationId) = (Str(request, "commandId"), Str(request, "organizationId"));
        if (!SafeId(commandId) || !SafeId(organizationId) || request["person"] is not JsonObject person || request["membership"] is not JsonObject membership)
            return Err(400, "invalid_person_intake_request");
        var requestHash = Hash(Canonical.Write(new JsonObject { ["uid"] = uid, ["request"] = request.DeepClone() }));
        var proof = new JsonObject
        {
            ["schemaVersion"] = 1, ["commandId"] = commandId, ["organizationId"] = organizationId, ["requestHash"] = requestHash,
            ["actorUid"] = uid, ["actorMemberId"] = actor,
        };
        var done = Obj(store.Org(organizationId!), "intake");
        if (done[uid + ":" + commandId] is JsonObject earlier)
        {
            if (Str(earlier, "requestHash") != requestHash) return Rejected(proof, "command_id_reused");
            var again = earlier.DeepClone().AsObject();
            again["duplicate"] = true;
            return Results.Json(again);
        }
        if (call.Http.Request.Method == "PUT")
        {
            proof["outcome"] = "Unknown";
            return Results.Json(proof);
        }
        if (actor is null || !Access.IsMember(store, actor, organizationId!)) return Rejected(proof, "organization_access_denied");
        var now = Now();
        string Derived(string kind) => kind + "-" + Hash(Canonical.Write(new JsonObject { ["uid"] = uid, ["commandId"] = commandId, ["kind"] = kind }))[..40];
        var created = DateTimeOffset.FromUnixTimeMilliseconds(now).UtcDateTime.ToString("O");
        var (memberId, membershipId) = (Derived("person"), Derived("membership"));
        var (email, phone, address) = (request["email"] as JsonObject, request["phone"] as JsonObject, person["address"] as JsonObject);
        var records = new List<(string Table, string Id, JsonObject Record)>
        {
            ("Members", memberId, new JsonObject
            {
                ["MemberId"] = memberId, ["FirstName"] = Str(person, "firstName"), ["LastName"] = Str(person, "lastName"),
                ["PhoneNumber"] = Str(phone, "number"), ["MembershipDefinitionId"] = Str(person, "membershipDefinitionId"), ["DateCreated"] = created,
                ["Address"] = address is null ? null : new JsonObject
                {
                    ["PresenceFlag"] = 1, ["Address1"] = Str(address, "address1"), ["Address2"] = Str(address, "address2"),
                    ["City"] = Str(address, "city"), ["State"] = Str(address, "state"), ["Zip"] = Str(address, "zip"),
                },
            }),
            ("OrganizationMemberships", membershipId, new JsonObject
            {
                ["OrganizationMembershipId"] = membershipId, ["OrganizationId"] = organizationId, ["MemberId"] = memberId, ["Status"] = 1,
                ["DirectoryActivityStatus"] = Str(membership, "directoryActivityStatus"), ["HouseholdId"] = Str(membership, "householdId"),
                ["HouseholdRelationship"] = Num(membership, "householdRelationship"),
                ["DateOfBirth"] = Str(membership, "dateOfBirth") is { } birth ? birth + "T00:00:00" : null,
                ["HouseholdGivingAccess"] = Num(membership, "householdGivingAccess"), ["CanCheckInHouseholdMembers"] = Str(membership, "householdId") is not null,
            }),
        };
        if (email is not null)
            records.Add(("EmailAddresses", Derived("email"), new JsonObject
            {
                ["EmailAddressId"] = Derived("email"), ["MemberId"] = memberId, ["Email"] = Str(email, "email"), ["IsPrimary"] = true,
                ["SendNotification"] = Flag(email, "sendNotification"),
            }));
        if (phone is not null)
            records.Add(("PhoneNumbers", Derived("phone"), new JsonObject
            {
                ["PhoneNumberId"] = Derived("phone"), ["MemberId"] = memberId, ["Number"] = Str(phone, "number"), ["IsPrimary"] = true,
                ["SendNotification"] = Flag(phone, "sendNotification"), ["NotificationType"] = null, ["PhoneCarrierId"] = Str(phone, "phoneCarrierId"),
                ["TypeOfPhoneLineId"] = Str(phone, "typeOfPhoneLineId") ?? "", ["DateCreated"] = created,
            }));
        foreach (var (table, id, record) in records)
        {
            Stamp(record, 1, commandId, created: true, at: now)["LastModifiedByUserId"] = actor;
            store.Put(organizationId!, table, id, (JsonObject)record.DeepClone(), commandId!, "MemberView", actor, "UpsertTable");
        }
        var accepted = new JsonObject
        {
            ["schemaVersion"] = 1, ["accepted"] = true, ["commandId"] = commandId, ["requestHash"] = requestHash, ["organizationId"] = organizationId,
            ["actorUid"] = uid, ["actorMemberId"] = actor, ["memberId"] = memberId, ["membershipId"] = membershipId, ["committedAtUtc"] = now,
            ["records"] = new JsonArray(records.Select(item => (JsonNode)new JsonObject
            {
                ["tableName"] = item.Table, ["recordId"] = item.Id, ["record"] = item.Record,
            }).ToArray()),
            ["duplicate"] = false,
        };
        done[uid + ":" + commandId] = accepted.DeepClone();
        return Results.Json(accepted);
    }

    static IResult Rejected(JsonObject proof, string error)
    {
        proof["notCommitted"] = true;
        proof["outcome"] = "Rejected";
        proof["error"] = error;
        return Results.Json(proof, statusCode: 409);
    }
}
