/*
 * Keeps the income editor's picker selections (income type, donor type, donor, fund, payment
 * method, bank account) in step with the `SelectedIncome` being edited. It also resets the editor,
 * applies organization financial defaults, and merges reference items found on saved incomes into
 * the configured lists by normalized name. Choosing a row sets `SelectedIncome`, whose change
 * handler looks up each picker value in the loaded collections and falls back to a database lookup
 * for the income type; each picker's own handler then writes its choice back into
 * `SelectedIncome`. The shared `_restoringIncomeSelection` flag stops multi-fund drafts and fund
 * entries from being rebuilt while a selection is being restored.
 */
using CharitySync.Data.Entities;
using CharitySync.Messages;
using CharitySync.Services;
using CharitySync.Views.Controls;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;

namespace CharitySync.ViewModels
{
    public partial class IncomeViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
    {
        /// <summary>
        /// Handles a saved income whose `IncomeTypeId` is not in the loaded `IncomeTypes`. It first
        /// reads the stored type through a fresh database session, then falls back to matching the
        /// remembered type name.
        /// </summary>
        private async Task SyncIncomeTypeSelectionAsync(string incomeId)
        {
            try
            {
                IncomeTypeEntity? exactIncomeType = null;
                if (!string.IsNullOrWhiteSpace(incomeId))
                {
                    // The session is opened only for a non-blank id, so a blank id goes straight
                    // to the name match.
                    await using var db = await _sessions.OpenAsync();
                    var storedTypeId = await db.Incomes.Where(i => i.IncomeId == incomeId).Select(i => i.IncomeTypeId).FirstOrDefaultAsync();
                    exactIncomeType = await db.IncomeTypes.FirstOrDefaultAsync(t => t.IncomeTypeId == storedTypeId);
                }

                // The lookups above awaited, and the user may have picked another income in the
                // meantime, so results for a stale id are dropped.
                if (SelectedIncome == null || SelectedIncome.IncomeId != incomeId)
                    return;

                if (exactIncomeType != null)
                {
                    SelectedIncomeType = exactIncomeType;
                    SelectedIncome.IncomeTypeName = exactIncomeType.Name;
                    return;
                }
            }
            catch
            {
                // A failed lookup still reaches the name fallback, but only while the same income
                // is selected.
                if (SelectedIncome == null || SelectedIncome.IncomeId != incomeId)
                    return;
            }

            // Name and `InKind` are read first because nulling `SelectedIncomeType` runs
            // `OnSelectedIncomeTypeChanged`, which writes a null name and clears `InKind`.
            var incomeTypeName = SelectedIncome.IncomeTypeName;
            var savedInKind = SelectedIncome.InKind;
            SelectedIncomeType = null;
            SelectedIncome.IncomeTypeId = null;

            if (string.IsNullOrWhiteSpace(incomeTypeName))
                return;

            // Matching ignores case and outer spaces, so a saved " grants " finds a configured
            // "Grants".
            var normalizedName = incomeTypeName.Trim().ToUpperInvariant();
            var namedIncomeType = IncomeTypes.FirstOrDefault(item =>
                item.Name.Trim().ToUpperInvariant() == normalizedName);
            if (namedIncomeType != null)
            {
                SelectedIncomeType = namedIncomeType;
                SelectedIncome.IncomeTypeName = namedIncomeType.Name;
                // The earlier null selection cleared `InKind`, and only the in-kind type keeps it,
                // so the saved value is put back just for that type.
                if (namedIncomeType.Name?.Equals("Donations – In-Kind", StringComparison.OrdinalIgnoreCase) ?? false)
                    SelectedIncome.InKind = savedInKind;
                SelectedIncome.HasMissingReferenceData = false;
                SelectedIncome.MissingReferenceDataMessage = string.Empty;
                return;
            }

            // With no id match and no name match, the type stays unselected and the row is flagged
            // with a message naming the saved type.
            SelectedIncome.HasMissingReferenceData = true;
            SelectedIncome.MissingReferenceDataMessage =
                $"The saved income type '{incomeTypeName}' could not be found. If this income can be edited, choose a current income type and select Update.";
        }
        /// <summary>
        /// Resets the editor to a blank income dated today. Clearing `SelectedIncomeRow` first is
        /// harmless because its handler ignores null. Each placeholder assignment then flows
        /// through its change handler into the new `SelectedIncome`; for example, the empty
        /// `MemberId` makes `DonorId` null.
        /// </summary>
        [RelayCommand]
        public void ClearIncome()
        {
            if (IsBusy) return;
            SelectedIncomeRow = null;
            SelectedIncome = new IncomeModelViewEntity
            {
                DonationDate = DateTime.Today
            };

            SelectedDonor = new MemberEntity
            {
                MemberId = string.Empty,
                FirstName = string.Empty,
                LastName = string.Empty
            };

            SelectedDonorType = new DonorTypeEntity {DonorTypeId = string.Empty,Name = string.Empty};
            SelectedFund = new FundEntity     {FundId = string.Empty,Name = string.Empty};
            SelectedPaymentMethod = new PaymentMethodEntity {PaymentMethodId = string.Empty,Name = string.Empty};
            SelectedIncomeType = null;
            // Picks the primary bank account, else the first one, else null when there are no
            // accounts.
            SelectedBankAccount = BankAccounts.FirstOrDefault(b => b.IsPrimary) ?? BankAccounts.FirstOrDefault();
            SelectedIncome.Notes = null;
            SelectedIncome.InKind = null;
            SelectedIncome.TransactionId = null;
            SelectedIncome.Amount = 0;
            // Runs after the placeholders, so any cached defaults override them; without cached
            // defaults, the placeholders stay.
            ApplyFinancialDefaults();

            UpdateCanSave();

            // Keeps the arrow icon consistent with the expanded state.
            if (!IsExpanded) {
                IsExpanded = true;
                ButtonImage = "chevron_down.png";
            }
        }

