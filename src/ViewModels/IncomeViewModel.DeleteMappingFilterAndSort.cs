/*
 * Validates, deletes, filters, sorts and groups income rows for the income page.
 * GetSaveValidationMessage sets a set of per-field error properties and returns the first nonblank
 * message. DeleteIncomeAsync checks edit access, soft-deletes the selected income or its whole
 * group through DeleteIncomeTransactionAsync, then reloads the page. ApplyFilter fills
 * _filteredAllocationRows from Incomes and the search text, then calls ApplySort. ApplySort groups
 * rows by split transaction or single income, orders the groups, and publishes FilteredIncomes;
 * Sort and ToggleTransactionExpansion change the shared sort and expansion state and rerun it.
 * Static helpers edit automatic-allocation notes, check allocation funds and collapse split
 * transactions.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Messages;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;

namespace CharitySync.ViewModels
{
	public partial class IncomeViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
	{
		/// <summary>
		/// Every error property is assigned before a message is picked, so all invalid fields show
		/// their errors together; the returned message is the first nonblank one in the fixed order
		/// below, or null when all are blank.
		/// </summary>
		public string? GetSaveValidationMessage()
		{
			DonorTypeError = HasValidDonorType ? string.Empty : "Select a donor type.";
			DonorError = DonorIsRequired && string.IsNullOrWhiteSpace(SelectedDonor?.MemberId)
				? "Select a donor."
				: string.Empty;
			// In multi-fund mode each FundEntries row needs its own income type, so one missing
			// type fails the whole entry.
			IncomeTypeError = IsMultiFundMode
				? FundEntries.Any(r => r.IncomeType == null) ? "Select an income type for each fund." : string.Empty
				: string.IsNullOrWhiteSpace(SelectedIncomeType?.IncomeTypeId)
					? "Select an income type."
					: string.Empty;
			// Multi-fund mode needs 1 to 20 entries; single mode needs either a chosen fund or, in
			// new-fund mode, a nonblank new fund name.
			FundError = IsMultiFundMode
				? FundEntries.Count < 1 || FundEntries.Count > 20 ? "Select between 1 and 20 funds." : string.Empty
				: !IsNewFundMode && string.IsNullOrWhiteSpace(SelectedFund?.FundId)
				? "Select a fund."
				: IsNewFundMode && string.IsNullOrWhiteSpace(NewFundName)
					? "Enter a name for the new fund."
					: string.Empty;
			// A null income counts as a missing amount. An amount such as 12.345 differs from its
			// two-place rounding and is rejected, while 12.30 equals it and passes.
			AmountError = SelectedIncome == null || SelectedIncome.Amount <= 0
				? "Enter an amount greater than zero."
				: SelectedIncome.Amount != decimal.Round(SelectedIncome.Amount, 2)
					? "Enter an amount with no more than two decimal places."
					: string.Empty;
			// A fund split that does not add up replaces the amount message even when the amount
			// itself was valid.
			if (IsMultiFundMode && !FundAmountsMatch)
			{
				AmountError = FundAllocationMessage;
			}
			PaymentMethodError = string.IsNullOrWhiteSpace(SelectedPaymentMethod?.PaymentMethodId)
				? "Select a payment method."
				: string.Empty;
			// A bank account is required only while its picker is visible.
			BankAccountError = IsBankAccountPickerVisible && string.IsNullOrWhiteSpace(SelectedBankAccount?.BankAccountId)
				? "Select a bank account."
				: string.Empty;

			return new[]
				{
					ReceiptEditIssue,
					DonorTypeError,
					DonorError,
					IncomeTypeError,
					FundError,
					AmountError,
					PaymentMethodError,
					BankAccountError
				}
				.FirstOrDefault(message => !string.IsNullOrWhiteSpace(message));
		}

		/// <summary>
		/// The command form always deletes the entire transaction.
		/// </summary>
		[RelayCommand]
		public Task DeleteIncomeAsync()
			=> DeleteIncomeAsync(SplitTransactionDeleteMode.EntireTransaction);

		public async Task DeleteIncomeAsync(SplitTransactionDeleteMode deleteMode)
		{
			if (!Access.RequireEdit(OperationStatus, "Deleting income"))
			{
				return;
			}
			// The mutation scope is taken after the access check and held to the end of the
			// method, so it also covers the reload below.
			using var mutationScope = Access.BeginMutation();

			if (string.IsNullOrWhiteSpace(SelectedIncome?.IncomeId))
			{
				return; // Nothing on screen to delete.
			}

			// ExecuteAsync only resets the busy flags in a finally block, so a failed delete
			// throws out of this method and the reload is skipped.
			await ExecuteAsync(async () =>
			{
				await using var db = await _sessions.OpenAsync();
				await DeleteIncomeTransactionAsync(db, SelectedIncome.IncomeId);
			}, "Deleting income...");
			// The delete is already saved at this point, so a reload failure is reported as a
			// warning rather than thrown.
			try
			{
				await LoadPageAsync(true);
				ClearEntry();
			}
			catch (Exception ex)
			{
				_organizationLoads.ReportFailure(
					ex,
					null,
					"refreshing income after deleting",
					"The saved income list could not be refreshed.");
				OperationStatus.ShowWarning(
					"Income was deleted on this device. Reopen Income to refresh the list.");
				return;
			}
			OperationStatus.Complete("Income deleted on this device. It will sync when connected.");
		}

		/// <summary>
		/// Only the listed fields are copied; other fields on the target, such as IsDeleted, keep
		/// their current values.
		/// </summary>
		private static void MapToEntity(IncomeEntity target, IncomeModelViewEntity src)
		{
			// Key stays the same
			target.IncomeId = src.IncomeId;

			// Copy changed/known fields
			target.DonorId = src.DonorId;
			target.DonorTypeId = src.DonorTypeId;
			target.Amount = src.Amount;
			target.PaymentMethodId = src.PaymentMethodId;
			target.TransactionId = src.TransactionId;
			target.FundId = src.FundId;
			target.Restriction = src.Restriction;
			target.Cleared = src.Cleared;
			target.Notes = src.Notes;
			target.InKind = src.InKind;
			target.DonationDate = src.DonationDate;
			target.DepositDate = src.DepositDate;
			target.DepositBatchId = src.DepositBatchId;
			target.ReconciledBankStatementCycleId = src.ReconciledBankStatementCycleId;
			target.ReconciledAtUtc = src.ReconciledAtUtc;
			target.IncomeTypeId = src.IncomeTypeId;
		}

		/// <summary>
		/// Splits on semicolons, trims each part and drops parts starting with "Auto-allocated " in
		/// any case. For example, "Gift; Auto-allocated 10% from General" becomes "Gift", and notes
		/// that are empty or hold only automatic notes become null.
		/// </summary>
		internal static string? RemoveAutomaticAllocationNotes(string? notes)
		{
			var retained = (notes ?? string.Empty)
				.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
				.Where(part => !part.StartsWith("Auto-allocated ", StringComparison.OrdinalIgnoreCase))
				.ToList();
			return retained.Count == 0 ? null : string.Join("; ", retained);
		}

		/// <summary>
		/// Appends one automatic note. For example, notes "Gift", percentage 10 and fund name "
		/// General " give "Gift; Auto-allocated 10% from General"; a blank fund name becomes
		/// "selected fund".
		/// </summary>
		internal static string? AddAutomaticAllocationNote(
			string? notes,
			decimal percentage,
			string? selectedFundName)
		{
			var note = $"Auto-allocated {percentage}% from "
			           + (string.IsNullOrWhiteSpace(selectedFundName)
				           ? "selected fund"
				           : selectedFundName.Trim());
			return string.IsNullOrWhiteSpace(notes) ? note : $"{notes}; {note}";
		}

		/// <summary>
		/// Both funds must belong to the given organization and not be soft-deleted; the source is
		/// checked first, and each failure throws its own InvalidOperationException.
		/// </summary>
		internal static async Task ValidateAllocationRuleAsync(
			CharitySyncDbContext db,
			FundAllocationPercentageEntity allocation,
			string organizationId)
		{
			var sourceExists = await db.Funds.AnyAsync(f =>
				f.FundId == allocation.SelectedFundId
				&& f.OrganizationId == organizationId
				&& !f.IsDeleted);
			if (!sourceExists)
			{
				throw new InvalidOperationException("The automatic allocation source fund is not available in this organization.");
			}
			var targetExists = await db.Funds.AnyAsync(f =>
				f.FundId == allocation.ConvertedFundId1
				&& f.OrganizationId == organizationId
				&& !f.IsDeleted);
			if (!targetExists)
			{
				throw new InvalidOperationException("Allocation target fund not found in this organization.");
			}
		}

		internal static async Task CollapseSplitTransactionAsync(
			CharitySyncDbContext db,
			IncomeSplitFundAllocationEntity split,
			IncomeEntity first,
			IncomeEntity? second,
			string targetFundId,
			decimal transactionTotal,
			string notes)
		{
			// A transaction is opened only when none is active, so a caller's transaction is
			// reused and is left for that caller to commit; an owned transaction that is not
			// committed is disposed when the method exits.
			await using var ownedTransaction = db.Database.CurrentTransaction == null
				? await db.Database.BeginTransactionAsync()
				: null;
			// The total is checked after the transaction opens, so throwing here just disposes it
			// with nothing saved.
			if (transactionTotal <= 0 || transactionTotal != decimal.Round(transactionTotal, 2))
			{
				throw new InvalidOperationException("Enter a positive receipt total with no more than two decimal places.");
			}
			// Both rows, or only the first when there is no second, must pass the unposted check
			// before anything is changed.
			await IncomeFundAllocationService.RequireIncomeNormalOperationUnpostedAsync(
				db,
				first.OrganizationId,
				second is null ? [first] : [first, second]);
			first.FundId = targetFundId;
			first.Amount = transactionTotal;
			first.Notes = notes;
			// An existing group id is kept; otherwise the split header's id links the surviving
			// row to it.
			first.IncomeGroupId ??= split.IncomeSplitFundAllocationEntityId;
			first.EnteredFundId = targetFundId;
			first.IncomeGroupTotal = transactionTotal;
			// Only one allocation remains, so the first row now carries the whole total alone.
			first.IncomeGroupAllocationCount = 1;
			split.IsDeleted = true;
			split.DeletedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			if (second is not null)
			{
				second.IncomeGroupId ??= split.IncomeSplitFundAllocationEntityId;
				second.IsDeleted = true;
				second.DeletedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			}
			// All changes to the first row, the second row and the header are saved in one call.
			await db.SaveChangesAsync();
			if (ownedTransaction is not null)
			{
				await ownedTransaction.CommitAsync();
			}
		}

		internal static async Task DeleteIncomeTransactionAsync(
			CharitySyncDbContext db,
			string selectedIncomeId)
		{
			// Soft-deleted rows are still found here, but EnsureIncomeRowsAreEditable then rejects
			// them.
			var income = await db.Incomes.FirstOrDefaultAsync(i => i.IncomeId == selectedIncomeId)
				?? throw new InvalidOperationException("Selected income record was not found.");
			if (string.IsNullOrWhiteSpace(income.IncomeGroupId))
			{
				EnsureIncomeRowsAreEditable([income]);
				income.IsDeleted = true;
				income.DeletedAtUtc = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
				await db.SaveChangesAsync();
				return;
			}

			// A transaction is needed only for grouped income, because its rows and any legacy
			// split header must change together. An ungrouped row is saved on its own.
			await using var ownedTransaction = db.Database.CurrentTransaction == null
				? await db.Database.BeginTransactionAsync()
				: null;
			var groupId = income.IncomeGroupId;
			// The legacy header is matched by group id within the income's organization and may be
			// absent.
			var split = await db.IncomeSplitFundAllocations.FirstOrDefaultAsync(s =>
				s.OrganizationId == income.OrganizationId
				&& s.IncomeSplitFundAllocationEntityId == groupId);
			// Group members are matched by group id only, including the selected row itself.
			var linked = await db.Incomes
				.Where(i => i.IncomeGroupId == groupId)
				.ToListAsync();
			// If any row in the group is protected, the method throws and no row is deleted.
			EnsureIncomeRowsAreEditable(linked);
			// The whole transaction goes: every row of the group, and the legacy split header
			// when the group still has one.
			var deletedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			foreach (var row in linked)
			{
				row.IsDeleted = true;
				row.DeletedAtUtc = deletedAt;
			}
			if (split is not null)
			{
				split.IsDeleted = true;
				split.DeletedAtUtc = deletedAt;
			}
			await db.SaveChangesAsync();
			if (ownedTransaction is not null)
			{
				await ownedTransaction.CommitAsync();
			}
		}

		/// <summary>
		/// An empty sequence passes. Any row that is already deleted, cleared, deposited,
		/// reconciled, or tied to a deposit batch or statement cycle makes the whole call throw.
		/// </summary>
		internal static void EnsureIncomeRowsAreEditable(IEnumerable<IncomeEntity> incomes)
		{
			var protectedIncome = incomes.FirstOrDefault(income =>
				income.IsDeleted
				|| income.Cleared
				|| income.DepositDate.HasValue
				|| income.ReconciledAtUtc.HasValue
				|| !string.IsNullOrWhiteSpace(income.DepositBatchId)
				|| !string.IsNullOrWhiteSpace(income.ReconciledBankStatementCycleId));
			if (protectedIncome != null)
			{
				throw new InvalidOperationException(
					"Cleared, posted or reconciled income cannot be edited or deleted directly. "
					+ "Use the account's clearing or accounting correction workflow first. "
					+ "Reverse the deposit or reopen its statement when required.");
			}
		}

		/// <summary>
		/// Rebuilds _filteredAllocationRows from Incomes, then reruns the sort that publishes the
		/// visible list.
		/// </summary>
		private void ApplyFilter()
		{
			IEnumerable<IncomeModelViewEntity> source;
			if (string.IsNullOrWhiteSpace(SearchQuery))
			{
				source = Incomes;
			}
			else
			{
				// The query is lowercased once and compared against lowercased fields; the amount
				// and donation date are compared through their default string forms.
				var lower = SearchQuery.ToLowerInvariant();

				bool Matches(IncomeModelViewEntity i) =>
					(i.DonorTypeName?.ToLower().Contains(lower) ?? false) ||
					(i.DonorFullName?.ToLower().Contains(lower) ?? false) ||
					(i.IncomeTypeName?.ToLower().Contains(lower) ?? false) ||
					(i.FundName?.ToLower().Contains(lower) ?? false) ||
					(i.BankAccountName?.ToLower().Contains(lower) ?? false) ||
					(i.Amount.ToString().Contains(lower)) ||
					(i.PaymentMethodName?.ToLower().Contains(lower) ?? false) ||
					(i.TransactionId?.ToLower().Contains(lower) ?? false) ||
					(i.InKind?.ToLower().Contains(lower) ?? false) ||
					(i.Notes?.ToLower().Contains(lower) ?? false) ||
					i.DonationDate.ToString().ToLower().Contains(lower);

				var filteredSource = Incomes.Where(Matches).ToList();
				// When any allocation of a split transaction matches, the other allocations of
				// that transaction are pulled in as well. For example, searching one fund name
				// also brings back the sibling allocation of that split.
				var matchingSplitGroups = filteredSource
					.Where(i => i.IsSplitTransaction)
					.Select(i => i.SplitGroupId)
					.ToHashSet(StringComparer.Ordinal);
				source = Incomes
					.Where(income => matchingSplitGroups.Contains(income.SplitGroupId)
						|| Matches(income));
			}
			_filteredAllocationRows = source.ToList();

			// Re-apply sort after filtering
			ApplySort();
		}

		/// <summary>
		/// Until a sort column is set, the method returns before anything is written to
		/// FilteredIncomes.
		/// </summary>
		private void ApplySort()
		{
			if (string.IsNullOrWhiteSpace(_currentSortColumn))
			{
				return;
			}

			// An unknown column name falls back to sorting by IncomeId.
			var propInfo = _currentSortColumn switch
			{
				nameof(IncomeModelViewEntity.DonorTypeName) => (Func<IncomeModelViewEntity, object?>)(i => i.DonorTypeName),
				nameof(IncomeModelViewEntity.DonorFullName) => i => i.DonorFullName,
				nameof(IncomeModelViewEntity.IncomeTypeName) => i => i.IncomeTypeName,
				nameof(IncomeModelViewEntity.FundName) => i => i.FundName,
				nameof(IncomeModelViewEntity.BankAccountName) => i => i.BankAccountName,
				nameof(IncomeModelViewEntity.Amount) => i => i.Amount,
				nameof(IncomeModelViewEntity.PaymentMethodName) => i => i.PaymentMethodName,
				nameof(IncomeModelViewEntity.TransactionId) => i => i.TransactionId,
				nameof(IncomeModelViewEntity.InKind) => i => i.InKind,
				nameof(IncomeModelViewEntity.Notes) => i => i.Notes,
				nameof(IncomeModelViewEntity.DonationDate) => i => i.DonationDate,
				nameof(IncomeModelViewEntity.Restriction) => i => i.Restriction,
				nameof(IncomeModelViewEntity.Cleared) => i => i.Cleared,
				_ => i => i.IncomeId // Default
			};
			// Every row is reset to a plain state first, so detail or summary flags from an
			// earlier pass do not carry over.
			foreach (var row in _filteredAllocationRows)
			{
				row.ConfigureTransactionSummary(false, row.Amount, row.FundName, false);
				row.ConfigureAllocationDetail(false);
			}
			// The "split:" and "income:" prefixes keep a split group id from matching an income
			// id. Rows with SplitPosition 0 sort last: positions 2, 0, 1 give 1, 2, 0, with ties
			// ordered by IncomeId.
			var groups = _filteredAllocationRows
				.GroupBy(i => i.IsSplitTransaction ? "split:" + i.SplitGroupId : "income:" + i.IncomeId)
				.Select(group => new
				{
					SortRow = group.OrderBy(row => row.SplitPosition == 0 ? int.MaxValue : row.SplitPosition).First(),
					Rows = group.OrderBy(row => row.SplitPosition == 0 ? int.MaxValue : row.SplitPosition).ThenBy(row => row.IncomeId).ToList()
				})
				.ToList();
			// When allocations are hidden and the column is Amount, groups sort by their total;
			// otherwise by the first row's value. A 30 + 70 split therefore sorts as 100 in
			// summary view but as 30 when allocations are shown.
			var sortedGroups = _currentSortAscending
				? groups.OrderBy(group => ShowFundAllocations || !string.Equals(_currentSortColumn, nameof(IncomeModelViewEntity.Amount), StringComparison.Ordinal)
					? propInfo(group.SortRow)
					: group.Rows.Sum(row => row.Amount)).ToList()
				: groups.OrderByDescending(group => ShowFundAllocations || !string.Equals(_currentSortColumn, nameof(IncomeModelViewEntity.Amount), StringComparison.Ordinal)
					? propInfo(group.SortRow)
					: group.Rows.Sum(row => row.Amount)).ToList();
			List<IncomeModelViewEntity> visibleRows;
			if (ShowFundAllocations)
			{
				visibleRows = sortedGroups.SelectMany(group => group.Rows).ToList();
			}
			else
			{
				visibleRows = new List<IncomeModelViewEntity>();
				foreach (var group in sortedGroups)
				{
					// GroupBy never yields an empty group, so Rows[0] always exists.
					var first = group.Rows[0];
					if (first.IsSplitTransaction)
					{
						// Builds text such as "General 30 + Building 70", with each amount in
						// currency format and blank fund names shown as "Unspecified fund".
						var summary = string.Join(" + ", group.Rows.Select(row =>
							$"{(string.IsNullOrWhiteSpace(row.FundName) ? "Unspecified fund" : row.FundName)} {row.Amount:C}"));
						var expanded = _expandedTransactionGroups.Contains(first.SplitGroupId);
						var transaction = first.CreateTransactionSummary(group.Rows.Sum(row => row.Amount), summary, expanded);
						if (group.Rows.Select(row => row.IncomeTypeId).Distinct().Count() > 1)
						{
							transaction.IncomeTypeName = "Multiple income types";
						}
						visibleRows.Add(transaction);
						// An expanded transaction lists its allocation rows, marked as detail
						// rows, directly under its summary row.
						if (expanded)
						{
							foreach (var row in group.Rows)
							{
								row.ConfigureAllocationDetail(true);
								visibleRows.Add(row);
							}
						}
					}
					else
					{
						visibleRows.Add(first);
					}
				}
			}
			// A new collection replaces the old one instead of being edited in place.
			FilteredIncomes = new ObservableCollection<IncomeModelViewEntity>(visibleRows);
		}

		[RelayCommand]
		private void ToggleTransactionExpansion(IncomeModelViewEntity? row)
		{
			if (row == null || !row.CanExpandTransaction || string.IsNullOrWhiteSpace(row.SplitGroupId))
			{
				return;
			}
			// Add returns false when the group is already expanded, so a second toggle removes it
			// and collapses the group.
			if (!_expandedTransactionGroups.Add(row.SplitGroupId))
			{
				_expandedTransactionGroups.Remove(row.SplitGroupId);
			}
			ApplySort();
		}

		[RelayCommand]
		public void Sort(string column)
		{
			if (string.IsNullOrWhiteSpace(column))
			{
				return;
			}

			// Picking the same column again flips the direction; for example, choosing Amount
			// twice sorts it descending.
			if (_currentSortColumn == column)
			{
				// Toggle direction if same column is selected
				_currentSortAscending = !_currentSortAscending;
			}
			else
			{
				// New column selected, default to ascending
				_currentSortColumn = column;
				_currentSortAscending = true;
			}

			ApplySort();
		}

		/// <summary>
		/// Ignored while busy; collapsing goes through ClearEntry instead of only resetting
		/// IsExpanded.
		/// </summary>
		[RelayCommand]
		public void ToggleVisibility()
		{
			if (IsBusy)
			{
				return;
			}
			if (IsExpanded)
			{
				ClearEntry();
				return;
			}
			IsExpanded = true;
			ButtonImage = "chevron_down.png";
		}

		/// <summary>
		/// The busy flags are reset even when the operation throws, and the exception still reaches
		/// the caller.
		/// </summary>
		private async Task ExecuteAsync(Func<Task> op, string busy)
		{
			IsBusy = true;
			BusyText = busy;
			try { await op(); }
			finally { IsBusy = false; BusyText = "Processing..."; }
		}

		/// <summary>
		/// The organization id is updated inside the run before the page reloads, and failures are
		/// reported with the given labels.
		/// </summary>
		public void Receive(SelectedOrganizationChangedMessage message)
		{
			_organizationLoads.Run(
				message.OrganizationId,
				async (organizationId, _) =>
				{
					_currentOrgId = organizationId;
					await LoadPageAsync();
				},
				OperationStatus,
				"loading income after an organization change",
				"Income could not be loaded for the selected organization.");
		}

		/// <summary>
		/// Reads the shell's selected organization only while _currentOrgId is blank; a failure is
		/// reported and leaves the id blank.
		/// </summary>
		private void EnsureCurrentOrganization()
		{
			if (!string.IsNullOrWhiteSpace(_currentOrgId))
			{
				return;
			}
			try
			{
				if (AppPage.Current is AppShell shell && shell.SelectedOrganization != null)
				{
					_currentOrgId = shell.SelectedOrganization.OrganizationId;
				}
			}
			catch (Exception ex)
			{
				_organizationLoads.ReportFailure(
					ex,
					null,
					"detecting the selected organization for income",
					"The selected organization could not be detected.");
			}
		}
	}
}
