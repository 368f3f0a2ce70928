/*
 * Carries one saved command's outcome and explanation for an organisation, with an optional commit
 * time.
 */
namespace CharitySync.Services;

public sealed record FinancialSavedOperationOutcomeReview(
    string CommandId,
    string OrganizationId,
    string Outcome,
    string Explanation,
    long? CommittedAtUtc);