        /// <summary>
        /// A passed `defaults` is cached, so later parameterless calls such as `ClearIncome`
        /// reapply the last known defaults. Each default id is looked up in the loaded list; an id
        /// with no match gives an empty placeholder, or a null income type.
        /// </summary>
        internal void ApplyFinancialDefaults(OrganizationFinancialDefaultsEntity? defaults = null)
        {
            if (defaults != null)
                _financialDefaults = defaults;
            if (_financialDefaults == null)
                return;

            SelectedDonorType = DonorTypes.FirstOrDefault(item => item.DonorTypeId == _financialDefaults.DefaultDonorTypeId)
                ?? new DonorTypeEntity { DonorTypeId = string.Empty, Name = string.Empty };
            SelectedIncomeType = IncomeTypes.FirstOrDefault(item => item.IncomeTypeId == _financialDefaults.DefaultIncomeTypeId);
            SelectedFund = Funds.FirstOrDefault(item => item.FundId == _financialDefaults.DefaultFundId)
                ?? new FundEntity { FundId = string.Empty, Name = string.Empty };
            SelectedPaymentMethod = PaymentMethods.FirstOrDefault(item => item.PaymentMethodId == _financialDefaults.DefaultPaymentMethodId)
                ?? new PaymentMethodEntity { PaymentMethodId = string.Empty, Name = string.Empty };
        }

        /// <summary>
        /// Does nothing when no income is being edited.
        /// </summary>
        private void RefreshSelectedReferenceDataStatus()
        {
            if (SelectedIncome != null)
                UpdateReferenceDataStatus(SelectedIncome, DonorTypes, PaymentMethods);
        }

