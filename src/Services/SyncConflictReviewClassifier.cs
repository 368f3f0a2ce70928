using System.Text.Json;

namespace CharitySync.Services;

/// <summary>Kind of change applied to one field between an outbox baseline and a side snapshot.</summary>
/// <summary>
/// Transport-neutral, format-neutral difference between the pre-edit committed server record,
/// the queued client record, and the current authoritative server record for one tracked field.
/// </summary>
public sealed record SyncThreeWayFieldComparison(
    string FieldName,
    string? BaseValue,
    string? LocalValue,
    string? ServerValue,
    SyncThreeWayChangeKind Kind);
