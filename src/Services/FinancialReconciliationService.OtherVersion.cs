// Another version of FinancialReconciliationService members, out of the build (see README): written for
// another data model (Expenses, ExpenseGroups, PayeeCategoryRules, OrganizationMatchingSettings) and a
// 17-value StatementMatchSuggestion; moved here from FinancialReconciliationService.cs.
using Microsoft.EntityFrameworkCore;
using CharitySync.Data;
using CharitySync.Data.Entities;

namespace CharitySync.Services;

public sealed partial class FinancialReconciliationService
{
    /// <summary>
    /// Builds one match suggestion per statement row by loading unreconciled income, expenses and
    /// expense groups for the account, then ranking them against each row with the organization's
    /// matching settings.
    /// </summary>
    public async Task<IReadOnlyList<StatementMatchSuggestion>> SuggestStatementMatchesAsync(
        string organizationId,
        string bankAccountId,
        IReadOnlyList<BankStatementImportRow> rows,
        CancellationToken cancellationToken = default)
    {
        // An empty batch returns before any database context is opened.
        if (rows.Count == 0)
        {
            return [];
        }

        // One context serves every query in this call and is disposed when the method returns; all
        // reads are no-tracking.
        await using var db = await _factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        // Income qualifies only while it is outside a deposit batch, outside a finalized statement
        // cycle and not yet cleared.
        var income = await db.Incomes
            .AsNoTracking()
            .Where(i => i.OrganizationId == organizationId &&
                        i.BankAccountId == bankAccountId &&
                        i.DepositBatchId == null &&
                        i.FinalizedBankStatementCycleId == null &&
                        i.ReconciliationCleared == null)
            .Select(i => new MatchCandidate(
                StatementMatchKind.Income,
                i.IncomeId,
                null,
                i.DonationDate,
                null,
                i.Notes,
                i.PaymentMethod,
                i.Amount,
                i.Reference,
                null))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Expense amounts are negated, so an expense of 50 becomes a candidate amount of -50.
        var expenses = await db.Expenses
            .AsNoTracking()
            .Where(e => e.OrganizationId == organizationId &&
                        e.BankAccountId == bankAccountId &&
                        e.FinalizedBankStatementCycleId == null &&
                        e.ReconciliationCleared == null)
            .Select(e => new MatchCandidate(
                StatementMatchKind.Expense,
                e.ExpenseId,
                null,
                e.Date,
                null,
                e.LedgerDescription,
                e.VendorPayee,
                -e.Amount,
                e.Reference,
                e.SettledExpenseId != null))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Each group's date comes from its latest member expense and its amount is the negated sum
        // of its members, so members of 20 and 30 give -50; these correlated subqueries run in the
        // database query.
        var expenseGroups = await db.ExpenseGroups
            .AsNoTracking()
            .Where(g => g.OrganizationId == organizationId &&
                        g.BankAccountId == bankAccountId &&
                        g.FinalizedBankStatementCycleId == null &&
                        g.ReconciliationCleared == null)
            .OrderByDescending(g => g.ExpenseGroupId)
            .Select(g => new MatchCandidate(
                StatementMatchKind.ExpenseGroup,
                g.ExpenseGroupId,
                null,
                g.ExpenseDate,
                db.Expenses
                    .AsNoTracking()
                    .Where(e => e.OrganizationId == organizationId &&
                                e.ExpenseGroupId == g.ExpenseGroupId)
                    .Max(e => e.Date),
                g.Notes,
                g.PaymentMethod,
                -(db.Expenses
                    .AsNoTracking()
                    .Where(e => e.OrganizationId == organizationId &&
                                e.ExpenseGroupId == g.ExpenseGroupId)
                    .Sum(e => e.Amount)),
                g.Reference,
                db.Expenses
                    .AsNoTracking()
                    .Where(e => e.OrganizationId == organizationId &&
                                e.ExpenseGroupId == g.ExpenseGroupId)
                    .Select(e => e.ConsumedExpenseId)
                    .Any(id => id != null)))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Rows are matched against this combined pool, and nothing is removed from it after a
        // suggestion, so one candidate can be suggested for several rows.
        var candidates = income
            .Concat(expenses)
            .Concat(expenseGroups)
            .ToList();

        var payeeRules = await db.PayeeCategoryRules
            .AsNoTracking()
            .Where(r => r.OrganizationId == organizationId)
            .Select(r => new { r.PayeePattern, r.AccountingCategoryId })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var matchingSettings = await db.OrganizationMatchingSettings
            .AsNoTracking()
            .SingleOrDefaultAsync(s => s.OrganizationId == organizationId, cancellationToken)
            .ConfigureAwait(false);

        // With no settings row the tolerance is 0; otherwise its absolute value is used, so a
        // stored -0.05 acts as 0.05.
        var amountTolerance = matchingSettings is null
            ? 0m
            : Math.Abs(matchingSettings.AmountTolerance);

        // The date window defaults to 3 days and is never below 1, so a stored 0 becomes 1.
        var dateWindowDays = matchingSettings is null
            ? 3
            : Math.Max(1, matchingSettings.DateWindowDays);

        var matchSuggestions = new List<StatementMatchSuggestion>();

        // Rows are visited by transaction date, so the returned suggestions follow that order
        // rather than the input order.
        foreach (var row in rows.OrderBy(r => r.TransactionDate))
        {
            // A row carrying an upload id gets no suggestion, so the result can hold fewer entries
            // than the input.
            if (ReadSourceColumnValue(row, BankStatementProfileOptions.SourceColumnUploadId) is not null)
            {
                continue;
            }

            // A row counts as settled only when its amount is negative and IsCashCheckDeposit
            // accepts it.
            var settled = row.Amount < 0m &&
                          (row.Amount < 0m) &&
                          IsCashCheckDeposit(row);

            var exactCandidates = candidates
                .Where(candidate =>
                    !candidate.HasDuplicateFingerprint &&
                    CanSuggestMatch(row, candidate))
                .ToList();

            // Ranking keys in order: income before other kinds, then band High, Medium, Low, then
            // points, then day distance, then id by ordinal; an Expense at High loses to an Income
            // at Medium because kind is compared first.
            var scoredCandidates = exactCandidates
                .Select(candidate => new
                {
                    Candidate = candidate,
                    Score = ScoreMatchCandidate(row, candidate, payeeRules, amountTolerance, dateWindowDays)
                })
                .OrderByDescending(item => item.Candidate.Kind == StatementMatchKind.Income ? 1 : 0)
                .ThenByDescending(item => item.Score.Band switch
                {
                    StatementMatchConfidence.High => 3,
                    StatementMatchConfidence.Medium => 2,
                    _ => 1
                })
                .ThenByDescending(item => item.Score.Points)
                .ThenBy(item => Math.Abs(item.Candidate.Date.Date == row.TransactionDate.Date ? 0 : (Math.Abs((item.Candidate.Date.Date - row.TransactionDate.Date).Days))))
                .ThenBy(item => item.Candidate.Id, StringComparer.Ordinal)
                .ToList();

            // A lone exact candidate is picked here.
            var singleCandidate = exactCandidates.Count == 1
                ? exactCandidates[0]
                : null;

            var topScoredCandidate = scoredCandidates
                .FirstOrDefault();

            // scoredCandidates holds one entry per exact candidate, so whenever any exists its top
            // entry replaces the pick; the result is the first of the ranking, or null when none
            // matched.
            if (topScoredCandidate is not null)
            {
                singleCandidate = topScoredCandidate.Candidate;
            }

            // A settled row stores the pick in the settled income slot whatever its kind, and the
            // three cleared ids then stay null.
            var settledIncomeId = settled ? singleCandidate?.Id : null;
            // For an unsettled row exactly one of the three cleared ids is filled, chosen by the
            // pick's kind.
            var clearedIncomeId = !settled && singleCandidate?.Kind == StatementMatchKind.Income
                ? singleCandidate.Id
                : null;
            var clearedExpenseId = !settled && singleCandidate?.Kind == StatementMatchKind.Expense
                ? singleCandidate.Id
                : null;
            var clearedExpenseGroupId = !settled && singleCandidate?.Kind == StatementMatchKind.ExpenseGroup
                ? singleCandidate.Id
                : null;

            // A saved row counts as already matched only when exactly one saved row in the batch
            // shares its record id; two saved rows with the same id give a count of 2 and so no
            // match.
            var matchedPersistedRow = row.Source == BankStatementRowSource.DatabaseRecord &&
                                      rows.Count(item =>
                                          item.Source == BankStatementRowSource.DatabaseRecord &&
                                          string.Equals(
                                              ReadSourceColumnValue(item, BankStatementProfileOptions.SourceColumnRecordId),
                                              ReadSourceColumnValue(row, BankStatementProfileOptions.SourceColumnRecordId),
                                              StringComparison.Ordinal)) == 1;

            // The result type depends only on the saved-row check, not on whether a candidate was
            // found.
            var resultType = matchedPersistedRow
                ? StatementProfileResultTypes.MatchExisting
                : StatementProfileResultTypes.NoMatch;

            // Each suggestion gets a new auto id; its reason is the saved-row message when that
            // applies, otherwise the top candidate's confidence reason, and the score fields fall
            // back to 0, Low and no reasons when nothing matched.
            var suggestion = new StatementMatchSuggestion(
                resultType,
                settledIncomeId,
                null,
                null,
                CreateAutoId(),
                clearedIncomeId,
                clearedExpenseId,
                clearedExpenseGroupId,
                null,
                null,
                null,
                settled ? row.Amount : null,
                matchedPersistedRow
                    ? $"Already matched to saved statement row '{ReadSourceColumnValue(row, BankStatementProfileOptions.SourceColumnRecordId)}'."
                    : (scoredCandidates.Count > 0
                        ? CreateConfidenceReason(scoredCandidates[0].Score)
                        : null),
                matchedPersistedRow,
                scoredCandidates.FirstOrDefault()?.Score.Points ?? 0,
                scoredCandidates.FirstOrDefault()?.Score.Band ?? StatementMatchConfidence.Low,
                scoredCandidates.FirstOrDefault()?.Score.Reasons ?? []);

            matchSuggestions.Add(suggestion);
        }

        // One suggestion is returned for every row not skipped by the upload-id check.
        return matchSuggestions;
    }
}