        /// <summary>
        /// Sets display names and the missing-data flag on a row without instance state, so it can
        /// run for any row. Ids compare case-insensitively, and a blank id counts as not found. The
        /// "No donor" label wins when the donor policy allows no donor for the row's income type.
        /// For example, an unknown `DonorTypeId` plus a blank `PaymentMethodId` yields "The saved
        /// donor type and payment method could not be found…".
        /// </summary>
        internal static void UpdateReferenceDataStatus(
            IncomeModelViewEntity row,
            IEnumerable<DonorTypeEntity> donorTypes,
            IEnumerable<PaymentMethodEntity> paymentMethods)
        {
            ArgumentNullException.ThrowIfNull(row);
            ArgumentNullException.ThrowIfNull(donorTypes);
            ArgumentNullException.ThrowIfNull(paymentMethods);

            var missing = new List<string>();
            var donorType = string.IsNullOrWhiteSpace(row.DonorTypeId) ? null
                : donorTypes.FirstOrDefault(item => string.Equals(item.DonorTypeId, row.DonorTypeId, StringComparison.OrdinalIgnoreCase));
            if (IncomeDonorPolicy.AllowsNoDonor(row.IncomeTypeName)
                && (HasNoDonor(row) || ShowsPostedPlaceholderAsNoDonor(row, donorType?.Name)))
            {
                row.DonorTypeName = "No donor";
            }
            else if (donorType != null)
            {
                row.DonorTypeName = donorType.Name;
            }
            else
            {
                missing.Add("donor type");
                row.DonorTypeName = "Missing donor type";
            }

            // A payment method that is found leaves the row's existing `PaymentMethodName`
            // untouched; only a missing one is relabelled.
            if (string.IsNullOrWhiteSpace(row.PaymentMethodId)
                || !paymentMethods.Any(item => string.Equals(item.PaymentMethodId, row.PaymentMethodId, StringComparison.OrdinalIgnoreCase)))
            {
                missing.Add("payment method");
                row.PaymentMethodName = "Missing method";
            }

            row.HasMissingReferenceData = missing.Count > 0;
            row.MissingReferenceDataMessage = missing.Count == 0
                ? string.Empty
                : $"The saved {string.Join(" and ", missing)} could not be found. If this income can be edited, choose a current value and select Update.";
        }
        /// <summary>
        /// For each donor type referenced by saved incomes, it finds a configured type with the
        /// same normalized name. If none exists, the referenced type is added so it can be shown
        /// and picked. If one exists, rows pointing at the referenced id are moved to the
        /// configured id and name. For example, configured {A, "Member"} and referenced {B, "
        /// member "} turn rows with id "b" into A/"Member".
        /// </summary>
        internal static void ReconcileReferencedDonorTypes(
            ICollection<DonorTypeEntity> configuredDonorTypes,
            IEnumerable<DonorTypeEntity> referencedDonorTypes,
            IEnumerable<IncomeModelViewEntity> incomeRows)
        {
            ArgumentNullException.ThrowIfNull(configuredDonorTypes);
            ArgumentNullException.ThrowIfNull(referencedDonorTypes);
            ArgumentNullException.ThrowIfNull(incomeRows);

            // The rows are materialized once so every pass updates the same row objects.
            var rows = incomeRows.ToList();
            foreach (var referenced in referencedDonorTypes)
            {
                var normalizedName = NormalizeReferenceName(referenced.Name);
                var configured = configuredDonorTypes.FirstOrDefault(item => NormalizeReferenceName(item.Name) == normalizedName);
                if (configured == null)
                {
                    configuredDonorTypes.Add(referenced);
                    continue;
                }

                foreach (var row in rows.Where(item => string.Equals(item.DonorTypeId, referenced.DonorTypeId, StringComparison.OrdinalIgnoreCase)))
                {
                    row.DonorTypeId = configured.DonorTypeId;
                    row.DonorTypeName = configured.Name;
                }
            }
        }
        /// <summary>
        /// Same reset as `ClearIncome`, but it then collapses the panel that `ClearIncome` expands.
        /// </summary>
        [RelayCommand]
        public void ClearEntry() {
            if (IsBusy) return;
            ClearIncome();
            IsExpanded = false;
            ButtonImage = "chevron_up.png";
        }

        /// <summary>
        /// Same name-based merge as for donor types, applied to payment methods and the rows'
        /// `PaymentMethodId` and `PaymentMethodName`.
        /// </summary>
        internal static void ReconcileReferencedPaymentMethods(
            ICollection<PaymentMethodEntity> configuredPaymentMethods,
            IEnumerable<PaymentMethodEntity> referencedPaymentMethods,
            IEnumerable<IncomeModelViewEntity> incomeRows)
        {
            ArgumentNullException.ThrowIfNull(configuredPaymentMethods);
            ArgumentNullException.ThrowIfNull(referencedPaymentMethods);
            ArgumentNullException.ThrowIfNull(incomeRows);

            var rows = incomeRows.ToList();
            foreach (var referenced in referencedPaymentMethods)
            {
                var normalizedName = NormalizeReferenceName(referenced.Name);
                var configured = configuredPaymentMethods.FirstOrDefault(item => NormalizeReferenceName(item.Name) == normalizedName);
                if (configured == null)
                {
                    configuredPaymentMethods.Add(referenced);
                    continue;
                }

                foreach (var row in rows.Where(item => string.Equals(item.PaymentMethodId, referenced.PaymentMethodId, StringComparison.OrdinalIgnoreCase)))
                {
                    row.PaymentMethodId = configured.PaymentMethodId;
                    row.PaymentMethodName = configured.Name;
                }
            }
        }

