/*
 * Supplies the admin data explorer with item templates and a CSV export for sync usage data. The
 * two template factories build label layouts bound to the text properties of a request detail or a
 * per-account usage item. The CSV builder writes a fixed header and then one row per request
 * detail, sending every cell through EscapeCsv.
 */
using CharitySync.Services;

namespace CharitySync.Views;

public partial class AdminDataExplorerView : ContentPage
{
    private static DataTemplate CreateFirebaseUsageRequestDetailTemplate()
    {
        // The factory lambda runs once per displayed item, so each row gets its own set of labels
        // bound to that item's context.
        return new DataTemplate(() =>
        {
            var requestTypeLabel = new Label();
            requestTypeLabel.SetBinding(Label.TextProperty, static (FirebaseSyncUsageRequestDetail detail) => detail.RequestTypeText);

            var downloadedLabel = new Label();
            downloadedLabel.SetBinding(Label.TextProperty, static (FirebaseSyncUsageRequestDetail detail) => detail.DownloadedText);

            var requestedAtLabel = new Label();
            requestedAtLabel.SetBinding(Label.TextProperty, static (FirebaseSyncUsageRequestDetail detail) => detail.RequestedAtText);

            var scopeLabel = new Label();
            scopeLabel.SetBinding(Label.TextProperty, static (FirebaseSyncUsageRequestDetail detail) => detail.ScopeText);

            var detailLabel = new Label();
            detailLabel.SetBinding(Label.TextProperty, static (FirebaseSyncUsageRequestDetail detail) => detail.DetailText);

            var reasonLabel = new Label();
            reasonLabel.SetBinding(Label.TextProperty, static (FirebaseSyncUsageRequestDetail detail) => detail.ReasonText);

            // Labels stack in the same order as the CSV columns built below.
            return new VerticalStackLayout
            {
                Children =
                {
                    requestTypeLabel,
                    downloadedLabel,
                    requestedAtLabel,
                    scopeLabel,
                    detailLabel,
                    reasonLabel
                }
            };
        });
    }

    /// <summary>
    /// A sync usage row: the account's name and its requests today against the daily limit.
    /// </summary>
    private static DataTemplate CreateFirebaseUsageUserTemplate() => new(() =>
    {
        var accountLabel = new Label();
        accountLabel.SetBinding(Label.TextProperty, static (FirebaseSyncUsageUser user) => user.AccountName);

        var requestsLabel = new Label();
        // The format wraps the bound value, so a value of "3" displays as "Requests today: 3".
        requestsLabel.SetBinding(Label.TextProperty, static (FirebaseSyncUsageUser user) => user.TodayRequestsText, stringFormat: "Requests today: {0}");

        return new HorizontalStackLayout { Spacing = 8, Children = { accountLabel, requestsLabel } };
    });

    private static string BuildFirebaseDailyUsageRequestDetailsCsv(
        IEnumerable<FirebaseSyncUsageRequestDetail> details)
    {
        // The header row is always written, so a null or empty sequence yields a header-only CSV.
        var rows = new List<string>
        {
            string.Join(',',
                EscapeCsv("Request Type"),
                EscapeCsv("Downloaded"),
                EscapeCsv("Request Time"),
                EscapeCsv("Scope"),
                EscapeCsv("Participant"),
                EscapeCsv("Source"))
        };

        if (details is not null)
        {
            // A null entry in the sequence becomes a tuple of nulls and writes a row of six empty
            // cells, ",,,,,".
            foreach ((var requestTypeText, var downloadedText, var requestedAtText, var scopeText, var detailText, var reasonText) in details.Select(detail => (
                detail?.RequestTypeText,
                detail?.DownloadedText,
                detail?.RequestedAtText,
                detail?.ScopeText,
                detail?.DetailText,
                detail?.ReasonText)))
            {
                rows.Add(string.Join(',',
                    EscapeCsv(requestTypeText),
                    EscapeCsv(downloadedText),
                    EscapeCsv(requestedAtText),
                    EscapeCsv(scopeText),
                    EscapeCsv(detailText),
                    EscapeCsv(reasonText)));
            }
        }

        // Rows are joined with the platform newline, with no trailing newline after the last row.
        return string.Join(Environment.NewLine, rows);
    }

    private static string EscapeCsv(string? value)
    {
        // Null, empty and whitespace-only values all become an empty, unquoted cell.
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        // Embedded quotes are doubled and the whole value is quoted, so commas and line breaks
        // stay inside one cell; He said "hi" becomes "He said ""hi""".
        var escaped = value.Replace("\"", "\"\"");
        return $"\"{escaped}\"";
    }
}
