/*
 * Builds the member-donations export document and the export file name, and runs tab loading with
 * cancellation, debounced reloads and a load-generation counter. It also turns income report
 * source rows into a flat summary and a fund-column ("rotated") summary. LoadAsync,
 * SelectTabAsync, ActivateAsync and the debounced reload all go through LoadActiveTabAsync, which
 * picks the loader for the captured tab and reports through OperationStatus. The fields
 * _isPageActive, _loadGeneration, _loadCancellation and _debounceCancellation are shared by these
 * paths and are swapped with Interlocked, so a newer load or a CancelPendingLoads call supersedes
 * an older one. The internal static builders read only their arguments, so they can be called
 * without a loaded view model.
 */
using CharitySync.Data.Entities;
using CharitySync.Messages;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.ApplicationModel;

namespace CharitySync.ViewModels;

public sealed partial class FinancialReportsViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    /// <summary>
    /// Returns the params array itself as the row, so the cells keep the order of the section's
    /// columns.
    /// </summary>
    private static IReadOnlyList<object?> ExportRow(params object?[] values) => values;

    /// <summary>
    /// The summary section gets one extra "Report total" row whose household-members cell is null.
    /// The breakdown section has no total row.
    /// </summary>
    private FinancialReportExportDocument BuildMemberDonationsExportDocument()
    {
        var sections = new List<FinancialReportExportSection>
        {
            new(
                "Member / household summary",
                new[]
                {
                    new FinancialReportExportColumn("Contributor", FinancialReportCellFormat.Text, 1.3),
                    new FinancialReportExportColumn("Household members", FinancialReportCellFormat.Text, 2),
                    new FinancialReportExportColumn("Total")
                },
                MemberDonationSummaries.Select(row => ExportRow(row.Contributor, row.Members, row.Total))
                    .Append(ExportRow("Report total", null, MemberDonationGrandTotal))
                    .ToList()),
            new(
                "Donation breakdown",
                new[]
                {
                    new FinancialReportExportColumn("Contributor", FinancialReportCellFormat.Text, 1.3),
                    new FinancialReportExportColumn("Income type", FinancialReportCellFormat.Text, 1.2),
                    new FinancialReportExportColumn("Fund", FinancialReportCellFormat.Text, 1.1),
                    new FinancialReportExportColumn("Payment method", FinancialReportCellFormat.Text),
                    new FinancialReportExportColumn("Household members", FinancialReportCellFormat.Text, 1.5),
                    new FinancialReportExportColumn("Total")
                },
                MemberDonationBreakdowns.Select(row => ExportRow(
                    row.Contributor,
                    row.IncomeType,
                    row.Fund,
                    row.PaymentMethod,
                    row.Members,
                    row.Total)).ToList())
        };

        // The subtitle joins the StartDate–EndDate range, the grouping basis chosen by
        // GroupDonationsByHousehold, and ReportBasisDescription, separated by " | ".
        var basisDescription = GroupDonationsByHousehold ? "Combined by household" : "Individual members";
        var subtitle = $"{StartDate:MMM d, yyyy} – {EndDate:MMM d, yyyy} | {basisDescription} | {ReportBasisDescription}";
        return new FinancialReportExportDocument(
            "Member Donations Report",
            subtitle,
            sections);
    }

    /// <summary>
    /// Spaces in the tab's display name become hyphens. The range part depends on the active tab:
    /// the Income and Budget tabs use their own date pairs, Treasurer uses zero-padded year and
    /// month (month 3 becomes "03"), and all other tabs use StartDate–EndDate.
    /// </summary>
    private string BuildExportBaseFileName()
    {
        var tabSlug = GetTabDisplayName(ActiveTab).Replace(' ', '-');
        var range = ActiveTab == FinancialReportTab.Income
            ? $"{IncomeReportStartDate:yyyyMMdd}-{IncomeReportEndDate:yyyyMMdd}"
            : ActiveTab == FinancialReportTab.Budget
                ? $"{BudgetStartDate:yyyyMMdd}-{BudgetEndDate:yyyyMMdd}"
                : ActiveTab == FinancialReportTab.Treasurer
                ? $"{SelectedYear:D4}{SelectedReportMonth:D2}"
                : $"{StartDate:yyyyMMdd}-{EndDate:yyyyMMdd}";
        return $"CharitySync-{tabSlug}-{range}";
    }

    /// <summary>
    /// Returns 0 when the row has no cell with the given column key, so a fund absent from a period
    /// reads as zero rather than failing.
    /// </summary>
    private static decimal GetRotatedAmount(IncomeReportRotatedRow row, string columnKey) =>
        row.Cells.FirstOrDefault(cell => cell.ColumnKey == columnKey)?.Amount ?? 0m;

    [RelayCommand]
    public Task LoadAsync(CancellationToken cancellationToken = default) => LoadActiveTabAsync(cancellationToken);

    /// <summary>
    /// Change notifications for ActiveTab and its dependent properties are raised only when the tab
    /// actually changes. The reload runs either way, so selecting the current tab again refreshes
    /// it.
    /// </summary>
    public async Task SelectTabAsync(FinancialReportTab tab, CancellationToken cancellationToken = default)
    {
        if (ActiveTab != tab)
        {
            ActiveTab = tab;
            OnPropertyChanged(nameof(ActiveTab));
            OnPropertyChanged(nameof(ReportBasisDescription));
            OnPropertyChanged(nameof(IsDonationStatementReport));
            ExportWordCommand.NotifyCanExecuteChanged();
        }
        await LoadActiveTabAsync(cancellationToken);
    }

    /// <summary>
    /// Bumping the generation makes any load still in flight see a mismatch and leave
    /// OperationStatus alone. Each field is swapped to null before its source is cancelled, and the
    /// loader's finally block then finds a different value and does not clear a newer source.
    /// </summary>
    public void CancelPendingLoads()
    {
        Interlocked.Increment(ref _loadGeneration);
        var debounce = Interlocked.Exchange(ref _debounceCancellation, null);
        debounce?.Cancel();
        var active = Interlocked.Exchange(ref _loadCancellation, null);
        active?.Cancel();
    }

    public Task ActivateAsync(CancellationToken cancellationToken = default)
    {
        _isPageActive = true;
        return LoadActiveTabAsync(cancellationToken);
    }

    /// <summary>
    /// Clearing _isPageActive first makes ScheduleReload and LoadActiveTabAsync return early until
    /// ActivateAsync runs again.
    /// </summary>
    public void Deactivate()
    {
        _isPageActive = false;
        CancelPendingLoads();
    }

    /// <summary>
    /// Each call cancels the previous debounce source, so within the delay window only the last
    /// call reaches a load. Calls are ignored while reloads are suppressed or the page is inactive.
    /// </summary>
    private void ScheduleReload(int delayMilliseconds = 350)
    {
        if (_suppressAutomaticReload || !_isPageActive)
        {
            return;
        }

        var debounce = new CancellationTokenSource();
        var previous = Interlocked.Exchange(ref _debounceCancellation, debounce);
        previous?.Cancel();
        _ = DebounceReloadAsync(debounce, delayMilliseconds);
    }

    private async Task DebounceReloadAsync(CancellationTokenSource source, int delayMilliseconds)
    {
        try
        {
            // A cancelled delay throws OperationCanceledException, which the filtered catch below
            // swallows because this source requested it.
            await Task.Delay(delayMilliseconds, source.Token);
            // The page may have been deactivated or the debounce replaced during the delay, so
            // both are checked again on the main thread before the load starts there.
            await MainThread.InvokeOnMainThreadAsync(() => _isPageActive && !source.IsCancellationRequested
                ? LoadActiveTabAsync(source.Token)
                : Task.CompletedTask);
        }
        catch (OperationCanceledException) when (source.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Any failure other than this debounce's own cancellation is reported as a refresh
            // error.
            OperationStatus.Fail(ReportError(
                ex,
                "refreshing financial reports",
                "Financial reports could not be refreshed."));
        }
        finally
        {
            // Clears the field only if it still holds this source, so a newer debounce stored
            // during the delay stays in place.
            Interlocked.CompareExchange(ref _debounceCancellation, null, source);
            source.Dispose();
        }
    }

    /// <summary>
    /// Does nothing while the page is inactive. A pending organization change is applied first, so
    /// reference data from the previous organization is reset before any tab loads.
    /// </summary>
    private async Task LoadActiveTabAsync(CancellationToken cancellationToken)
    {
        if (!_isPageActive)
        {
            return;
        }

        if (_organizationChangePending)
        {
            _organizationChangePending = false;
            ResetBudgetReference();
            ResetDonationStatements();
            OnPropertyChanged(nameof(OrganizationId));
        }

        // The linked source is cancelled by the caller's token or by the next load, which swaps in
        // its own source and cancels this one.
        var next = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var previous = Interlocked.Exchange(ref _loadCancellation, next);
        previous?.Cancel();
        // The captured generation and tab identify this load. Later tab switches or loads change
        // the fields but not these locals, so messages name the tab that was actually loaded.
        var generation = Interlocked.Increment(ref _loadGeneration);
        var tab = ActiveTab;
        OperationStatus.Begin($"Loading {GetTabDisplayName(tab)}...");

        try
        {
            // With no organization selected, the method shows a warning and returns early. The
            // finally block still disposes the source.
            if (string.IsNullOrWhiteSpace(_currentOrgId))
            {
                OperationStatus.ShowWarning("Select an organization to view financial reports.");
                return;
            }

            // A tab value with no case falls through, loads nothing, and continues to the empty
            // check.
            switch (tab)
            {
                case FinancialReportTab.Income:
                    await LoadIncomeReportAsync(next.Token);
                    break;
                case FinancialReportTab.Budget:
                    await LoadBudgetReportAsync(next.Token);
                    break;
                case FinancialReportTab.Summary:
                    await LoadSummaryReportAsync(next.Token);
                    break;
                case FinancialReportTab.Treasurer:
                    await LoadTreasurerReportAsync(next.Token);
                    break;
                case FinancialReportTab.Register:
                    await LoadRegisterReportAsync(next.Token);
                    break;
                case FinancialReportTab.MemberDonations:
                    await BuildMemberDonationReportAsync(next.Token);
                    break;
                case FinancialReportTab.DonationStatements:
                    await LoadDonationStatementsAsync(next.Token);
                    break;
            }

            // A loader may return normally after cancellation. This turns that case into the
            // filtered catch, so a cancelled load never reports Complete or Empty.
            next.Token.ThrowIfCancellationRequested();
            // A newer load or CancelPendingLoads has bumped the generation, so this load's result
            // must not overwrite the newer status.
            if (generation != Volatile.Read(ref _loadGeneration))
            {
                return;
            }

            // The Income tab with an active donation filter gets a message about the category.
            // Other empty tabs get a generic message built from the lowercased tab name.
            if (IsActiveTabEmpty(tab))
            {
                OperationStatus.ShowEmpty(
                    tab == FinancialReportTab.Income && IncomeDonationFilter.HasValue
                        ? "No income records match the selected category and period."
                        : $"No {GetTabDisplayName(tab).ToLowerInvariant()} records were found for the selected period.");
            }
            else
            {
                OperationStatus.Complete();
            }
        }
        catch (OperationCanceledException) when (next.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Errors from a superseded load are dropped for the same generation reason as above.
            if (generation == Volatile.Read(ref _loadGeneration))
            {
                OperationStatus.Fail(ReportError(
                    ex,
                    $"loading {GetTabDisplayName(tab)}",
                    $"{GetTabDisplayName(tab)} could not be loaded."));
            }
        }
        finally
        {
            // Clears the field only if it still holds this load's source, then disposes it. A
            // newer source swapped in meanwhile is left untouched.
            Interlocked.CompareExchange(ref _loadCancellation, null, next);
            next.Dispose();
        }
    }

    private void ClearIncomeReportRows()
    {
        IncomeReportSummaryRows.Clear();
        IncomeReportDonationRows.Clear();
        IncomeReportRotatedColumns.Clear();
        IncomeReportRotatedRows.Clear();
    }

    /// <summary>
    /// A null IncomeDonationFilter keeps all rows. Otherwise only rows whose IsDonation equals the
    /// filter value are kept, and every list, total and count below uses that filtered set.
    /// </summary>
    private void ApplyIncomeReportSource(IncomeReportSource source)
    {
        var rows = IncomeDonationFilter is { } isDonation
            ? source.Rows.Where(row => row.IsDonation == isDonation).ToList()
            : source.Rows;

        // The collections are cleared before refilling, so rows from a previous load or filter
        // never mix with the new ones.
        ClearIncomeReportRows();
        IncomeReportAttendanceGroupName = source.AttendanceGroupName;

        foreach (var row in rows)
        {
            IncomeReportDonationRows.Add(row);
        }

        foreach (var row in BuildIncomeSummaryRows(rows, source.Breakdown, source.AttendanceByPeriod))
        {
            IncomeReportSummaryRows.Add(row);
        }

        var rotated = BuildIncomeRotatedSummary(rows, source.Breakdown, source.AttendanceByPeriod);
        foreach (var column in rotated.Columns)
        {
            IncomeReportRotatedColumns.Add(column);
        }

        foreach (var row in rotated.Rows)
        {
            IncomeReportRotatedRows.Add(row);
        }

        IncomeReportRotatedTotalRow = rotated.TotalRow;
        IncomeReportAttendanceTotal = rotated.TotalRow.Attendance;
        HasIncomeReportOtherUnrestricted = rotated.HasOtherUnrestrictedIncome;
        IncomeReportTotal = rows.Sum(row => row.Amount);
        IncomeReportEntryCount = CountIncomeReportEntries(rows);
        // IncomeReportAverage has no setter call here, so its change is raised by hand after the
        // total and entry count are updated.
        OnPropertyChanged(nameof(IncomeReportAverage));
    }

    /// <summary>
    /// In-kind income types count as donations. Otherwise the label after NormalizeIncomeTypeLabel
    /// must match one of the listed spellings: singular or plural, plain, restricted or
    /// unrestricted, donation, offering or contribution.
    /// </summary>
    private static bool IsDonationIncomeType(string incomeType)
    {
        if (FinancialGeneralLedgerBuilder.IsInKindIncomeType(incomeType))
        {
            return true;
        }

        return NormalizeIncomeTypeLabel(incomeType) is
            "donation" or
            "offering" or
            "donations" or
            "offerings" or
            "donationrestricted" or
            "restricteddonation" or
            "donationsrestricted" or
            "restricteddonations" or
            "donationunrestricted" or
            "unrestricteddonation" or
            "donationsunrestricted" or
            "unrestricteddonations" or
            "contribution" or
            "contributions";
    }

    /// <summary>
    /// A split income counts once per SplitGroupId, and any other row counts once per IncomeId. For
    /// example, rows with split S1, split S1 and income I9 give keys "split:S1", "split:S1" and
    /// "income:I9", so the count is 2. The prefixes keep an IncomeId from matching a SplitGroupId
    /// with the same text.
    /// </summary>
    internal static int CountIncomeReportEntries(IEnumerable<IncomeReportDonationRow> donations) =>
        donations
            .Select(row => string.IsNullOrWhiteSpace(row.SplitGroupId)
                ? "income:" + row.IncomeId
                : "split:" + row.SplitGroupId)
            .Distinct(StringComparer.Ordinal)
            .Count();

    /// <summary>
    /// Newest donations come first. Rows on the same date are ordered by IncomeId descending with
    /// ordinal comparison, so the order is repeatable.
    /// </summary>
    internal static IReadOnlyList<IncomeReportDonationRow> OrderIncomeReportDonationRows(
        IEnumerable<IncomeReportDonationRow> donations) =>
        donations
            .OrderByDescending(row => row.DonationDate)
            .ThenByDescending(row => row.IncomeId, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Any breakdown other than "Monthly" (compared case-insensitively), including null, is treated
    /// as weekly. Rows are grouped by period, income type and fund, with newest periods first and
    /// type then fund in ascending order.
    /// </summary>
    internal static IReadOnlyList<IncomeReportSummaryRow> BuildIncomeSummaryRows(
        IEnumerable<IncomeReportDonationRow> donations,
        string breakdown,
        IReadOnlyDictionary<DateTime, int>? attendanceByPeriod = null)
    {
        var weekly = !string.Equals(breakdown, "Monthly", StringComparison.OrdinalIgnoreCase);
        return donations
            .GroupBy(row => new
            {
                PeriodStart = GetIncomeReportPeriodStart(row.DonationDate, weekly),
                row.IncomeType,
                row.Fund
            })
            .OrderByDescending(group => group.Key.PeriodStart)
            .ThenBy(group => group.Key.IncomeType, StringComparer.OrdinalIgnoreCase)
            .ThenBy(group => group.Key.Fund, StringComparer.OrdinalIgnoreCase)
            .Select(group =>
            {
                // Attendance is looked up by the first of the month of the group's first row. A
                // weekly group that crosses a month boundary therefore uses that row's month.
                // Non-donation receipts get zero attendance.
                var periodMonth = group.First().DonationDate;
                var attendance = !IsNonDonationReceipt(group.Key.IncomeType)
                    && attendanceByPeriod is not null
                    && attendanceByPeriod.TryGetValue(new DateTime(periodMonth.Year, periodMonth.Month, 1), out var monthlyAttendance)
                        ? monthlyAttendance
                        : 0;
                return new IncomeReportSummaryRow
                {
                    PeriodStart = group.Key.PeriodStart,
                    PeriodEnd = GetIncomeReportPeriodEnd(group.Key.PeriodStart, weekly),
                    IsWeekly = weekly,
                    IncomeType = group.Key.IncomeType,
                    Fund = group.Key.Fund,
                    Total = group.Sum(row => row.Amount),
                    Attendance = attendance,
                    EntryCount = group.Count()
                };
            })
            .ToList();
    }

    /// <summary>
    /// A weekly period starts on the Sunday on or before the date, because Sunday's DayOfWeek is 0;
    /// a Wednesday moves back 3 days. A monthly period starts on the first of the month, and time
    /// of day is dropped in both cases.
    /// </summary>
    internal static DateTime GetIncomeReportPeriodStart(DateTime date, bool weekly) =>
        weekly ? date.Date.AddDays(-(int)date.DayOfWeek) : new DateTime(date.Year, date.Month, 1);

    /// <summary>
    /// Columns are General and Benevolent, then one column per distinct restricted fund in
    /// case-insensitive name order. An "Other unrestricted" column is added only when such rows
    /// exist, and Total comes last. Restricted rows in the General or Benevolent fund stay in those
    /// columns and do not get a restricted column.
    /// </summary>
    internal static IncomeReportRotatedSummary BuildIncomeRotatedSummary(
        IEnumerable<IncomeReportDonationRow> donations,
        string breakdown,
        IReadOnlyDictionary<DateTime, int>? attendanceByPeriod = null)
    {
        var weekly = !string.Equals(breakdown, "Monthly", StringComparison.OrdinalIgnoreCase);
        var rows = donations.ToList();
        var restrictedFunds = rows
            .Where(row => IsRestrictedIncomeReportRow(row)
                && !IsGeneralFund(row.Fund)
                && !IsBenevolentFund(row.Fund))
            .Select(row => RestrictedFundDisplay(row.Fund))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var hasOtherUnrestricted = rows.Any(row =>
            !IsGeneralFund(row.Fund)
            && !IsBenevolentFund(row.Fund)
            && !IsRestrictedIncomeReportRow(row));

        var columns = new List<IncomeReportRotatedColumn>
        {
            new("general", "General"),
            new("benevolent", "Benevolent")
        };
        columns.AddRange(restrictedFunds.Select(name => new IncomeReportRotatedColumn("restricted:" + name, name)));
        if (hasOtherUnrestricted)
        {
            columns.Add(new IncomeReportRotatedColumn("other-unrestricted", "Other unrestricted"));
        }

        columns.Add(new IncomeReportRotatedColumn("total", "Total"));

        // In weekly mode, digital payments form one row per day instead of joining the week's row.
        // In monthly mode, the digital flag is always false, so all payments share the month row.
        var bodyRows = rows
            .GroupBy(row =>
            {
                var isDigital = weekly && IsDigitalPaymentMethod(row.PaymentMethod);
                return new
                {
                    IsDigital = isDigital,
                    PeriodStart = isDigital ? row.DonationDate.Date : GetIncomeReportPeriodStart(row.DonationDate, weekly)
                };
            })
            .Select(group =>
            {
                var isDigital = weekly && group.Key.IsDigital;
                // Digital rows get no attendance, so the total row's attendance and
                // AttendancePeriodCount come only from non-digital periods. The non-donation check
                // uses the income type of the group's first row.
                var attendance = !isDigital
                    && !IsNonDonationReceipt(group.Select(r => r.IncomeType).FirstOrDefault() ?? string.Empty)
                    && attendanceByPeriod is not null
                    && attendanceByPeriod.TryGetValue(new DateTime(group.Key.PeriodStart.Year, group.Key.PeriodStart.Month, 1), out var attendanceTotal)
                    ? attendanceTotal
                    : 0;

                var row = new IncomeReportRotatedRow
                {
                    IsDigital = isDigital,
                    PeriodStart = group.Key.PeriodStart,
                    PeriodEnd = isDigital ? group.Key.PeriodStart : GetIncomeReportPeriodEnd(group.Key.PeriodStart, weekly),
                    IsWeekly = weekly,
                    Attendance = attendance,
                    Cells = BuildRotatedCells(
                        group,
                        hasOtherUnrestricted,
                        includeDigitalInTotal: isDigital || !weekly)
                };

                return row;
            })
            .OrderBy(row => row.IsDigital ? row.PeriodEnd : row.PeriodStart)
            .ThenBy(row => row.IsDigital)
            .ToList();

        return new IncomeReportRotatedSummary(
            columns,
            bodyRows,
            new IncomeReportRotatedRow
            {
                IsTotal = true,
                Attendance = bodyRows.Where(row => !row.IsDigital).Sum(row => row.Attendance),
                AttendancePeriodCount = bodyRows.Count(row => !row.IsDigital),
                Cells = BuildRotatedCells(rows, hasOtherUnrestricted, includeDigitalInTotal: true)
            },
            hasOtherUnrestricted);
    }

    private static bool IsGeneralFund(string fund) =>
        string.Equals(fund?.Trim(), "General", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Without a headcount record, the present count is used, and a meeting absent from
    /// presentCounts gives 0. A headcount-only meeting uses GeneralCount, with a negative value
    /// clamped to 0. Otherwise present plus additional attendees is used, for example 40 + 5 = 45.
    /// </summary>
    private static int AttendanceTotalForMeeting(
        string meetingId,
        IReadOnlyDictionary<string, MeetingHeadcountEntity> headcounts,
        IReadOnlyDictionary<string, int> presentCounts)
    {
        var presentCount = presentCounts.GetValueOrDefault(meetingId);
        if (!headcounts.TryGetValue(meetingId, out var headcount))
        {
            return presentCount;
        }

        return headcount.IsHeadcountOnly
            ? Math.Max(0, headcount.GeneralCount)
            : Math.Max(0, presentCount) + Math.Max(0, headcount.AdditionalAttendees);
    }

    private static bool IsBenevolentFund(string fund) =>
        string.Equals(fund?.Trim(), "Benevolent", StringComparison.OrdinalIgnoreCase);

    private static bool IsRestrictedIncomeReportRow(IncomeReportDonationRow row) =>
        row.Restriction || IsRestrictedDonationType(row.IncomeType);

    /// <summary>
    /// Null becomes empty, then everything except letters and digits is stripped and the rest is
    /// lowercased. "Digital / Online" becomes "digitalonline" and matches.
    /// </summary>
    private static bool IsDigitalPaymentMethod(string paymentMethod)
    {
        var normalized = new string((paymentMethod ?? string.Empty)
            .Where(char.IsLetterOrDigit)
            .Select(char.ToLowerInvariant)
            .ToArray());

        return normalized is "digital" or "digitalonline";
    }

    /// <summary>
    /// A blank fund or one named "Unspecified" (in any case) shares a single "Restricted
    /// (unspecified)" column. Other names are trimmed.
    /// </summary>
    private static string RestrictedFundDisplay(string fund) =>
        string.IsNullOrWhiteSpace(fund) || string.Equals(fund.Trim(), "Unspecified", StringComparison.OrdinalIgnoreCase)
            ? "Restricted (unspecified)"
            : fund.Trim();

    /// <summary>
    /// With no first or last name, the donor type is shown, or "Unspecified" if that is blank too.
    /// </summary>
    private static string ResolveIncomeReportDonor(string firstName, string lastName, string donorType)
    {
        var fullName = (firstName + " " + lastName).Trim();
        return string.IsNullOrWhiteSpace(fullName)
            ? DisplayOrUnspecified(donorType)
            : fullName;
    }

    private static string DisplayOrUnspecified(string value) =>
        string.IsNullOrWhiteSpace(value) ? "Unspecified" : value.Trim();

    /// <summary>
    /// Non-zero monthly amounts are used as entered. Otherwise the annual amount is spread across
    /// the months, and December absorbs the rounding. For example, 1000 gives eleven months of
    /// 83.33 and a December of 83.37, summing back to 1000.
    /// </summary>
    internal static decimal[] ResolveBudgetMonths(BudgetItemEntity item)
    {
        var monthly = new[]
        {
            item.Jan, item.Feb, item.Mar, item.Apr, item.May, item.Jun,
            item.Jul, item.Aug, item.Sep, item.Oct, item.Nov, item.Dec
        };

        if (monthly.Any(amount => amount != 0m))
        {
            return monthly;
        }

        if (item.BudgetAnnualAmount == 0m)
        {
            return monthly;
        }

        var annual = item.BudgetAnnualAmount;
        var values = Enumerable.Repeat(decimal.Round(annual / 12m, 2), 12).ToArray();
        values[11] += annual - values.Sum();
        return values;
    }

    /// <summary>
    /// One session is opened for all steps and disposed after the last one. BuildNetIncome runs
    /// after the revenue and expense builders and before fund totals.
    /// </summary>
    private async Task LoadSummaryReportAsync(CancellationToken cancellationToken)
    {
        await using var db = await _sessions.OpenAsync(cancellationToken);

        await BuildWeeklyDonationsAsync(db, cancellationToken);
        await BuildRevenueSummaryAsync(db, cancellationToken);
        await BuildExpenseSummaryAsync(db, cancellationToken);
        BuildNetIncome();
        await BuildFundTotalsAsync(db, cancellationToken);
        await BuildBankInterestAsync(db, cancellationToken);
    }
}