        /// <summary>
        /// Merges income types by normalized name like the other reconcilers, but returns a map
        /// from referenced id to configured id instead of editing rows. A referenced type that gets
        /// added maps to itself. Keys ignore case, and a repeated referenced id keeps the last
        /// mapping.
        /// </summary>
        internal static IReadOnlyDictionary<string, string> ReconcileReferencedIncomeTypes(
            ICollection<IncomeTypeEntity> configuredIncomeTypes,
            IEnumerable<IncomeTypeEntity> referencedIncomeTypes)
        {
            ArgumentNullException.ThrowIfNull(configuredIncomeTypes);
            ArgumentNullException.ThrowIfNull(referencedIncomeTypes);

            var resolvedIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var referenced in referencedIncomeTypes)
            {
                var normalizedName = NormalizeReferenceName(referenced.Name);
                var configured = configuredIncomeTypes.FirstOrDefault(item => NormalizeReferenceName(item.Name) == normalizedName);
                if (configured == null)
                {
                    configuredIncomeTypes.Add(referenced);
                    configured = referenced;
                }

                resolvedIds[referenced.IncomeTypeId] = configured.IncomeTypeId;
            }

            return resolvedIds;
        }

        /// <summary>
        /// A null name normalizes to an empty string, so all nameless items match each other.
        /// </summary>
        private static string NormalizeReferenceName(string? value)
            => (value ?? string.Empty).Trim().ToUpperInvariant();

        /// <summary>
        /// Split and grouped rows are edited as the row object itself; any other row is replaced by
        /// what `CreateEditorDraft` returns. Null is ignored so clearing the row keeps the editor,
        /// as does a change while busy.
        /// </summary>
        partial void OnSelectedIncomeRowChanged(IncomeModelViewEntity? value)
        {
            if (value != null && !IsBusy)
            {
                SelectedIncome = value.IsSplitTransaction || !string.IsNullOrWhiteSpace(value.IncomeGroupId)
                    ? value
                    : value.CreateEditorDraft();
            }
        }

        /// <summary>
        /// Switching on for a saved, non-draft income swaps in a "Multiple funds" summary marked as
        /// an editor draft, and `IsMultiFundMode` is set again after that swap. The early return
        /// skips the rest because the swap's own handler calls `RefreshDonorPolicy`.
        /// </summary>
        partial void OnIsMultiFundModeChanged(bool value)
        {
            OnPropertyChanged(nameof(ShowSingleFundFields));
            OnPropertyChanged(nameof(IsBankAccountPickerVisible));
            if (value && !_restoringIncomeSelection
                && SelectedIncome is { IsEditorDraft: false } savedIncome
                && !string.IsNullOrWhiteSpace(savedIncome.IncomeId))
            {
                var draft = savedIncome.CreateTransactionSummary(savedIncome.Amount, "Multiple funds", false);
                draft.IsEditorDraft = true;
                SelectedIncome = draft;
                IsMultiFundMode = true;
                return;
            }

            // Switching on with a fund already chosen seeds the multi-select with it.
            // `OnSelectedFundsChanged` then builds one entry; a saved income also copies its
            // income type onto that single entry.
            if (value && !_restoringIncomeSelection && !string.IsNullOrWhiteSpace(SelectedFund?.FundId))
            {
                SelectedFunds = new ObservableCollection<object> { SelectedFund };
                if (!string.IsNullOrWhiteSpace(SelectedIncome.IncomeId) && FundEntries.Count == 1)
                    FundEntries[0].IncomeType = SelectedIncomeType;
            }
            // Switching off empties both the selection and the fund entries.
            if (!value)
            {
                SelectedFunds = new ObservableCollection<object>();
                ResetFundEntries();
            }
            RefreshDonorPolicy();
        }

        /// <summary>
        /// Rebuilds `FundEntries` in selection order, deduplicated by `FundId`, reusing existing
        /// entries so amounts the user typed survive. It is skipped during restores, but fund
        /// choices still sync.
        /// </summary>
        partial void OnSelectedFundsChanged(IList<object> value)
        {
            SyncFundChoices();
            if (_restoringIncomeSelection)
                return;
            var existing = FundEntries.ToDictionary(r => r.Fund.FundId, StringComparer.Ordinal);
            ResetFundEntries();
            foreach (var f in value.OfType<FundEntity>().DistinctBy(f => f.FundId)) {
                // A new entry takes the income's amount only when there were no entries before and
                // exactly one item is selected. For example, income 50 with a first fund gives 50;
                // adding a second fund later gives it 0.
                var r = existing.GetValueOrDefault(f.FundId) ?? new IncomeFundEntry {
                    Fund = f, IncomeTypes=IncomeTypes, IncomeType=GetNewFundIncomeType(f),
                    Amount = existing.Count == 0 && value.Count == 1 ? SelectedIncome?.Amount ?? 0 : 0
                };
                r.PropertyChanged += FundEntryChanged; FundEntries.Add(r);
            }
            NotifyFundAllocationSummary();
        }

