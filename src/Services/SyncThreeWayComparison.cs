/*
 * Compares three JSON snapshots of one synced record, field by field, to show which side changed
 * each business field. The snapshots are the retained original-server baseline, this device's copy
 * and the current server copy. Compare first parses both current snapshots and checks their
 * identity and versions, returning an "unavailable" result if any check fails. It then checks the
 * baseline; if that fails it still lists local and server values but marks every field Unknown.
 * Each field is sorted into a change kind using structure and equivalence helpers that allow for
 * numeric spelling and midnight timestamps on calendar fields. The result is a summary, a capped
 * text report and a review flag.
 */
using System.Globalization; using System.Text; using System.Text.Json;
namespace CharitySync.Services; public static class SyncThreeWayComparison {
 /// <summary>
 /// Fields in TechnicalFields are left out of the comparison entirely. Fields in CalendarFields
 /// compare equal when both values name the same day, even if one carries a zero time.
 /// </summary>
 private static readonly StringComparer FieldComparer=StringComparer.OrdinalIgnoreCase; private static readonly HashSet<string> TechnicalFields=new(FieldComparer){"Version","Lamport","CreatedAtUtc","UpdatedAtUtc","ServerUpdatedAtUtc","LastCommandId","FinancialGroupCommandId","LastModifiedByDeviceId","LastModifiedByUserId"}; private static readonly HashSet<string> CalendarFields=new(FieldComparer){"DonationDate","DepositDate","DateOccurred","TransactionDate","EffectiveDate","PeriodStart","PeriodEnd","StatementStartDate","CycleDate"};
 /// <summary>
 /// Maps each supported table to the property that must hold the record id. Any table not in this
 /// map makes Compare return an unavailable result before any JSON is read.
 /// </summary>
 private static readonly IReadOnlyDictionary<string,string> PrimaryKeys=new Dictionary<string,string>(FieldComparer){["Income"]="IncomeId",["IncomeSplitFundAllocation"]="IncomeSplitFundAllocationEntityId",["BudgetExpenses"]="BudgetExpenseId",["ExpenseTransactions"]="ExpenseTransactionId",["FinancialAdjustments"]="FinancialAdjustmentId",["BudgetItems"]="BudgetItemId",["BankStatementCycles"]="BankStatementCycleId",["FinancialPeriodCloses"]="FinancialPeriodCloseId",["DepositBatches"]="DepositBatchId",["DepositBatchAllocations"]="DepositBatchAllocationId",["BankAccounts"]="BankAccountId",["BankStatementIncomeXrefs"]="BankStatementIncomeXrefId",["BankStatementImportSessions"]="BankStatementImportSessionId",["ExpenseVendors"]="ExpenseVendorId",["BudgetCategories"]="BudgetCategoryId",["Funds"]="FundId",["IncomeTypes"]="IncomeTypeId",["DonorTypes"]="DonorTypeId",["PaymentMethods"]="PaymentMethodId",["FundAllocationPercentages"]="FundAllocationPercentageId",["OrganizationFinancialDefaults"]="OrganizationFinancialDefaultsId",["Organizations"]="OrganizationId",["Members"]="MemberId",["Households"]="HouseholdId",["MembershipDefinitions"]="MembershipDefinitionId",["PhoneNumbers"]="PhoneNumberId",["EmailAddresses"]="EmailAddressId",["Roles"]="RoleId",["ViewNames"]="ViewNameId",["RoleToMemberXref"]="RoleToMemberXrefId",["RoleToViewXref"]="RoleToViewXrefId",["OrganizationMemberships"]="OrganizationMembershipId",["OrganizationMemberRoles"]="OrganizationMemberRoleId",["Groups"]="GroupId",["GroupMemberRoles"]="GroupMemberRoleId",["MeetingGroups"]="GroupId",["GroupPhoneNumbers"]="GroupPhoneNumberId",["GroupToMemberXrefs"]="GroupToMemberXrefId",["PhoneCarriers"]="PhoneCarrierId",["TypesOfPhoneLines"]="TypeOfPhoneLineId",["EventDefinitions"]="EventDefinitionId",["EventInstances"]="EventInstanceId",["BooleanResponses"]="ResponseId",["AttendanceRecords"]="AttendanceRecordId",["MessageLogs"]="MessageLogId",["Meetings"]="MeetingId",["MeetingHeadcounts"]="MeetingHeadcountId",["MeetingMinutesRevisions"]="MeetingMinutesRevisionEntityId",["MeetingMinutesTemplates"]="MeetingMinutesTemplateEntityId",["TrainingSessions"]="TrainingSessionId",["TrainingAttendances"]="TrainingAttendanceId",["MaintenanceTypes"]="MaintenanceTypeEntityId",["MaintenanceAreas"]="MaintenanceAreaEntityId",["MaintenanceTasks"]="MaintenanceTaskEntityId",["MaintenanceTaskAssignments"]="MaintenanceTaskAssignmentEntityId"};
 /// <summary>
 /// Snapshots longer than the record limit are rejected as unreadable. The report lists at most 24
 /// differing fields and cuts each shown value at 200 characters.
 /// </summary>
 private const int MaximumRecordCharacters=1_000_000;private const int MaximumDisplayFields=24;private const int MaximumDisplayValueCharacters=200;
 /// <summary>
 /// Checks run in a fixed order: table and id, local parse, server parse, identity, then versions.
 /// Any failure there returns Unavailable with no fields. A bad baseline only lowers the result to
 /// an unknown-origin comparison.
 /// </summary>
 public static SyncThreeWayComparisonResult Compare(string tableName,string recordId,string organizationId,string originalServerRecordJson,int? originalServerVersion,string localRecordJson,string currentServerRecordJson)
 { string primaryKey; if(string.IsNullOrWhiteSpace(tableName)||!PrimaryKeys.TryGetValue(tableName,out primaryKey)||string.IsNullOrWhiteSpace(recordId)) return Unavailable("The table or record identity is not supported for a trusted comparison.");
   // The local snapshot is parsed first, so its error is the one reported when both snapshots are
   // bad.
   if(!TryRead(localRecordJson,out var local,out var localError)) return Unavailable($"The local record cannot be compared: {localError}"); if(!TryRead(currentServerRecordJson,out var server,out var serverError)) return Unavailable($"No usable authoritative Firebase record is available: {serverError}");
   // Both snapshots must carry a valid Version, because the baseline check below compares the
   // baseline version against these two values.
   if(!ValidIdentity(local,primaryKey,recordId,organizationId)||!ValidIdentity(server,primaryKey,recordId,organizationId)) return Unavailable("The local or Firebase record does not match the selected record and organization. No values are compared across identities."); if(!TryVersion(local,out var localVersion)||!TryVersion(server,out var serverVersion)) return Unavailable("The local or Firebase record has no valid version. The original server baseline cannot be trusted.");
   // The baseline is used only if its version is positive, equals the retained version and is not
   // above the server or local version. For example, original 3, server 5 and local 4 passes, but
   // a baseline at version 6 fails. On any failure the baseline is set to null, so no field is
   // classified against it.
   string? baselineFailure=null;Dictionary<string,JsonElement>? baseline=null; if(!originalServerVersion.HasValue||string.IsNullOrWhiteSpace(originalServerRecordJson)) baselineFailure="No acknowledged original-server baseline was retained for this older or locally created record."; else if(!TryRead(originalServerRecordJson,out baseline,out var baselineError)) baselineFailure=$"The retained original-server baseline is unusable: {baselineError}"; else if(!ValidIdentity(baseline,primaryKey,recordId,organizationId)) baselineFailure="The retained baseline does not match the selected record and organization."; else if(!(TryVersion(baseline,out var baselineVersion)&&baselineVersion>0&&baselineVersion==originalServerVersion&&baselineVersion<=serverVersion&&baselineVersion<=localVersion)) baselineFailure="The retained baseline version does not match its record or follows the local/Firebase version."; if(baselineFailure!=null) baseline=null;
   // Takes the union of field names from all three snapshots, case-insensitively, without the
   // primary key and OrganizationId, which were already checked. When names differ only in case,
   // Distinct keeps the first spelling seen, so a baseline spelling wins. Sorting keeps the report
   // order stable.
   var fieldNames=(baseline?.Keys??Enumerable.Empty<string>()).Concat(local.Keys).Concat(server.Keys).Where(name=>!TechnicalFields.Contains(name)&&!FieldComparer.Equals(name,primaryKey)&&!FieldComparer.Equals(name,"OrganizationId")).Distinct(FieldComparer).OrderBy(name=>name,FieldComparer);
   // Every field starts as Unknown and stays Unknown unless the guarded block below can classify
   // it.
   var fields=new List<SyncThreeWayFieldComparison>();foreach(var field in fieldNames){JsonElement baseValue=default;var hasBase=baseline!=null&&baseline.TryGetValue(field,out baseValue);var hasLocal=local.TryGetValue(field,out var localValue);var hasServer=server.TryGetValue(field,out var serverValue);var kind=SyncThreeWayChangeKind.Unknown;
    // A field is classified only when the baseline is trusted, all three snapshots have the field,
    // and nested objects and arrays match in shape. The classification follows from two tests
    // against the baseline. Local changed and server changed gives SameChange if the new values
    // are equivalent, otherwise BothChanged. Only one side changed gives LocalOnly or ServerOnly,
    // and neither changed gives Unchanged.
    if(baselineFailure==null&&hasBase&&hasLocal&&hasServer&&HaveSameStructure(baseValue,localValue)&&HaveSameStructure(baseValue,serverValue)){var localChanged=!Equivalent(field,baseValue,localValue);var serverChanged=!Equivalent(field,baseValue,serverValue);kind=localChanged?serverChanged?Equivalent(field,localValue,serverValue)?SyncThreeWayChangeKind.SameChange:SyncThreeWayChangeKind.BothChanged:SyncThreeWayChangeKind.LocalOnly:serverChanged?SyncThreeWayChangeKind.ServerOnly:SyncThreeWayChangeKind.Unchanged;}
    // With a failed baseline, the original column shows a placeholder even for fields a parsed
    // baseline might have held.
    fields.Add(new SyncThreeWayFieldComparison(field,baselineFailure==null?Format(baseValue,hasBase):"(unknown original)",Format(localValue,hasLocal),Format(serverValue,hasServer),kind));}
   // Unknown fields count as differences, so a missing baseline lists every compared field in the
   // report.
   var differences=fields.Where(field=>field.Kind!=SyncThreeWayChangeKind.Unchanged).ToList();var competing=fields.Count(field=>field.Kind==SyncThreeWayChangeKind.BothChanged);var unknown=fields.Count(field=>field.Kind==SyncThreeWayChangeKind.Unknown);var localOnly=fields.Count(field=>field.Kind==SyncThreeWayChangeKind.LocalOnly);var serverOnly=fields.Count(field=>field.Kind==SyncThreeWayChangeKind.ServerOnly);var same=fields.Count(field=>field.Kind==SyncThreeWayChangeKind.SameChange);
   string summary=baselineFailure==null?$"Original Firebase version {originalServerVersion}; current Firebase version {serverVersion}. {localOnly} local-only, {serverOnly} Firebase-only, {same} matching, {competing} competing and {unknown} unknown field change(s).":"Original-server baseline unavailable. Only local/Firebase values can be shown; who changed a field is unknown.";
   // Each listed line shows the field, its kind label and the three raw values, each cut to the
   // display limit.
   var report=new StringBuilder(summary);if(baselineFailure!=null)report.AppendLine().Append(baselineFailure);foreach(var field in differences.Take(MaximumDisplayFields))report.AppendLine().Append(field.FieldName).Append(" — ").Append(Label(field.Kind)).Append(": Original ").Append(DisplayValue(field.BaseValue)).Append(" | This device ").Append(DisplayValue(field.LocalValue)).Append(" | Firebase ").Append(DisplayValue(field.ServerValue));
   // For example, 30 differences list 24 lines and then note that 6 more remain in the full field
   // list.
   if(differences.Count>MaximumDisplayFields)report.AppendLine().Append($"{differences.Count-MaximumDisplayFields} more field(s) are retained in the full comparison.");if(baselineFailure==null&&differences.Count==0)report.AppendLine().Append("Business values are unchanged; only technical metadata may differ.");report.AppendLine().Append(FinancialSyncConflictPolicy.RequiresReview(tableName)?"Review only: financial amounts, funds, accounts, clearing and allocations are coupled. Even independent field edits are not automatically mergeable; review the complete receipt or payment. Nothing is changed or retried.":"Review only: no values are automatically merged, changed or retried.");
   // Review is required when the baseline failed, any field is competing or unknown, or the table
   // needs review and anything differs. A result with only one-sided changes in a table that does
   // not need review is not flagged.
   return new SyncThreeWayComparisonResult(baselineFailure==null,summary,report.ToString(),baselineFailure!=null||competing>0||unknown>0||(FinancialSyncConflictPolicy.RequiresReview(tableName)&&differences.Count>0),fields.AsReadOnly());}
 /// <summary>
 /// Every unavailable result is flagged for review and carries an empty field list.
 /// </summary>
 private static SyncThreeWayComparisonResult Unavailable(string reason)=>new(false,"Three-way comparison unavailable; manual review required.",reason+" Original-server values are not inferred. Nothing is changed or retried.",true,Array.Empty<SyncThreeWayFieldComparison>());
 /// <summary>
 /// Elements are cloned because the parsed document is disposed when the method returns, and
 /// uncloned elements would no longer be readable. The error message starts as "missing" so blank
 /// input reports that.
 /// </summary>
 private static bool TryRead(string json,out Dictionary<string,JsonElement> fields,out string error){fields=null!;error="the snapshot is missing.";if(string.IsNullOrWhiteSpace(json))return false;if(json.Length>MaximumRecordCharacters){error="the snapshot exceeds the review size limit.";return false;} try{using var document=JsonDocument.Parse(json);if(document.RootElement.ValueKind!=JsonValueKind.Object){error="the snapshot is not a record object.";return false;}if(!Unambiguous(document.RootElement)){error="duplicate or case-ambiguous JSON properties were found.";return false;}fields=document.RootElement.EnumerateObject().ToDictionary(property=>property.Name,property=>property.Value.Clone(),FieldComparer);error=string.Empty;return true;}catch(JsonException){error="the snapshot contains malformed JSON.";return false;}}
 /// <summary>
 /// Rejects duplicate names, including names differing only by case, at every depth. The
 /// case-insensitive dictionaries built later would otherwise throw on such keys or silently treat
 /// them as one field.
 /// </summary>
 private static bool Unambiguous(JsonElement element){if(element.ValueKind==JsonValueKind.Object){var names=new HashSet<string>(FieldComparer);return element.EnumerateObject().All(property=>names.Add(property.Name)&&Unambiguous(property.Value));}if(element.ValueKind==JsonValueKind.Array)return element.EnumerateArray().All(Unambiguous);return true;}
 /// <summary>
 /// The id must be a JSON string equal to recordId by ordinal comparison. If an organization is
 /// given, the record must carry exactly that string. If none is given, the record must have no
 /// organization, or a null or blank one.
 /// </summary>
 private static bool ValidIdentity(Dictionary<string,JsonElement> fields,string primaryKey,string recordId,string organizationId){if(!fields.TryGetValue(primaryKey,out var id)||id.ValueKind!=JsonValueKind.String||!string.Equals(id.GetString(),recordId,StringComparison.Ordinal))return false;bool hasOrg=fields.TryGetValue("OrganizationId",out var org);if(!string.IsNullOrWhiteSpace(organizationId))return hasOrg&&org.ValueKind==JsonValueKind.String&&string.Equals(org.GetString(),organizationId,StringComparison.Ordinal);return !hasOrg||org.ValueKind==JsonValueKind.Null||(org.ValueKind==JsonValueKind.String&&string.IsNullOrWhiteSpace(org.GetString()));}
 /// <summary>
 /// Version must be a JSON number that fits in an int and is not negative; fractional or oversized
 /// values fail.
 /// </summary>
 private static bool TryVersion(Dictionary<string,JsonElement> fields,out int version){version=0;return fields.TryGetValue("Version",out var value)&&value.ValueKind==JsonValueKind.Number&&value.TryGetInt32(out version)&&version>=0;}
 /// <summary>
 /// Only checks shape: objects need the same case-insensitive key set and arrays the same length,
 /// recursively. Scalars and mismatched kinds return true here and are left to Equivalent, which
 /// treats a kind change as a change.
 /// </summary>
 private static bool HaveSameStructure(JsonElement left,JsonElement right){if(left.ValueKind==JsonValueKind.Object&&right.ValueKind==JsonValueKind.Object){var leftFields=left.EnumerateObject().ToDictionary(item=>item.Name,item=>item.Value,FieldComparer);var rightFields=right.EnumerateObject().ToDictionary(item=>item.Name,item=>item.Value,FieldComparer);return leftFields.Count==rightFields.Count&&leftFields.All(item=>rightFields.TryGetValue(item.Key,out var other)&&HaveSameStructure(item.Value,other));}if(left.ValueKind==JsonValueKind.Array&&right.ValueKind==JsonValueKind.Array)return left.GetArrayLength()==right.GetArrayLength()&&left.EnumerateArray().Zip(right.EnumerateArray()).All(pair=>HaveSameStructure(pair.First,pair.Second));return true;}
 /// <summary>
 /// Numbers compare by normalized value, falling back to exact raw text if normalizing fails.
 /// Strings compare ordinally, or as calendar days for calendar fields. Objects recurse with each
 /// nested property name, so a nested date field gets the same day matching. Array items are
 /// compared using the outer field name. True, false and null compare by raw text.
 /// </summary>
 private static bool Equivalent(string name,JsonElement left,JsonElement right){if(left.ValueKind!=right.ValueKind)return false;switch(left.ValueKind){case JsonValueKind.Number:{var a=left.GetRawText();var b=right.GetRawText();return TryNormalizeNumber(a,out var x)&&TryNormalizeNumber(b,out var y)?x==y:string.Equals(a,b,StringComparison.Ordinal);}case JsonValueKind.String:{var a=left.GetString();var b=right.GetString();return string.Equals(a,b,StringComparison.Ordinal)||(CalendarFields.Contains(name)&&TryCalendarDate(a,out var da)&&TryCalendarDate(b,out var db)&&da==db);}case JsonValueKind.Object:{var rightFields=right.EnumerateObject().ToDictionary(item=>item.Name,item=>item.Value,FieldComparer);return left.EnumerateObject().Count()==rightFields.Count&&left.EnumerateObject().All(item=>rightFields.TryGetValue(item.Name,out var other)&&Equivalent(item.Name,item.Value,other));}case JsonValueKind.Array:return left.GetArrayLength()==right.GetArrayLength()&&left.EnumerateArray().Zip(right.EnumerateArray()).All(pair=>Equivalent(name,pair.First,pair.Second));default:return string.Equals(left.GetRawText(),right.GetRawText(),StringComparison.Ordinal);}}
 /// <summary>
 /// Accepts a plain yyyy-MM-dd value or the same day at exactly midnight, so a date stored with and
 /// without a zero time still matches.
 /// </summary>
 private static bool TryCalendarDate(string? text,out DateOnly date){
   date=default;
   // The first ten characters must be a valid ISO date in the invariant culture.
   if(text is null||text.Length<10||!DateOnly.TryParseExact(text[..10],"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out date))
     return false;
   if(text.Length==10)
     return true;
   // Anything after the date must start with a midnight time; a non-zero time fails the match.
   if(!text.StartsWith(text[..10]+"T00:00:00",StringComparison.Ordinal))
     return false;
   // Allowed lengths are 19 with no fraction, or 21 to 27 with a dot and one to seven zeros. A
   // trailing zone marker makes the length or characters fail, so such values fall back to exact
   // text comparison.
   return text.Length==19||text.Length is>=21 and<=27&&text[19]=='.'&&text[20..].All(character=>character=='0');}
 /// <summary>
 /// Reduces a JSON number to sign, significant digits without trailing zeros, and a power-of-ten
 /// exponent. For example, "1.50" gives digits "150" with fraction length 2, then significant "15"
 /// and exponent 3-2-2 = -1. "15e-1" gives "15" and exponent -1 as well, so the two are equal. Any
 /// zero becomes ("0", 0) with no sign, so -0 equals 0. Exponent overflow returns false.
 /// </summary>
 private static bool TryNormalizeNumber(string raw,out(bool Negative,string Digits,long Exponent)number){number=default;int e=raw.IndexOfAny(['e','E']);string mantissa=e<0?raw:raw[..e];long exponent=0;if(e>=0&&!long.TryParse(raw[(e+1)..],NumberStyles.AllowLeadingSign,CultureInfo.InvariantCulture,out exponent))return false;bool negative=mantissa[0]=='-';if(negative)mantissa=mantissa[1..];int dot=mantissa.IndexOf('.');int fraction=dot<0?0:mantissa.Length-dot-1;string digits=(dot<0?mantissa:mantissa.Remove(dot,1)).TrimStart('0');if(digits.Length==0){number=(false,"0",0);return true;}string significant=digits.TrimEnd('0');long normalized=digits.Length-significant.Length-fraction;try{number=(negative,significant,checked(exponent+normalized));return true;}catch(OverflowException){return false;}}
 /// <summary>
 /// A missing field shows as "(missing)"; present values show their raw JSON text, so a JSON null
 /// shows as null.
 /// </summary>
 private static string Format(JsonElement value,bool present)=>present?value.GetRawText():"(missing)";private static string DisplayValue(string value)=>value.Length<=MaximumDisplayValueCharacters?value:value[..MaximumDisplayValueCharacters]+"… (truncated for display)";private static string Label(SyncThreeWayChangeKind kind)=>kind switch{SyncThreeWayChangeKind.LocalOnly=>"changed only on this device",SyncThreeWayChangeKind.ServerOnly=>"changed only in Firebase",SyncThreeWayChangeKind.SameChange=>"same change on both",SyncThreeWayChangeKind.BothChanged=>"competing changes — manual review",SyncThreeWayChangeKind.Unknown=>"unknown — missing baseline or field",_=>"unchanged"};
}
