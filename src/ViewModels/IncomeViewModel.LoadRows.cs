/*
 * Rebuilds the income screen's state for the current organization in one pass. LoadRowsAsync
 * empties every bound collection and resets the selection, then fills donors, reference lists and
 * bank accounts before reading income rows in a second database session. For each reference list
 * it also fetches any donor types, payment methods, income types, funds and bank accounts that
 * loaded rows point at but the organization's own list lacks, so rows can still show names. It
 * then attaches split-allocation and income-group details to each row and fills Incomes. Last, it
 * snapshots the rows into _filteredAllocationRows and restores or resets the sort before ApplySort
 * runs. LoadIncomeRowsAsync supplies the raw rows with their display names.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Messages;
using CharitySync.Services;
using CharitySync.Views.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;

namespace CharitySync.ViewModels;

public partial class IncomeViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    /// <summary>
    /// Callers pass the sort column and direction shown before the reload; with preserveSort false
    /// or a blank prevCol, the sort falls back to newest DonationDate first.
    /// </summary>
    private async Task LoadRowsAsync(bool preserveSort, string? prevCol, bool prevAsc)
    {
        Donors.Clear();
        DonorTypes.Clear();
        Funds.Clear();
        PaymentMethods.Clear();
        Incomes.Clear();
        IncomeTypes.Clear();
        BankAccounts.Clear();
        SelectedIncomeType = null;
        SelectedBankAccount = null;
        // The form resets to a blank income dated today, so a reload never leaves an edit of a row
        // that may no longer exist.
        SelectedIncome = new IncomeModelViewEntity
        {
            DonationDate = DateTime.Today
        };
        // Called right after the reset, so the save state matches the blank form while the awaits
        // below are still running.
        UpdateCanSave();

        // Members are queried with the raw organization id, which may be null, while the reference
        // data below uses the "1" fallback.
        var members = await _context.GetMembersAsync(_currentOrgId);
        foreach (var member in members)
            Donors.Add(member);

        var organizationId = _currentOrgId ?? "1";
        var refData = await _referenceData.LoadAsync(organizationId);
        // Stored here because ApplyFinancialDefaults, called once the bank account is chosen,
        // reads it.
        _financialDefaults = refData.FinancialDefaults;

        var incomeTypes = refData.IncomeTypes;
        var donorTypes = refData.DonorTypes;
        var funds = refData.Funds;
        var paymentMethodList = refData.PaymentMethods;

        List<BankAccountEntity> bankAccountList;
        // This session is disposed before the rows session opens, so only one is open at a time.
        await using (var db = await _sessions.OpenAsync())
        {
            // A blank organization id applies no filter, so every organization's accounts are
            // listed.
            bankAccountList = await db.BankAccounts
                .Where(a => string.IsNullOrWhiteSpace(_currentOrgId) || a.OrganizationId == _currentOrgId)
                .OrderBy(a => a.AccountName)
                .ToListAsync();
        }

        foreach (var incomeType in incomeTypes)
            IncomeTypes.Add(incomeType);
        foreach (var donorType in donorTypes)
            DonorTypes.Add(donorType);
        foreach (var fund in funds)
            Funds.Add(fund);
        // A "(new)" entry with an empty FundId goes last in Funds; the later fund fetches take it
        // out and append it again so it stays at the end.
        Funds.Add(new FundEntity { FundId = string.Empty, OrganizationId = _currentOrgId ?? "1", Name = "(new)" });
        // Raised once, after the placeholder is added; the funds appended further down do not
        // raise it again.
        OnPropertyChanged(nameof(MultiFundChoices));
        foreach (var paymentMethod in paymentMethodList)
            PaymentMethods.Add(paymentMethod);
        foreach (var bankAccount in bankAccountList)
            BankAccounts.Add(bankAccount);
        // With no saved account, a primary "(Add Bank)" entry is added so the selection below
        // still finds a primary account.
        if (BankAccounts.Count == 0)
        {
            BankAccounts.Add(new BankAccountEntity
            {
                OrganizationId = _currentOrgId ?? "1",
                BankName = "(Add Bank)",
                AccountType = "Checking",
                AccountName = "Operating",
                IsPrimary = true
            });
        }

        // Picks the primary account, else the first one; since the list is never empty here, the
        // selection is never null.
        SelectedBankAccount = BankAccounts.FirstOrDefault(b => b.IsPrimary) ?? BankAccounts.FirstOrDefault();
        ApplyFinancialDefaults();

        await using (var rowsDb = await _sessions.OpenAsync())
        {
            var incomeList = await LoadIncomeRowsAsync(rowsDb, _currentOrgId);

            // These ids limit every later query to the rows just loaded.
            var referencedIds = incomeList.Select(r => r.IncomeId).ToList();
            // A second read of the same rows gives the type, account and amount fields keyed by
            // IncomeId for the lookups and split totals below.
            var allIncomeFields = await rowsDb.Incomes
                .Where(i => referencedIds.Contains(i.IncomeId))
                .Select(i => new
                {
                    i.IncomeId,
                    i.IncomeTypeId,
                    i.BankAccountId,
                    i.FundId,
                    i.Amount,
                })
                .ToListAsync();
            // Rows with a blank income type are left out, so such rows keep the type
            // LoadIncomeRowsAsync copied; ToDictionary needs each IncomeId to be unique here.
            var incomeTypeIdByIncome = allIncomeFields
                .Where(x => !string.IsNullOrWhiteSpace(x.IncomeTypeId))
                .ToDictionary(x => x.IncomeId, x => x.IncomeTypeId);
            var bankAccountIds = allIncomeFields
                .Where(i => !string.IsNullOrWhiteSpace(i.BankAccountId))
                .Select(i => i.BankAccountId!)
                .Distinct()
                .ToList();
            var bankAccountNames = await rowsDb.BankAccounts
                .Where(a => bankAccountIds.Contains(a.BankAccountId))
                .Select(a => new { a.BankAccountId, a.AccountName })
                .ToListAsync();

            var referencedDonorTypeIds = incomeList
                .Select(row => row.DonorTypeId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct()
                .ToList();
            // An id counts as missing when the organization's DonorTypes list has no entry with
            // it; only those ids are fetched, with no organization filter.
            var missingDonorTypeIds = referencedDonorTypeIds
                .Where(id => DonorTypes.All(value => value.DonorTypeId != id))
                .ToList();
            if (missingDonorTypeIds.Count > 0)
            {
                var referencedDonorTypes = await rowsDb.DonorTypes
                    .AsNoTracking()
                    .Where(value => missingDonorTypeIds.Contains(value.DonorTypeId))
                    .OrderBy(value => value.Name)
                    .ToListAsync();
                // The fetched types, the current list and the rows go to
                // ReconcileReferencedDonorTypes together, so it can change both the list and the
                // rows.
                ReconcileReferencedDonorTypes(DonorTypes, referencedDonorTypes, incomeList);
            }

            var referencedPaymentMethodIds = incomeList
                .Select(row => row.PaymentMethodId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct()
                .ToList();
            var missingPaymentMethodIds = referencedPaymentMethodIds
                .Where(id => PaymentMethods.All(value => value.PaymentMethodId != id))
                .ToList();
            if (missingPaymentMethodIds.Count > 0)
            {
                var referencedPaymentMethods = await rowsDb.PaymentMethods
                    .AsNoTracking()
                    .Where(value => missingPaymentMethodIds.Contains(value.PaymentMethodId))
                    .OrderBy(value => value.Name)
                    .ToListAsync();
                ReconcileReferencedPaymentMethods(PaymentMethods, referencedPaymentMethods, incomeList);
            }

            // Taken from the second read, not from incomeList; Cast<string> only drops nullability
            // after the blank ids are filtered out.
            var referencedIncomeTypeIds = allIncomeFields
                .Select(row => row.IncomeTypeId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct()
                .Cast<string>()
                .ToList();
            var missingIncomeTypeIds = referencedIncomeTypeIds
                .Where(id => IncomeTypes.All(value => value.IncomeTypeId != id))
                .ToList();
            if (missingIncomeTypeIds.Count > 0)
            {
                // Unlike the other lookups, missing income types are limited to this organization
                // or to shared types, meaning a null, empty or "__global__" OrganizationId.
                var referencedIncomeTypes = await rowsDb.IncomeTypes
                    .AsNoTracking()
                    .Where(value => missingIncomeTypeIds.Contains(value.IncomeTypeId)
                        && (value.OrganizationId == organizationId
                            || value.OrganizationId == null
                            || value.OrganizationId == string.Empty
                            || value.OrganizationId == "__global__"))
                    .OrderBy(value => value.Name)
                    .ToListAsync();
                // The returned map turns an old type id into the one the list now holds; every
                // row's type id is looked up and replaced when it appears in the map.
                var typeIdMap = ReconcileReferencedIncomeTypes(IncomeTypes, referencedIncomeTypes);
                // The keys are copied first, so the loop walks a fixed list while dictionary
                // values are overwritten.
                var rowIdsToRemap = incomeTypeIdByIncome.Keys.ToList();
                foreach (var rowId in rowIdsToRemap)
                {
                    if (typeIdMap.TryGetValue(incomeTypeIdByIncome[rowId], out var remappedId))
                        incomeTypeIdByIncome[rowId] = remappedId;
                }
            }

            var referencedFundIds = incomeList
                .Select(row => row.FundId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct()
                .ToList();
            var missingFundIds = referencedFundIds
                .Where(id => Funds.All(value => value.FundId != id))
                .ToList();
            if (missingFundIds.Count > 0)
            {
                // Funds A, B, "(new)" plus a fetched C becomes A, B, C, "(new)": the placeholder
                // is taken out, C is appended, then the placeholder is put back.
                var unknownFundPlaceholder = Funds.FirstOrDefault(item => item.Name == "(new)");
                if (unknownFundPlaceholder != null)
                    Funds.Remove(unknownFundPlaceholder);

                var referencedFunds = await rowsDb.Funds
                    .AsNoTracking()
                    .Where(value => missingFundIds.Contains(value.FundId))
                    .OrderBy(value => value.Name)
                    .ToListAsync();
                foreach (var fund in referencedFunds)
                    Funds.Add(fund);

                if (unknownFundPlaceholder != null)
                    Funds.Add(unknownFundPlaceholder);
            }

            // Accounts named by rows but missing from the organization's list are fetched without
            // an organization filter and appended after the sorted list.
            var missingAccountIds = bankAccountIds
                .Where(id => !BankAccounts.Any(value => value.BankAccountId == id))
                .ToList();
            if (missingAccountIds.Count > 0)
            {
                var referencedAccounts = await rowsDb.BankAccounts
                    .AsNoTracking()
                    .Where(value => missingAccountIds.Contains(value.BankAccountId))
                    .OrderBy(value => value.AccountName)
                    .ToListAsync();
                foreach (var account in referencedAccounts)
                    BankAccounts.Add(account);
            }

            // A split links one or two income rows, so it is loaded when either linked id belongs
            // to a loaded row.
            var splits = await rowsDb.IncomeSplitFundAllocations
                .Where(s => referencedIds.Contains(s.IncomeId1)
                    || (!string.IsNullOrWhiteSpace(s.IncomeId2) && referencedIds.Contains(s.IncomeId2)))
                .ToListAsync();

            // Funds chosen on a split are fetched the same way as row funds, and the "(new)"
            // placeholder again stays last.
            var missingSelectedFundIds = splits
                .Select(split => split.SelectedFundId)
                .Where(id => !string.IsNullOrWhiteSpace(id) && Funds.All(value => value.FundId != id))
                .Distinct()
                .ToList();
            if (missingSelectedFundIds.Count > 0)
            {
                var unknownFundPlaceholder = Funds.FirstOrDefault(item => item.Name == "(new)");
                if (unknownFundPlaceholder != null)
                    Funds.Remove(unknownFundPlaceholder);

                var referencedFunds = await rowsDb.Funds
                    .AsNoTracking()
                    .Where(value => missingSelectedFundIds.Contains(value.FundId))
                    .OrderBy(value => value.Name)
                    .ToListAsync();
                foreach (var fund in referencedFunds)
                    Funds.Add(fund);

                if (unknownFundPlaceholder != null)
                    Funds.Add(unknownFundPlaceholder);
            }

            // Each income id maps to its split, its 1-based place in it and the number of linked
            // rows; a split with both ids gives positions 1 and 2 of 2. Ids are compared
            // ordinally, and a later split overwrites an earlier one for the same id.
            var splitByIncomeId = new Dictionary<string, (IncomeSplitFundAllocationEntity Split, int Position, int RowCount)>(StringComparer.Ordinal);
            foreach (var split in splits)
            {
                var incomeIds = new[] { split.IncomeId1, split.IncomeId2 }
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Cast<string>()
                    .ToList();
                for (var i = 0; i < incomeIds.Count; i++)
                    splitByIncomeId[incomeIds[i]] = (split, i + 1, incomeIds.Count);
            }

            foreach (var r in incomeList)
            {
                // The type id from the second read, remapped when needed, replaces the row's own,
                // and its name comes from IncomeTypes.
                if (incomeTypeIdByIncome.TryGetValue(r.IncomeId, out var tid))
                {
                    r.IncomeTypeId = tid;
                    var incomeType = IncomeTypes.FirstOrDefault(it => it.IncomeTypeId == tid);
                    if (incomeType != null)
                        r.IncomeTypeName = incomeType.Name;
                }

                // The resolved source type name is kept on the row and also fills IncomeTypeName
                // when no type name was found above.
                r.SourceIncomeTypeName = LegacyCheckRegisterIncomeType.Resolve(
                    r.IncomeTypeId,
                    r.IncomeId,
                    r.DonorId,
                    r.TransactionId,
                    r.Notes);
                r.IncomeTypeName ??= r.SourceIncomeTypeName;

                // When the second read has an account id, it replaces the row's own; the name
                // stays null if that account was not found.
                var imported = allIncomeFields.FirstOrDefault(t => t.IncomeId == r.IncomeId);
                if (!string.IsNullOrWhiteSpace(imported?.BankAccountId))
                {
                    var bankAccountName = bankAccountNames.FirstOrDefault(a => a.BankAccountId == imported.BankAccountId)?.AccountName;
                    r.BankAccountId = imported.BankAccountId;
                    r.BankAccountName = bankAccountName;
                }

                if (splitByIncomeId.TryGetValue(r.IncomeId, out var found))
                {
                    var split = found.Split;
                    r.SplitGroupId = split.IncomeSplitFundAllocationEntityId;
                    r.SplitSelectedFundId = split.SelectedFundId;
                    r.SplitPosition = found.Position;
                    r.SplitRowCount = found.RowCount;
                    r.SplitOriginalTotal = split.OriginalTotalAmount;

                    var firstRow = allIncomeFields.FirstOrDefault(t => t.IncomeId == split.IncomeId1);
                    var secondRow = !string.IsNullOrWhiteSpace(split.IncomeId2)
                        ? allIncomeFields.FirstOrDefault(t => t.IncomeId == split.IncomeId2)
                        : null;
                    // The override total wins over the original total. Original 100 with rows of
                    // 60 and 40 gives no discrepancy; a missing linked row, or 60 and 30, flags
                    // one.
                    var combinedTotal = (firstRow?.Amount ?? 0m) + (secondRow?.Amount ?? 0m);
                    r.HasSplitDiscrepancy = firstRow == null
                        || (!string.IsNullOrWhiteSpace(split.IncomeId2) && secondRow == null)
                        || (split.OverrideTotalAmount ?? split.OriginalTotalAmount) != combinedTotal;
                }

                // Income-group data is applied after any split data, overwriting its fields, but
                // an earlier discrepancy flag is kept by the OR.
                if (!string.IsNullOrWhiteSpace(r.IncomeGroupId))
                {
                    // Only loaded rows count, so the position follows incomeList order. A group
                    // total of 150 over loaded rows of 100 and 40 flags a discrepancy, as does a
                    // stored count of 3 with two loaded rows.
                    var groupRows = incomeList.Where(i => i.IncomeGroupId == r.IncomeGroupId).ToList();
                    r.SplitGroupId = r.IncomeGroupId;
                    r.SplitSelectedFundId = r.EnteredFundId ?? r.FundId;
                    r.SplitPosition = groupRows.IndexOf(r) + 1;
                    r.SplitRowCount = r.IncomeGroupAllocationCount ?? groupRows.Count;
                    r.SplitOriginalTotal = r.IncomeGroupTotal ?? groupRows.Sum(i => i.Amount);
                    r.HasSplitDiscrepancy = r.HasSplitDiscrepancy ||
                        groupRows.Count != r.SplitRowCount ||
                        groupRows.Sum(i => i.Amount) != r.SplitOriginalTotal;
                }

                // Runs last, on the final lists, which now include the fetched donor types and
                // payment methods.
                UpdateReferenceDataStatus(
                    r,
                    DonorTypes,
                    PaymentMethods);

                Incomes.Add(r);
            }
        }

        // Snapshot the full loaded set for filtering/sorting.
        _filteredAllocationRows = Incomes.ToList();
        // The sort only survives when both the flag and a column name are given.
        if (preserveSort && !string.IsNullOrWhiteSpace(prevCol))
        {
            _currentSortColumn = prevCol;
            _currentSortAscending = prevAsc;
        }
        else
        {
            // By default the newest donation comes first.
            _currentSortColumn = "DonationDate";
            _currentSortAscending = false;
        }
        ApplySort();
    }

    /// <summary>
    /// Reads the organization's income rows with the donor, donor type, payment method and fund
    /// names they show; a blank organization id matches every organization, as the bank account
    /// query above does.
    /// </summary>
    private static async Task<List<IncomeModelViewEntity>> LoadIncomeRowsAsync(CharitySyncDbContext db, string? organizationId)
    {
        var rows = await db.Incomes.AsNoTracking()
            .Where(i => string.IsNullOrWhiteSpace(organizationId) || i.OrganizationId == organizationId)
            .ToListAsync();
        var donorIds = rows.Select(i => i.DonorId).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToList();
        // Names are trimmed, so a member with only a last name shows just that name; a duplicate
        // MemberId would make ToDictionaryAsync throw.
        var donors = await db.Members.AsNoTracking().Where(m => donorIds.Contains(m.MemberId))
            .ToDictionaryAsync(m => m.MemberId, m => (m.FirstName + " " + m.LastName).Trim());
        // Donor types, payment methods and funds are read for all organizations, so rows outside
        // the current lists still get names.
        var donorTypes = await db.DonorTypes.AsNoTracking().ToDictionaryAsync(d => d.DonorTypeId, d => d.Name);
        var paymentMethods = await db.PaymentMethods.AsNoTracking().ToDictionaryAsync(p => p.PaymentMethodId, p => p.Name);
        var funds = await db.Funds.AsNoTracking().ToDictionaryAsync(f => f.FundId, f => f.Name);
        // The rows are not tracked, so changes the caller makes to these view rows are not saved
        // through this context.
        return rows.Select(i => new IncomeModelViewEntity
        {
            IncomeId = i.IncomeId,
            DonorId = i.DonorId,
            DonorFullName = i.DonorId is not null && donors.TryGetValue(i.DonorId, out var donor) ? donor : null,
            DonorTypeId = i.DonorTypeId,
            DonorTypeName = donorTypes.GetValueOrDefault(i.DonorTypeId),
            Amount = i.Amount,
            PaymentMethodId = i.PaymentMethodId,
            PaymentMethodName = paymentMethods.GetValueOrDefault(i.PaymentMethodId),
            TransactionId = i.TransactionId,
            IncomeGroupId = i.IncomeGroupId,
            EnteredFundId = i.EnteredFundId,
            IncomeGroupTotal = i.IncomeGroupTotal,
            IncomeGroupAllocationCount = i.IncomeGroupAllocationCount,
            FundId = i.FundId,
            FundName = i.FundId is not null ? funds.GetValueOrDefault(i.FundId) : null,
            Restriction = i.Restriction,
            Cleared = i.Cleared,
            Notes = i.Notes,
            InKind = i.InKind,
            DonationDate = i.DonationDate,
            DepositDate = i.DepositDate,
            DepositBatchId = i.DepositBatchId,
            ReconciledBankStatementCycleId = i.ReconciledBankStatementCycleId,
            ReconciledAtUtc = i.ReconciledAtUtc,
            IncomeTypeId = i.IncomeTypeId,
            BankAccountId = i.BankAccountId,
        }).ToList();
    }
}
