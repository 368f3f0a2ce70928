/*
 * Two sealed records hold string fields describing a plan and a license, compared by value.
 */
namespace CharitySync.Views;

public sealed record AccountPlanPreview(string Title, string Capacity, string BasePrice, string BundlePrice, string MessagingAllowance);

public sealed record AccountLicensePreview(string Title, string Status, string Assignment, string Validity);
