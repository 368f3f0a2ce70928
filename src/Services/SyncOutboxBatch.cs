/*
 * Filters pending outbox messages by table. TableNames lists each table once, ignoring case, in
 * sorted order. ForTables returns a new batch with only the messages whose table is in the given
 * set.
 */
namespace CharitySync.Services;

public sealed record SyncOutboxBatchMessage(string MessageId, string TableName);

public sealed record SyncOutboxBatch(IReadOnlyList<SyncOutboxBatchMessage> Messages)
{
    public static SyncOutboxBatch Empty { get; } = new([]);

    /// <summary>
    /// With tables Donors, donors and Gifts, this yields Donors and Gifts; Distinct keeps the first
    /// spelling it sees.
    /// </summary>
    public IReadOnlyList<string> TableNames =>
        [.. Messages.Select(static message => message.TableName).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(static tableName => tableName, StringComparer.OrdinalIgnoreCase)];

    public SyncOutboxBatch ForTables(IEnumerable<string> tableNames)
    {
        var selected = new HashSet<string>(tableNames, StringComparer.OrdinalIgnoreCase);
        // Messages keep their original order, and repeated names in tableNames collapse into one
        // set entry.
        return new SyncOutboxBatch([.. Messages.Where(message => selected.Contains(message.TableName))]);
    }
}
