/*
 * Holds the result of a local closure-readiness check for one organization: record counts,
 * administrator and successor lists, assignable administrator roles and findings. Whether any
 * finding is a blocker decides the readiness sentence. CreateReport turns the whole record into a
 * plain-text summary that ends by stating that it neither archives nor deletes anything.
 */
using System.Text;

namespace CharitySync.Services
{
    public sealed record OrganizationLifecycleAssessment(
        string OrganizationId,
        string OrganizationName,
        int ApprovedMemberCount,
        int PendingMemberCount,
        int AdministratorCount,
        int FinancialRecordCount,
        int ActivityRecordCount,
        int PendingSyncCount,
        int UnresolvedConflictCount,
        IReadOnlyList<OrganizationLifecycleAdministrator> Administrators,
        IReadOnlyList<OrganizationLifecycleMemberOption> SuccessorCandidates,
        IReadOnlyList<OrganizationLifecycleRoleOption> AdministratorRoles,
        IReadOnlyList<OrganizationLifecycleFinding> Findings)
    {
        /// <summary>
        /// True as soon as one finding has Blocker level; an empty Findings list gives false.
        /// </summary>
        public bool HasBlockers => Findings.Any(item =>
            item.Level == OrganizationLifecycleFindingLevel.Blocker);

        /// <summary>
        /// Only the blocker check drives this text, so warnings alone still yield the no-blockers
        /// message.
        /// </summary>
        public string ReadinessText => HasBlockers
            ? "Closure preparation has blockers that must be resolved."
            : "No local blockers were found. Review retention needs and create a verified backup before requesting closure.";

        public string CreateReport()
        {
            // The timestamp uses the local clock and the current culture's full date/time pattern,
            // so two reports of the same data differ in that line.
            StringBuilder report = new StringBuilder()
                .AppendLine("CharitySync organization lifecycle assessment")
                .AppendLine($"Organization: {OrganizationName} ({OrganizationId})")
                .AppendLine($"Created: {DateTimeOffset.Now:F}")
                .AppendLine()
                .AppendLine($"Approved members: {ApprovedMemberCount}")
                .AppendLine($"Pending members: {PendingMemberCount}")
                .AppendLine($"Active administrators: {AdministratorCount}")
                .AppendLine($"Financial records retained: {FinancialRecordCount}")
                .AppendLine($"Activity records retained: {ActivityRecordCount}")
                .AppendLine($"Pending local sync changes: {PendingSyncCount}")
                .AppendLine($"Unresolved sync conflicts: {UnresolvedConflictCount}")
                .AppendLine()
                .AppendLine("Administrators:");
            // An empty administrator list prints a single "- None" line so the section is never
            // blank.
            if (Administrators.Count == 0)
                report.AppendLine("- None");
            else foreach (OrganizationLifecycleAdministrator administrator in Administrators)
                    report.AppendLine($"- {administrator.Summary}");
            report.AppendLine().AppendLine("Findings:");
            // Findings print in list order, each line putting the finding's level text in brackets
            // before its title and detail.
            foreach (OrganizationLifecycleFinding finding in Findings)
                report.AppendLine($"- [{finding.LevelText}] {finding.Title}: {finding.Detail}");
            report.AppendLine()
                .AppendLine("This is a local readiness assessment. It does not archive or delete the organization or its cloud data.");
            return report.ToString();
        }
    }

    public sealed record OrganizationRecordTable(string TableName, string Title);
}
