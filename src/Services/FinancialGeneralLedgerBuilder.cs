/*
 * Builds a general-ledger snapshot for an inclusive date range from income, expense and
 * financial-adjustment records. Build turns each non-deleted record into journal entries, mostly
 * as a debit line paired with an equal credit line, and resolves account, fund, category and
 * income-type names through the supplied dictionaries. Each entry also carries an allocation id,
 * an account token and a fund id. These never reach the output lines but form each entry's
 * canonical identity. Fingerprint then orders the entries by that canonical text, requires every
 * amount and both totals to be exact nonnegative cents, and hashes the schema version plus the
 * ordered lines with SHA-256.
 */
using CharitySync.Data.Entities;

namespace CharitySync.Services;

internal static class FinancialGeneralLedgerBuilder
{
    /// <summary>
    /// This version is the first line of the hashed evidence and is also stored in the snapshot, so
    /// changing it changes every hash, even for identical entries.
    /// </summary>
    internal const int JournalSchemaVersion = 5;
    /// <summary>
    /// This limit counts whole cents. ExactCents divides it by 100 to compare it with amounts in
    /// currency units.
    /// </summary>
    private const decimal MaximumSafeCents = 9_007_199_254_740_991m;

    internal static GeneralLedgerSnapshot Build(
        DateTime periodStart,
        DateTime periodEnd,
        IReadOnlyList<IncomeEntity> income,
        IReadOnlyList<BudgetExpenseEntity> expenses,
        IReadOnlyList<FinancialAdjustmentEntity> adjustments,
        IReadOnlyDictionary<string, string> accounts,
        IReadOnlyDictionary<string, string> funds,
        IReadOnlyDictionary<string, string> categories,
        IReadOnlyDictionary<string, string> incomeTypes)
    {
        // Dropping the time of day makes both bounds, and each record date tested by Included,
        // compare by calendar day. Equal start and end dates cover one day.
        var start = periodStart.Date;
        var end = periodEnd.Date;
        if (end < start)
        {
            throw new InvalidOperationException("The ledger end date must be on or after its start date.");
        }

        var entries = new List<JournalEntry>();
        bool Included(DateTime value) => value.Date >= start && value.Date <= end;
        // The fund name resolves to null when the fund id is null or unknown. The allocation id
        // falls back to the source id when none is given.
        void Add(DateTime date, string sourceType, string sourceId, string? allocationId, string description,
            string account, string accountToken, string? fundId, decimal debit, decimal credit)
        {
            entries.Add(new(new(
                date,
                sourceType,
                sourceId,
                description,
                account,
                FundName(funds, fundId),
                debit,
                credit),
                allocationId ?? sourceId,
                accountToken,
                fundId));
        }

        foreach (var item in income.Where(item => !item.IsDeleted))
        {
            var description = item.Notes ?? item.InKind ?? "Income";
            var incomeType = FundName(incomeTypes, item.IncomeTypeId) ?? "Unclassified";
            // An income counts as in-kind if it has any nonblank InKind text, or if its resolved
            // type name matches an in-kind key. An unresolved type becomes "Unclassified", which
            // never matches.
            var inKind = IsInKind(incomeType, item.InKind);
            // Recognition uses the donation date and deposit uses its own date, and each is tested
            // separately. An income donated in one period and deposited in the next gives only its
            // recognition pair in the first period and only its deposit pair in the second.
            if (Included(item.DonationDate))
            {
                Add(item.DonationDate, "Income", item.IncomeId, item.IncomeId, description,
                    inKind ? "Noncash Asset: In-kind contributions" : "Undeposited Funds",
                    inKind ? "asset:inkind" : "asset:undeposited", item.FundId, item.Amount, 0);
                Add(item.DonationDate, "Income", item.IncomeId, item.IncomeId, description,
                    $"Income: {incomeType}", IdentityToken("income:", item.IncomeTypeId, "unclassified"),
                    item.FundId, 0, item.Amount);
            }

            // Without an explicit deposit date, a nonblank reconciled statement-cycle id makes the
            // donation date serve as the deposit date. Otherwise the income has no deposit
            // entries.
            var depositDate = item.DepositDate
                ?? (string.IsNullOrWhiteSpace(item.ReconciledBankStatementCycleId)
                    ? null : item.DonationDate);
            // In-kind income never gets deposit entries. Its value stays on the noncash asset
            // line.
            if (!inKind && depositDate is { } value && Included(value))
            {
                Add(value, "Deposit", item.IncomeId, item.IncomeId, description,
                    $"Bank: {FundName(accounts, item.BankAccountId) ?? "Unassigned"}",
                    IdentityToken("bank:", item.BankAccountId, "unassigned"), item.FundId, item.Amount, 0);
                Add(value, "Deposit", item.IncomeId, item.IncomeId, description, "Undeposited Funds",
                    "asset:undeposited", item.FundId, 0, item.Amount);
            }
        }

        foreach (var item in expenses.Where(item => !item.IsDeleted && Included(item.DateOccurred)))
        {
            var description = item.Description ?? item.Vendor ?? "Expense";
            // When a transaction id exists it becomes the shared source id, while BudgetExpenseId
            // stays the allocation id. This keeps apart several budget expenses that come from one
            // transaction.
            var allocation = item.ExpenseTransactionId ?? item.BudgetExpenseId;
            Add(item.DateOccurred, "Expense", allocation, item.BudgetExpenseId, description,
                $"Expense: {FundName(categories, item.BudgetCategoryId) ?? "Unclassified"}",
                IdentityToken("expense:", item.BudgetCategoryId, "unclassified"),
                item.FundId, item.Amount, 0);
            Add(item.DateOccurred, "Expense", allocation, item.BudgetExpenseId, description,
                $"Bank: {FundName(accounts, item.BankAccountId) ?? "Unassigned"}",
                IdentityToken("bank:", item.BankAccountId, "unassigned"), item.FundId, 0, item.Amount);
        }

        foreach (var item in adjustments.Where(item => !item.IsDeleted && Included(item.EffectiveDate)))
        {
            // The missing-fund check runs before the type check, so a record with both problems
            // reports the fund error.
            var tracedPortions = FinancialAdjustmentFundAllocations.Read(item);
            if (tracedPortions is not null &&
                tracedPortions.Any(portion => portion.FundId is null || !funds.ContainsKey(portion.FundId)))
            {
                throw new InvalidOperationException(
                    "A correction refers to a missing retained fund. Synchronize its original fund history before exporting or closing the ledger.");
            }

            // Enum.IsDefined also rejects numeric strings such as "42", which TryParse accepts,
            // and parsing ignores case.
            if (!Enum.TryParse(item.AdjustmentType, true, out FinancialAdjustmentType type) ||
                !Enum.IsDefined(type))
            {
                throw new InvalidOperationException(
                    "A financial adjustment has an unknown accounting type. Review it before exporting or closing the ledger.");
            }

            if (type == FinancialAdjustmentType.FundTransfer)
            {
                // Each fund leg becomes one line, not a pair. A leg of -100 is debited 100 and a
                // leg of +100 is credited 100. Unknown funds appear as "Unassigned" rather than
                // null.
                var legs = FinancialAdjustmentService.GetFundLegs(item);
                for (var index = 0; index < legs.Count; index++)
                {
                    var leg = legs[index];
                    entries.Add(new(new(
                        item.EffectiveDate,
                        "Fund transfer",
                        item.FinancialAdjustmentId,
                        item.Description,
                        "Net assets: Fund transfers",
                        FundName(funds, leg.FundId) ?? "Unassigned",
                        leg.Amount < 0 ? -leg.Amount : 0,
                        leg.Amount > 0 ? leg.Amount : 0),
                        $"{item.FinancialAdjustmentId}{(index == 0 ? ":SourceFund" : ":DestinationFund")}",
                        "netassets:fundtransfers",
                        leg.FundId));
                }

                continue;
            }

            var bankLegs = FinancialAdjustmentService.GetBankLegs(item);
            // This picks the counter account for the bank side by adjustment type. Any type not
            // listed falls into the generic adjustments account.
            var (otherAccount, otherToken) = type switch
            {
                FinancialAdjustmentType.Transfer => ("Transfer Clearing", "clearing:transfer"),
                FinancialAdjustmentType.DonorRefund => ("Income: Contribution refunds", "income:contributionrefunds"),
                FinancialAdjustmentType.ExpenseVoid or FinancialAdjustmentType.VendorCredit =>
                ("Expense recovery: Voids and credits", "expense:recovery"),
                _ => ("Financial adjustments", "adjustment:other"),
            };
            foreach (var bankLeg in bankLegs)
            {
                var bankAccount = $"Bank: {FundName(accounts, bankLeg.BankAccountId) ?? "Unassigned"}";
                var bankToken = IdentityToken("bank:", bankLeg.BankAccountId, "unassigned");
                // The traced portions are repeated for every bank leg. Without them, one portion
                // uses the record's own fund and the bank leg's absolute amount, so a -50 leg
                // posts 50.
                foreach (var fundLeg in tracedPortions
                    ?? [new FinancialAdjustmentFundLeg(item.FundId, Math.Abs(bankLeg.Amount))])
                {
                    // Example: id "A1", leg "Out", traced fund "F2" gives "A1:Out:Fund:F2".
                    // Untraced, it gives "A1:Out".
                    var allocationId = $"{item.FinancialAdjustmentId}:{bankLeg.Leg}{(tracedPortions is null ? "" : $":Fund:{fundLeg.FundId}")}";
                    // A positive bank amount debits the bank and credits the counter account. Zero
                    // and negative amounts reverse the two.
                    if (bankLeg.Amount > 0)
                    {
                        Add(item.EffectiveDate, "Adjustment", item.FinancialAdjustmentId, allocationId,
                            item.Description, bankAccount, bankToken, fundLeg.FundId, fundLeg.Amount, 0);
                        Add(item.EffectiveDate, "Adjustment", item.FinancialAdjustmentId, allocationId,
                            item.Description, otherAccount, otherToken, fundLeg.FundId, 0, fundLeg.Amount);
                    }
                    else
                    {
                        Add(item.EffectiveDate, "Adjustment", item.FinancialAdjustmentId, allocationId,
                            item.Description, otherAccount, otherToken, fundLeg.FundId, fundLeg.Amount, 0);
                        Add(item.EffectiveDate, "Adjustment", item.FinancialAdjustmentId, allocationId,
                            item.Description, bankAccount, bankToken, fundLeg.FundId, 0, fundLeg.Amount);
                    }
                }
            }
        }

        return Fingerprint(entries);
    }

