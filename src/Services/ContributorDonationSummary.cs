/*
 * Immutable per-contributor donation total, keyed by contributor, with a members string.
 */
namespace CharitySync.Services;

public sealed record ContributorDonationSummary(string ContributorKey, string Contributor, string Members, decimal Total);