        /// <summary>
        /// When editing a split transaction and a non-draft part arrives, it is replaced by a
        /// summary draft built from the lowest `SplitPosition` part. The draft's total is
        /// `IncomeGroupTotal`, else the parts' sum (e.g. 30 + 20 = 50), else `DisplayAmount` when
        /// there are no parts. Reassigning re-enters this handler with a draft, which skips this
        /// branch.
        /// </summary>
        partial void OnSelectedIncomeChanged(IncomeModelViewEntity? oldValue,IncomeModelViewEntity? newValue)
        {
            if (oldValue != null) oldValue.PropertyChanged -= OnSelectedIncomePropertyChanged;
            if (newValue != null && IsEditingSplitTransaction && !newValue.IsEditorDraft)
            {
                var parts = GetReceiptParts(newValue).ToList();
                var total = newValue.IncomeGroupTotal
                    ?? (parts.Count == 0 ? newValue.DisplayAmount : parts.Sum(part => part.Amount));
                var draft = (parts.OrderBy(part => part.SplitPosition).FirstOrDefault() ?? newValue)
                    .CreateTransactionSummary(total, "Multiple funds", false);
                draft.Amount = total;
                draft.IsEditorDraft = true;
                SelectedIncome = draft;
                return;
            }

            // Set so selection changes below don't rebuild fund entries or create multi-fund
            // drafts; `finally` resets it even if a step throws.
            _restoringIncomeSelection = true;
            try
            {
                if (newValue != null)
                    newValue.PropertyChanged += OnSelectedIncomePropertyChanged;
                OnPropertyChanged(nameof(IsEditingSplitTransaction));
                ReceiptEditIssue = newValue != null && !string.IsNullOrWhiteSpace(newValue.IncomeId)
                    ? GetReceiptEditIssue(newValue)
                    : null;
                UpdateCanSave();
                if (newValue != null)
                {
                    // Ids are saved first because the donor-type and donor handlers overwrite
                    // them: an empty placeholder id or a hidden donor picker clears them.
                    // Restoring them afterwards keeps saved ids when no loaded item matches.
                    var donorId = newValue.DonorId;
                    var donorTypeId = newValue.DonorTypeId;

                    SelectedDonorType = DonorTypes.FirstOrDefault(x => x.DonorTypeId == donorTypeId) ?? new DonorTypeEntity
                    {
                        DonorTypeId = string.Empty,
                        Name = string.Empty
                    };
                    SelectedDonor = Donors.FirstOrDefault(x => x.MemberId == donorId) ?? new MemberEntity
                    {
                        MemberId = string.Empty,
                        FirstName = string.Empty,
                        LastName = string.Empty
                    };
                    newValue.DonorTypeId = donorTypeId;
                    newValue.DonorId = donorId;
                    // Split rows show their selected part's fund, or the row's fund when none is
                    // set.
                    var editorFundId = newValue.IsSplitTransaction && !string.IsNullOrWhiteSpace(newValue.SplitSelectedFundId)
                        ? newValue.SplitSelectedFundId
                        : newValue.FundId;
                    SelectedFund = Funds.FirstOrDefault(x => x.FundId == editorFundId) ?? new FundEntity
                    {
                        FundId = string.Empty,
                        Name = string.Empty
                    };
                    SelectedPaymentMethod = PaymentMethods.FirstOrDefault(x => x.PaymentMethodId == newValue.PaymentMethodId) ?? new PaymentMethodEntity
                    {
                        PaymentMethodId = string.Empty,
                        Name = string.Empty
                    };
                    if (!string.IsNullOrWhiteSpace(newValue.IncomeTypeId))
                    {
                        var incomeType = IncomeTypes.FirstOrDefault(t => t.IncomeTypeId == newValue.IncomeTypeId);
                        if (incomeType != null)
                        {
                            SelectedIncomeType = incomeType;
                            newValue.IncomeTypeName = incomeType.Name;
                        }
                        else
                        {
                            // Not awaited, so the selection finishes now and the income type is
                            // filled in once the database lookup returns.
                            _ = SyncIncomeTypeSelectionAsync(newValue.IncomeId!);
                        }
                    }
                    else
                    {
                        // The null selection runs the type handler, which nulls the name, so the
                        // source name is written after it.
                        SelectedIncomeType = null;
                        newValue.IncomeTypeName = newValue.SourceIncomeTypeName;
                    }
                    // An account id with no loaded match leaves the bank picker empty.
                    SelectedBankAccount = BankAccounts.FirstOrDefault(b => b.BankAccountId == newValue.BankAccountId);
                }
                else
                {
                    SelectedIncomeType = null;
                }
                RestoreGroupedFundEntries(newValue);
            }
            finally
            {
                _restoringIncomeSelection = false;
            }
            // Runs after the flag is cleared, once every selection has been applied.
            RefreshDonorPolicy();

            if (!IsExpanded)
            {
                IsExpanded = true;
                ButtonImage = "chevron_down.png";
            }
        }

