/*
 * Builds treasurer report data: receipt rows grouped by day, by digital giving or by non-donation
 * income type; per-fund balance rows; bank interest totals; and member donation lists. Static
 * helpers classify fund names, payment methods and income types by text matching, and those
 * results decide how receipts are grouped and which amount column each receipt lands in. The async
 * loaders first clear their bound collections and totals, return early when no organization is
 * selected, then query and refill them. Totals held in fields are announced with explicit property
 * change notifications.
 */
using CharitySync.Messages;
using CharitySync.Services;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.ViewModels;

/// <summary>
/// View model for the Financial Reports module.
/// Exposes net income, member donation report, and bank account list.
/// </summary>
public partial class FinancialReportsViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    internal static IReadOnlyList<TreasurerReceiptRow> BuildTreasurerReceiptRows(
        IEnumerable<TreasurerIncomeActivity> activity,
        DateTime reportMonth)
    {
        // The group key picks one row per bucket. Any non-donation income type, such as "Rent",
        // becomes "type:RENT", so all such receipts merge whatever their dates. Digital payments
        // share a single key for the report month. Other receipts group by calendar day. The final
        // sort puts non-digital rows first (false orders before true), then orders by date.
        return activity
            .GroupBy(item => IsNonDonationReceipt(item.IncomeType)
                ? "type:" + item.IncomeType.Trim().ToUpperInvariant()
                : IsDigitalPayment(item.PaymentMethod)
                    ? $"digital:{reportMonth:yyyyMM}"
                    : $"date:{item.DonationDate:yyyyMMdd}")
            .Select(group =>
            {
                var rows = group.ToList();
                bool isDigital = group.Key.StartsWith("digital:", StringComparison.Ordinal);
                bool nonDonation = group.Key.StartsWith("type:", StringComparison.Ordinal);
                // A digital row sorts at the report month. Any other row sorts at the date part of
                // its earliest receipt, which matters for type groups that span several days.
                var sortDate = isDigital
                    ? reportMonth
                    : rows.Min(item => item.DonationDate).Date;
                // Designated means any fund that matches neither the current nor the benevolent
                // check. Grouping ignores case, so "Missions" and "missions" merge under the first
                // spelling seen.
                var designatedFunds = rows
                    .Where(item => !IsCurrentFund(item.FundName) && !IsBenevolentFund(item.FundName))
                    .GroupBy(item => item.FundName, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                var notes = designatedFunds
                    .Select(fund => $"{fund.Key} {fund.Sum(item => item.Amount):C}")
                    .ToList();
                // A type row's description uses the first receipt's trimmed income type. The
                // designated amount uses the same filter as designatedFunds, so it equals the sum
                // of the amounts shown in Note.
                return new TreasurerReceiptRow
                {
                    SortDate = sortDate,
                    IsDigital = isDigital,
                    Description = nonDonation
                        ? $"{rows[0].IncomeType.Trim()} for {reportMonth:MMMM yyyy}"
                        : isDigital
                            ? $"Digital giving for {reportMonth:MMMM yyyy}"
                            : $"Offering - {sortDate:MMMM d, yyyy}",
                    CurrentAmount = rows.Where(item => IsCurrentFund(item.FundName)).Sum(item => item.Amount),
                    BenevolentAmount = rows.Where(item => IsBenevolentFund(item.FundName)).Sum(item => item.Amount),
                    DesignatedAmount = rows.Where(item => !IsCurrentFund(item.FundName) && !IsBenevolentFund(item.FundName)).Sum(item => item.Amount),
                    DesignatedDescription = designatedFunds.Count == 0
                        ? string.Empty
                        : string.Join("; ", designatedFunds.Select(item => item.Key)),
                    Note = notes.Count == 0 ? string.Empty : string.Join("; ", notes)
                };
            })
            .OrderBy(item => item.IsDigital)
            .ThenBy(item => item.SortDate)
            .ToList();
    }

    /// <summary>
    /// A null or blank type returns false, so those receipts fall through to the payment-method
    /// grouping. The "donation" check ignores case.
    /// </summary>
    private static bool IsNonDonationReceipt(string incomeType)
        => !string.IsNullOrWhiteSpace(incomeType)
           && !incomeType.Contains("donation", StringComparison.OrdinalIgnoreCase);

    private static TreasurerSpecialFundRow BuildTreasurerFundRow(
        string fundName,
        string fundId,
        DateTime periodStart,
        DateTime periodEndExclusive,
        IReadOnlyCollection<IncomeEntity> incomes,
        IReadOnlyCollection<BudgetExpenseEntity> expenses,
        IReadOnlyCollection<FinancialAdjustmentEntity> adjustments,
        Func<IncomeEntity, bool>? incomePredicate = null,
        Func<BudgetExpenseEntity, bool>? expensePredicate = null,
        Func<string, bool>? adjustmentFundPredicate = null)
    {
        // By default each predicate matches the fund id exactly. Callers can pass wider predicates
        // to merge several funds into one row.
        incomePredicate ??= item => string.Equals(item.FundId, fundId, StringComparison.Ordinal);
        expensePredicate ??= item => string.Equals(item.FundId, fundId, StringComparison.Ordinal);
        adjustmentFundPredicate ??= id => string.Equals(id, fundId, StringComparison.Ordinal);
        // Opening balance is income before periodStart, minus expenses before it, plus signed
        // adjustment legs before it. For example, 500 in, 200 out and a +50 leg give 350. The
        // period columns use the half-open window from periodStart up to, but not including,
        // periodEndExclusive.
        var beginningBalance =
            incomes.Where(incomePredicate).Where(item => item.DonationDate < periodStart).Sum(item => item.Amount)
            - expenses.Where(expensePredicate).Where(item => item.DateOccurred < periodStart).Sum(item => item.Amount)
            + adjustments
                .Where(item => item.EffectiveDate < periodStart)
                .SelectMany(FinancialAdjustmentService.GetFundLegs)
                .Where(leg => adjustmentFundPredicate(leg.FundId))
                .Sum(leg => leg.Amount);
        return new TreasurerSpecialFundRow
        {
            FundName = fundName,
            BeginningBalance = beginningBalance,
            Received = incomes.Where(incomePredicate).Where(item => item.DonationDate >= periodStart && item.DonationDate < periodEndExclusive).Sum(item => item.Amount),
            Disbursed = expenses.Where(expensePredicate).Where(item => item.DateOccurred >= periodStart && item.DateOccurred < periodEndExclusive).Sum(item => item.Amount),
            TransferOrAdjustment = adjustments
                .Where(item => item.EffectiveDate >= periodStart && item.EffectiveDate < periodEndExclusive)
                .SelectMany(FinancialAdjustmentService.GetFundLegs)
                .Where(leg => adjustmentFundPredicate(leg.FundId))
                .Sum(leg => leg.Amount)
        };
    }

    /// <summary>
    /// Nets every leg of the adjustment regardless of fund, so legs that offset each other cancel
    /// out.
    /// </summary>
    internal static decimal SignedFundAdjustment(FinancialAdjustmentEntity item)
        => FinancialAdjustmentService.GetFundLegs(item).Sum(leg => leg.Amount);

    private static TreasurerBalanceSummaryRow ToBalanceSummary(TreasurerSpecialFundRow row) => new()
    {
        FundClass = row.FundName,
        BeginningBalance = row.BeginningBalance,
        Receipts = row.Received,
        TransferOrAdjustment = row.TransferOrAdjustment,
        Expenses = row.Disbursed
    };

    /// <summary>
    /// Returns the fallback when the id is null, is missing from the map, or maps to a blank name.
    /// </summary>
    private static string GetName(IReadOnlyDictionary<string, string> names, string? id, string fallback)
        => id != null && names.TryGetValue(id, out var name) && !string.IsNullOrWhiteSpace(name)
            ? name
            : fallback;

    /// <summary>
    /// Matching trims and ignores case. "General/Benevolent" counts as current.
    /// </summary>
    private static bool IsCurrentFund(string? name)
        => name?.Trim().Equals("General", StringComparison.OrdinalIgnoreCase) == true
           || name?.Trim().Equals("Current", StringComparison.OrdinalIgnoreCase) == true
           || name?.Trim().Equals("General/Benevolent", StringComparison.OrdinalIgnoreCase) == true;

    private static bool IsDigitalPayment(string? name)
    {
        // Most keywords match as substrings, so "Credit Card" or "Online Giving" count as digital.
        // "ach" must be a whole token after splitting on separators, so "ACH transfer" matches but
        // "each" or "teacher" do not.
        var normalized = (name ?? string.Empty).Trim().ToLowerInvariant();
        return normalized.Contains("digital", StringComparison.Ordinal)
            || normalized.Contains("online", StringComparison.Ordinal)
            || normalized.Contains("tithe", StringComparison.Ordinal)
            || normalized.Contains("electronic", StringComparison.Ordinal)
            || normalized.Split(new[] { ' ', '-', '/', '.', ',' }, StringSplitOptions.RemoveEmptyEntries).Contains("ach")
            || normalized.Contains("card", StringComparison.Ordinal);
    }

    private async Task LoadRegisterReportAsync(CancellationToken cancellationToken)
    {
        // The context is disposed when the method ends. The register is built after the bank
        // accounts are loaded through it.
        await using var db = await _sessions.OpenAsync(cancellationToken);
        await LoadBankAccountsAsync(db, cancellationToken);
        await BuildCheckRegisterAsync(cancellationToken);
    }

    /// <summary>
    /// Normalizing strips every non-alphanumeric character and lowercases the rest, so "Donations -
    /// Restricted" and "donations restricted" both match.
    /// </summary>
    internal static bool IsRestrictedDonationType(string? value)
        => NormalizeIncomeTypeLabel(value) == "donationsrestricted";

    private static string NormalizeIncomeTypeLabel(string? value)
        => new(
            (value ?? string.Empty)
                .Where(char.IsLetterOrDigit)
                .Select(char.ToLowerInvariant)
                .ToArray());

    private void BuildNetIncome()
    {
        // Reads the two period totals as they currently stand, so they must already be computed.
        NetIncomePeriod = TotalRevenuePeriod - TotalExpensesPeriod;
    }

    private async Task BuildMemberDonationReportAsync(CancellationToken cancellationToken)
    {
        // Clearing happens before the organization check, so with no organization selected the
        // report stays empty and the grand total stays zero.
        MemberDonationSummaries.Clear();
        MemberDonationBreakdowns.Clear();
        MemberDonationGrandTotal = decimal.Zero;

        if (string.IsNullOrWhiteSpace(_currentOrgId))
            return;

        var report = await _householdDonationReports.BuildAsync(
            _currentOrgId,
            StartDate,
            EndDate,
            GroupDonationsByHousehold,
            cancellationToken);
        // Stops before the bound collections are touched if cancellation was requested during the
        // await.
        cancellationToken.ThrowIfCancellationRequested();

        foreach (var summary in report.Summaries)
            MemberDonationSummaries.Add(summary);
        foreach (var breakdown in report.Breakdowns)
            MemberDonationBreakdowns.Add(breakdown);
        MemberDonationGrandTotal = report.GrandTotal;
    }

    private async Task BuildBankInterestAsync(CharitySyncDbContext db, CancellationToken cancellationToken)
    {
        // Resetting and announcing the totals first means every early return leaves zeros showing.
        _bankInterestRows.Clear();
        _totalPeriodInterest = 0;
        _totalYtdInterest = 0;
        OnPropertyChanged(nameof(TotalPeriodInterest));
        OnPropertyChanged(nameof(TotalYtdInterest));

        if (string.IsNullOrWhiteSpace(_currentOrgId))
            return;

        var organizationId = _currentOrgId;
        // The period is the selected month, and year-to-date runs from January 1 of the same year
        // up to the start of the next month. For month 3, cycles and interest income dated January
        // through March are loaded.
        var periodStart = new DateTime(Year, SelectedReportMonth, 1);
        var yearStart = new DateTime(periodStart.Year, 1, 1);
        var periodEndExclusive = periodStart.AddMonths(1);
        var ytdCycles = await db.BankStatementCycles.AsNoTracking()
            .Where(item => item.OrganizationId == organizationId
                && item.CycleDate >= yearStart
                && item.CycleDate < periodEndExclusive)
            .ToListAsync(cancellationToken);
        var incomeTypeNames = await LoadIncomeTypeNamesAsync(db, organizationId, cancellationToken);
        IReadOnlyList<BankInterestIncome> ytdInterestIncome =
            await LoadBankInterestIncomeAsync(db, organizationId, incomeTypeNames, yearStart, periodEndExclusive, cancellationToken);
        // An account appears if it has a statement cycle or interest income in the window. Null
        // cycle account ids are dropped, and duplicates are removed.
        var accountIds = ytdCycles.Select(item => item.BankAccountId).OfType<string>()
            .Concat(ytdInterestIncome.Select(item => item.BankAccountId))
            .Distinct()
            .ToList();
        // With no accounts there are no rows, and the totals stay at the zero already announced.
        if (accountIds.Count == 0)
            return;

        // Query filters are bypassed so accounts excluded by them still get interest rows. Rows
        // keep the account-name order.
        var accounts = await db.BankAccounts.AsNoTracking().IgnoreQueryFilters()
            .Where(item => item.OrganizationId == organizationId && accountIds.Contains(item.BankAccountId))
            .OrderBy(item => item.AccountName)
            .ToListAsync(cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // Each row's period and year-to-date interest are summed into the field totals as the row
        // is added.
        var rows = BuildBankInterestRows(accounts, ytdCycles, ytdInterestIncome, periodStart.Month);
        foreach (var row in rows)
        {
            _bankInterestRows.Add(row);
            _totalPeriodInterest += row.PeriodInterest;
            _totalYtdInterest += row.YtdInterest;
        }
        OnPropertyChanged(nameof(TotalPeriodInterest));
        OnPropertyChanged(nameof(TotalYtdInterest));
    }

    private static IQueryable<IncomeTypeEntity> IncomeTypeDefinitions(
        CharitySyncDbContext db,
        string organizationId)
    {
        // Returns the organization's own income types plus shared ones whose organization id is
        // null, empty or "__global__".
        return db.IncomeTypes.AsNoTracking().IgnoreQueryFilters()
            .Where(item => item.OrganizationId == organizationId
                || item.OrganizationId == null
                || item.OrganizationId == string.Empty
                || item.OrganizationId == "__global__");
    }

    private static Task<Dictionary<string, string>> LoadIncomeTypeNamesAsync(
        CharitySyncDbContext db,
        string organizationId,
        CancellationToken cancellationToken)
    {
        // Maps income type id to name with exact, case-sensitive keys. Duplicate ids in the query
        // result make ToDictionaryAsync throw.
        return IncomeTypeDefinitions(db, organizationId)
            .Select(item => new { item.IncomeTypeId, item.Name })
            .ToDictionaryAsync(item => item.IncomeTypeId, item => item.Name, StringComparer.Ordinal, cancellationToken);
    }
}