    internal static GeneralLedgerSnapshot Fingerprint(IEnumerable<JournalEntry> entries)
    {
        // Ordering by the ordinal canonical text makes the output order and the hash independent
        // of input order and of culture.
        var canonical = entries
            .Select(entry => (Entry: entry, Line: CanonicalLine(entry)))
            .OrderBy(item => item.Line, StringComparer.Ordinal)
            .ToArray();
        var debits = canonical.Sum(item => item.Entry.Line.Debit);
        var credits = canonical.Sum(item => item.Entry.Line.Credit);
        // Totals are checked as well as single lines, so a sum past the precision limit throws
        // even when each line is valid.
        ExactCents(debits);
        ExactCents(credits);
        // The schema version is hashed as the first line, followed by the sorted canonical lines
        // joined by newlines with no trailing newline.
        var evidence = $"journal-schema:{JournalSchemaVersion.ToString(System.Globalization.CultureInfo.InvariantCulture)}\n" + string.Join('\n', canonical.Select(item => item.Line));
        return new(canonical.Select(item => item.Entry.Line).ToArray(), debits, credits,
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(evidence))),
            JournalSchemaVersion);
    }

    internal static string CanonicalLine(JournalEntry entry)
    {
        const char separator = '|';
        // Text fields are UTF-8 hex, so they contain only hex digits. A '|' inside a
        // description-like id therefore cannot shift field boundaries.
        Span<string> fields =
        [
            entry.Line.Date.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture),
            Hex(entry.Line.SourceType),
            Hex(entry.Line.SourceId),
            Hex(entry.AllocationId),
            Hex(entry.AccountToken),
            string.IsNullOrWhiteSpace(entry.FundId) ? "~" : Hex(entry.FundId),
            ExactCents(entry.Line.Debit),
            ExactCents(entry.Line.Credit)
        ];
        return string.Join(separator, fields);
    }

    private static string Hex(string value) => Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(value));
    private static string ExactCents(decimal value)
    {
        // Example: 12.345 fails because rounding to two places changes it, and -1 fails as
        // negative. 12.50 passes.
        if (value < 0 || decimal.Round(value, 2) != value || value > MaximumSafeCents / 100)
        {
            throw new InvalidOperationException(
                "Ledger amounts and totals must be nonnegative exact cents within the shared accounting precision limit.");
        }

        // 12.50 times 100 is 1250.00, which formats as "1250", a plain integer cent count.
        return (value * 100).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static bool IsInKind(string incomeType, string? description) =>
        !string.IsNullOrWhiteSpace(description) || IsInKindIncomeType(incomeType);

    internal static bool IsInKindIncomeType(string incomeType)
    {
        // Only letters and digits are kept, lowercased, so "In-Kind" gives "inkind" and "Donations
        // in kind" gives "donationsinkind". A null name gives an empty key, which matches nothing.
        var key = new string((incomeType ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        return key is "inkind" or "donationsinkind" or "donationinkind";
    }

    /// <summary>
    /// A null or whitespace id falls back, so "bank:" plus a blank id gives "bank:unassigned".
    /// </summary>
    internal static string IdentityToken(string prefix, string? id, string fallback) =>
        prefix + (string.IsNullOrWhiteSpace(id) ? fallback : id);

    internal static string? FundName(IReadOnlyDictionary<string, string> names, string? id) =>
        id is not null && names.TryGetValue(id, out var name) ? name : null;

    /// <summary>
    /// AllocationId, AccountToken and FundId exist only for canonical ordering and hashing. The
    /// snapshot keeps just Line.
    /// </summary>
    internal sealed record JournalEntry(
        GeneralLedgerLine Line,
        string AllocationId,
        string AccountToken,
        string? FundId);
}
