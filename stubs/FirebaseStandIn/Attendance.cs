// Stand-in for the Firebase backend (not Firebase): the attendance check-in function
// (AttendanceCheckInEndpoint). Leaders create a code for a meeting; members resolve it and check
// themselves (and household members they may check in) in. Every check-in is kept in the state and
// written to the data folder's "checkins" folder.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using static FirebaseStandIn.Functions;
using static FirebaseStandIn.Store;

namespace FirebaseStandIn;

static class Attendance
{
    const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static IResult CheckIn(Call call)
    {
        var (store, memberId) = (call.Store, call.Caller!.MemberId);
        var organizationId = call.Value("organizationId") ?? "";
        if (string.IsNullOrWhiteSpace(organizationId)) return Err(400, "invalid_check_in_request");
        if (!Access.IsMember(store, memberId, organizationId)) return Err(403, "check_in_not_a_member");
        var codes = Obj(store.Org(organizationId), "checkInCodes");
        switch (call.Value("action"))
        {
            case "create":
            {
                if (!Access.IsOrganizationAdmin(store, memberId, organizationId)) return Err(403, "check_in_not_authorized");
                var meetingId = call.Value("meetingId");
                if (string.IsNullOrWhiteSpace(meetingId)) return Err(400, "invalid_check_in_request");
                var options = call.Body["options"] as JsonObject;
                var recurring = Flag(options, "isRecurring");
                var code = string.Concat(Enumerable.Range(0, 8).Select(_ => CodeAlphabet[RandomNumberGenerator.GetInt32(CodeAlphabet.Length)]));
                var session = new JsonObject
                {
                    ["meetingId"] = meetingId, ["code"] = code, ["isRecurring"] = recurring,
                    ["recurrenceSeriesId"] = Str(options, "recurrenceSeriesId"), ["meetingName"] = Str(options, "meetingName"),
                    ["expiresAtUtc"] = DateTime.UtcNow.AddHours(recurring ? 24 * 365 : 4).ToString("O"), ["createdByMemberId"] = memberId,
                };
                codes[code] = session;
                return Results.Json(session.DeepClone());
            }
            case "existing":
            {
                var (meetingId, seriesId) = (call.Value("meetingId"), call.Value("recurrenceSeriesId"));
                var found = codes.Select(pair => pair.Value as JsonObject).LastOrDefault(session => session is not null && !Expired(session) &&
                    (Str(session, "meetingId") == meetingId || seriesId is not null && Str(session, "recurrenceSeriesId") == seriesId));
                return Results.Json(found?.DeepClone() ?? new JsonObject { ["code"] = "" });
            }
            case "resolve":
            {
                if (Find(codes, call.Value("code"), out var session) is { } error) return error;
                var meeting = Meeting(store, Str(session, "meetingId"), session!);
                return Results.Json(new JsonObject
                {
                    ["selectionRequired"] = false, ["meetingId"] = Str(meeting, "meetingId"),
                    ["meetings"] = new JsonArray(meeting.DeepClone()),
                    ["householdMembers"] = new JsonArray(Household(store, memberId, organizationId).Select(pair => (JsonNode)new JsonObject
                    {
                        ["memberId"] = pair.MemberId, ["displayName"] = pair.Name, ["isSelf"] = pair.MemberId == memberId,
                    }).ToArray()),
                });
            }
            case "check_in":
            {
                if (Find(codes, call.Value("code"), out var session) is { } error) return error;
                var meetingId = call.Value("meetingId") ?? Str(session, "meetingId");
                var allowed = Household(store, memberId, organizationId).Select(pair => pair.MemberId).ToHashSet();
                var requested = (call.Body["memberIds"] as JsonArray)?.Select(node => (string?)node).Where(id => id is not null).ToList() ?? [];
                if (requested.Count == 0 && memberId is not null) requested.Add(memberId);
                if (requested.Any(id => !allowed.Contains(id!))) return Err(403, "check_in_not_authorized");
                var checkIns = Obj(store.Org(organizationId), "checkIns");
                var added = 0;
                foreach (var id in requested)
                {
                    var key = meetingId + ":" + id;
                    if (checkIns[key] is not null) continue;
                    var record = new JsonObject
                    {
                        ["organizationId"] = organizationId, ["meetingId"] = meetingId, ["memberId"] = id, ["code"] = Str(session, "code"),
                        ["checkedInByMemberId"] = memberId, ["checkedInAtUtc"] = DateTime.UtcNow.ToString("O"),
                    };
                    checkIns[key] = record;
                    store.Record("checkins", NewId(), record.DeepClone());
                    added++;
                }
                var meeting = Meeting(store, meetingId, session!);
                return Results.Json(new JsonObject
                {
                    ["meetingId"] = meetingId, ["groupName"] = Str(meeting, "groupName"), ["meetingDate"] = Str(meeting, "meetingDate"),
                    ["alreadyCheckedIn"] = added == 0, ["checkedInCount"] = added,
                });
            }
            default:
                return Err(400, "invalid_check_in_request");
        }
    }

    static bool Expired(JsonObject session) =>
        DateTime.TryParse(Str(session, "expiresAtUtc"), null, System.Globalization.DateTimeStyles.RoundtripKind, out var at) && at < DateTime.UtcNow;

    static IResult? Find(JsonObject codes, string? code, out JsonObject? session)
    {
        session = codes[(code ?? "").Trim().ToUpperInvariant()] as JsonObject;
        if (session is null) return Err(404, "check_in_code_not_found");
        return Expired(session) ? Err(410, "check_in_code_expired") : null;
    }

    /// <summary>The meeting as the synced Meetings and Groups tables know it, else as the code recorded it.</summary>
    static JsonObject Meeting(Store store, string? meetingId, JsonObject session)
    {
        var row = store.Live("Meetings").Select(item => item.Record).FirstOrDefault(record => Str(record, "MeetingId") == meetingId);
        var group = store.Live("Groups").Select(item => item.Record).FirstOrDefault(record => row is not null && Str(record, "GroupId") == Str(row, "GroupId"));
        var name = Str(group, "GroupName") ?? Str(row, "MeetingName") ?? Str(session, "meetingName") ?? "Meeting";
        return new JsonObject
        {
            ["meetingId"] = meetingId, ["displayName"] = Str(row, "MeetingName") ?? name, ["groupName"] = name,
            ["meetingDate"] = Str(row, "MeetingDate") ?? DateTime.Now.ToString("s"),
        };
    }

    /// <summary>The caller, and the members of the caller's household when the caller may check them in.</summary>
    static List<(string MemberId, string Name)> Household(Store store, string? memberId, string organizationId)
    {
        var own = Access.Memberships(store, memberId, organizationId).FirstOrDefault();
        var householdId = Flag(own, "CanCheckInHouseholdMembers") ? Str(own, "HouseholdId") : null;
        var ids = householdId is null
            ? [memberId ?? ""]
            : store.Live("OrganizationMemberships").Select(item => item.Record)
                .Where(row => Str(row, "OrganizationId") == organizationId && Str(row, "HouseholdId") == householdId)
                .Select(row => Str(row, "MemberId") ?? "").Append(memberId ?? "").Distinct().ToList();
        return ids.Select(id => (id, store.Live("Members").Select(item => item.Record).FirstOrDefault(row => Str(row, "MemberId") == id) is { } member
            ? $"{Str(member, "FirstName")} {Str(member, "LastName")}".Trim() : id)).ToList();
    }
}
