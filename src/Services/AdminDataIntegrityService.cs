/*
 * Records describing integrity findings and a snapshot of them. Each issue derives a severity
 * label and one search string. The snapshot counts issues by severity and chooses a headline.
 */
using CharitySync.Data;

using Microsoft.EntityFrameworkCore;

namespace CharitySync.Services;

/// <summary>
/// One actionable integrity finding in a protected organization data set.
/// </summary>
public sealed record AdminDataIntegrityIssue(
    string IssueId,
    string Area,
    AdminDataIntegritySeverity Severity,
    string Title,
    string Summary,
    string Evidence,
    string RecommendedAction,
    string? OrganizationId = null)
{
    /// <summary>
    /// Every severity other than Critical is labelled "Review".
    /// </summary>
    public string SeverityText => Severity == AdminDataIntegritySeverity.Critical ? "Critical" : "Review";

    /// <summary>
    /// string.Join treats a null OrganizationId as empty, which leaves a trailing space.
    /// </summary>
    public string SearchText => string.Join(
        ' ',
        [Area, SeverityText, Title, Summary, Evidence, RecommendedAction, OrganizationId]);
}

/// <summary>
/// A bounded local integrity snapshot.
/// </summary>
public sealed record AdminDataIntegritySnapshot(
    DateTimeOffset CapturedAtUtc,
    IReadOnlyList<AdminDataIntegrityIssue> Issues,
    bool IsScanLimited)
{
    public int CriticalCount => Issues.Count(static issue => issue.Severity == AdminDataIntegritySeverity.Critical);

    public int WarningCount => Issues.Count(static issue => issue.Severity == AdminDataIntegritySeverity.Warning);

    /// <summary>
    /// Critical issues take precedence: 1 critical and 3 warnings give "1 critical issue", while 0
    /// critical and 2 warnings give "2 items to review". Severities other than Critical and Warning
    /// count toward neither figure.
    /// </summary>
    public string OverallText => CriticalCount > 0
        ? $"{CriticalCount} critical issue{(CriticalCount == 1 ? string.Empty : "s")}"
        : WarningCount > 0
            ? $"{WarningCount} item{(WarningCount == 1 ? string.Empty : "s")} to review"
            : "No integrity problems detected";
}
