namespace CharitySync.Services;

internal static class IncomeDonorPolicy
{
    /// <summary>
    /// A gift counts as donor-less only when it has no donor id, its income type allows that, and
    /// any donor type given is Anonymous or Org.
    /// </summary>
    internal static bool DisplaysNoDonor(
        string incomeType, string? donorId, string? donorTypeId,
        string? donorTypeName)
        => string.IsNullOrWhiteSpace(donorId)
            && AllowsNoDonor(incomeType)
            // Org and Anonymous donor types remain valid.
            && (string.IsNullOrWhiteSpace(donorTypeId)
                || NormalizeLabel(donorTypeName) is "anonymous" or "org");

    // Income types that may be saved without a donor.
    internal static bool AllowsNoDonor(string? incomeTypeName)
        => NormalizeLabel(incomeTypeName) switch
        {
            "rentalincome" or "bankinterest" or "eventrevenue" or
                "rent" or "parsonagerental" or "accountinterest" or
                "interest" or "interestincome" or "programrevenue" or
                "membershipfees" or "investmentincome" or
                "merchandisesales" or "insuranceproceeds" or
                "expensereimbursementvendorcredit" => true,
            _ => false
        };

    /// <summary>
    /// Case, spaces and punctuation are ignored, so "Rental Income" and "rental-income" both become
    /// "rentalincome".
    /// </summary>
    private static string NormalizeLabel(string? value)
        => new((value ?? string.Empty)
            .Where(char.IsLetterOrDigit)
            .Select(char.ToLowerInvariant)
            .ToArray());
}
