/*
 * Pairs a statement match kind with the id of the matched item.
 */
namespace CharitySync.Services;

public sealed record FinancialStatementTarget(StatementMatchKind MatchKind, string MatchId);