        /// <summary>
        /// Creates a blank income if none exists, so a donor picked first still has somewhere to
        /// go. A blank `MemberId` stores a null `DonorId`. The name is trimmed, so "Ann" with an
        /// empty last name gives "Ann", and the empty placeholder gives an empty string.
        /// </summary>
        partial void OnSelectedDonorChanged(MemberEntity? value)
        {
            if (SelectedIncome == null)
                SelectedIncome = new IncomeModelViewEntity { DonationDate = DateTime.Today };

            SelectedIncome.DonorId = string.IsNullOrWhiteSpace(value?.MemberId) ? null : value.MemberId;
            SelectedIncome.DonorFullName = value == null ? null : (value.FirstName + " " + value.LastName).Trim();

            OnPropertyChanged(nameof(SelectedDonorTypeChoice));
            UpdateCanSave();
        }

        /// <summary>
        /// Copies the type's id and name into the income. `InKind` survives only for the type named
        /// exactly "Donations – In-Kind" (ignoring case); any other type, or null, clears it.
        /// </summary>
        partial void OnSelectedIncomeTypeChanged(IncomeTypeEntity? value){
            if (SelectedIncome != null){SelectedIncome.IncomeTypeId = value?.IncomeTypeId;SelectedIncome.IncomeTypeName = value?.Name;
                if (!(value?.Name?.Equals("Donations – In-Kind", StringComparison.OrdinalIgnoreCase) ?? false))
                    SelectedIncome.InKind = null;
            }OnPropertyChanged(nameof(IsInKindEnabled));OnPropertyChanged(nameof(IsBankAccountPickerVisible));
            RefreshDonorPolicy();
        }

        /// <summary>
        /// Moves the collection listener to the new list and runs it once with null arguments, so
        /// the replaced list is handled immediately.
        /// </summary>
        partial void OnDonorTypesChanged(
            ObservableCollection<DonorTypeEntity> oldValue,
            ObservableCollection<DonorTypeEntity> newValue)
        {
            oldValue.CollectionChanged -= OnDonorTypesCollectionChanged;
            newValue.CollectionChanged += OnDonorTypesCollectionChanged;
            OnDonorTypesCollectionChanged(null, null!);
        }

        /// <summary>
        /// A null type stores an empty `DonorTypeId`, not null. When the donor picker is hidden,
        /// the donor is reset; the placeholder's handler leaves an empty full name, so both donor
        /// fields are then forced to null.
        /// </summary>
        partial void OnSelectedDonorTypeChanged(DonorTypeEntity? value)
        {
            if (SelectedIncome == null)
                SelectedIncome = new IncomeModelViewEntity { DonationDate = DateTime.Today };

            SelectedIncome.DonorTypeId = value?.DonorTypeId ?? string.Empty;
            SelectedIncome.DonorTypeName = value?.Name;

            if (!ShowDonorPicker)
            {
                SelectedDonor = new MemberEntity
                {
                    MemberId = string.Empty,
                    FirstName = string.Empty,
                    LastName = string.Empty
                };
                SelectedIncome.DonorId = null;
                SelectedIncome.DonorFullName = null;
            }
            OnPropertyChanged(nameof(ShowDonorPicker));
            OnPropertyChanged(nameof(DonorIsRequired));
            OnPropertyChanged(nameof(SelectedDonorTypeChoice));
            // Re-checks the missing-data flag because the new donor type may now resolve.
            RefreshSelectedReferenceDataStatus();
            UpdateCanSave();
        }
    }
}
