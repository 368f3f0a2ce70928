/*
 * Immutable records describe a user's sync usage requests and the tables each request returned,
 * and derive display strings from the raw fields. FirebaseSyncUsageRequestDetails groups requests
 * under a user id. Each request holds table details, and its scope and detail text are built by
 * joining the per-table text properties.
 */
namespace CharitySync.Services;

public sealed record FirebaseSyncUsageTableDetail(
    string TableName,
    string ViewName,
    int RowCount,
    int PageNumber,
    bool HasMore,
    long ResponseBytes,
    string Reason,
    IReadOnlyList<string> TriggeringViews)
{
    public string TableText => !string.IsNullOrWhiteSpace(TableName) ? TableName : "No changed table";
    public string ViewText => !string.IsNullOrWhiteSpace(ViewName) ? ViewName : "Manifest";
    public string PagingText => HasMore ? $"page {PageNumber:N0}, more pages followed" : $"page {PageNumber:N0}, final page";
    /// <summary>
    /// When no triggering views are listed, this falls back to the table's own view text.
    /// </summary>
    public string TriggeringViewsText => TriggeringViews.Count > 0 ? string.Join(", ", TriggeringViews) : ViewText;
    public string ReasonText => !string.IsNullOrWhiteSpace(Reason) ? Reason : "No table reason recorded";
    /// <summary>
    /// A zero or negative byte count labels the rows as delta records, so 12 rows with 0 bytes
    /// reads "12 delta records".
    /// </summary>
    public string RowAndSizeText => ResponseBytes > 0
        ? $"{RowCount:N0} rows • {FirebaseSyncUsageUser.FormatBytes(ResponseBytes)}"
        : $"{RowCount:N0} delta records";
}

public sealed record FirebaseSyncUsageRequestDetail(
    string RequestId,
    long RequestedAtUtc,
    string Endpoint,
    long ResponseBytes,
    string ClientMode,
    string OrganizationId,
    string SyncSessionId,
    string Reason,
    IReadOnlyList<string> ViewNames,
    IReadOnlyList<FirebaseSyncUsageTableDetail> Tables)
{
    public string RequestedAtText
    {
        get
        {
            // RequestedAtUtc holds Unix milliseconds. It is shifted to local time and formatted
            // with the current culture's short date and time pattern.
            var value = DateTimeOffset.FromUnixTimeMilliseconds(RequestedAtUtc).ToLocalTime();
            return value.ToString("g");
        }
    }

    /// <summary>
    /// Any endpoint other than "snapshot", in any letter case, is shown as a delta request. A
    /// snapshot with zero or one table counts as a single page.
    /// </summary>
    public string RequestTypeText => Endpoint.Equals("snapshot", StringComparison.OrdinalIgnoreCase)
        ? (Tables.Count <= 1 ? "Snapshot table/page request" : $"Snapshot batch • {Tables.Count:N0} tables")
        : "Delta and manifest request";

    public string DownloadedText => FirebaseSyncUsageUser.FormatBytes(ResponseBytes);

    /// <summary>
    /// Table names are de-duplicated case-insensitively, so two pages of one table appear once.
    /// </summary>
    public string ScopeText => Tables.Count > 0
        ? string.Join(", ", Tables.Select(table => table.TableText).Distinct(StringComparer.OrdinalIgnoreCase))
        : ViewNames.Count > 0 ? $"{ViewNames.Count:N0} authorized views" : "No table payload";

    /// <summary>
    /// This writes one line per table entry, so each page of a table gets its own line.
    /// </summary>
    public string DetailText => Tables.Count > 0
        ? string.Join(Environment.NewLine, Tables.Select(table => $"{table.TableText} via {table.TriggeringViewsText} • {table.RowAndSizeText} • {table.PagingText} • {table.ReasonText}"))
        : "No changed table rows were returned.";

    public string ReasonText => !string.IsNullOrWhiteSpace(Reason) ? Reason : "No reason recorded";
}

public sealed record FirebaseSyncUsageRequestDetails(
    string Uid,
    IReadOnlyList<FirebaseSyncUsageRequestDetail> Requests);
