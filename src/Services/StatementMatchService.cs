
/*
 * Pairs an imported statement row with a suggested match kind, id, description and confidence
 * text.
 */
namespace CharitySync.Services;

public sealed record StatementMatchSuggestion(
    BankStatementImportRow StatementRow,
    StatementMatchKind MatchKind,
    string? MatchId,
    string? MatchDescription,
    string Confidence)
{
    /// <summary>
    /// Both conditions must hold: a None kind, or an id that is null, empty or only whitespace,
    /// each means no match.
    /// </summary>
    public bool HasMatch => MatchKind != StatementMatchKind.None && !string.IsNullOrWhiteSpace(MatchId);
}
