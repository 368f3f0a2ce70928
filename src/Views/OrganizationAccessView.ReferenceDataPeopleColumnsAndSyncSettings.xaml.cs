/*
 * Loads an organization's reference lists, People list column layout and sync polling interval
 * into this page's pickers and editors, and saves admin edits to them. LoadReferenceDataAsync is
 * the central loader: it snapshots the selected organization, load generation and access scope,
 * then rechecks them after each await so results from an outdated load are thrown away.
 * ClearReferenceDataState empties the shared fields and unbinds the controls; the loader calls it
 * both at the start and when a load is abandoned. Each edit handler first obtains a reference
 * scope, changes data through CommitReferenceChangeAsync, and on success reloads through
 * LoadReferenceDataAsync so the pickers show the saved values.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Services;
using CharitySync.Views.Controls;
using CharitySync.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CharitySync.Views;

public partial class OrganizationAccessView
{
    private async Task LoadReferenceDataAsync(CancellationToken cancellationToken = default)
    {
        // These three values are captured before any await; IsCurrentLoad compares them later to
        // tell whether this load is still the one the page wants.
        var organizationId = _selectedOrgId;
        int generation = _loadGeneration;
        var actor = _auth.CaptureAccessScope();
        // Clearing before the first await keeps the previous organization's lists and access
        // levels off screen while the new ones load.
        ClearReferenceDataState(clearAccess: true);
        ApplyReferenceDataAvailability();
        if (string.IsNullOrWhiteSpace(organizationId))
        {
            ClearReferenceDataState(clearAccess: true);
            ApplyReferenceDataAvailability();
            return;
        }
        // With licensed access turned off, an empty access map is used instead of asking for
        // per-table levels.
        var referenceAccess = _auth.LicensedAccessEnabled
            ? await _auth.GetTableAccessLevelsForCurrentUserAsync(
                ReferenceTableNames,
                organizationId,
                cancellationToken)
            : new System.Collections.Generic.Dictionary<string, ViewAccessLevel>();
        // A stale result returns without touching any fields, so a newer load that started
        // meanwhile keeps its own state.
        if (!IsCurrentLoad(organizationId, generation, actor, cancellationToken))
            return;
        // The new access levels are stored before the availability refresh so that refresh
        // reflects them; clearAccess is false next so this map is not wiped.
        _referenceAccess = referenceAccess;
        ClearReferenceDataState(clearAccess: false);
        ApplyReferenceDataAvailability();
        // The financial repair runs only in unlicensed mode and only for a user who can edit, and
        // it finishes before the lists are read.
        if (!_auth.LicensedAccessEnabled && Access.CanEdit)
        {
            await _referenceData.RepairFinancialReferenceDataAsync(
                organizationId,
                cancellationToken);
        }
        var reference = await _referenceData.LoadAsync(organizationId, cancellationToken);
        if (!IsCurrentLoad(organizationId, generation, actor, cancellationToken))
        {
            // When the generation and organization still match, the check failed on something else
            // it is given (the actor or the token), so this load's partial state is cleared rather
            // than left showing.
            if (generation == _loadGeneration && organizationId == _selectedOrgId)
            {
                ClearReferenceDataState(clearAccess: true);
                ApplyReferenceDataAvailability();
            }
            return;
        }
        // Every list is taken from the same load result, so the fields always describe one
        // organization at one time.
        _funds = reference.Funds;
        _incomeTypes = reference.IncomeTypes;
        _paymentMethods = reference.PaymentMethods;
        _donorTypes = reference.DonorTypes;
        _budgetCategories = reference.BudgetCategories;
        _maintenanceTypes = reference.MaintenanceTypes;
        _maintenanceAreas = reference.MaintenanceAreas;
        _phoneTypes = reference.PhoneTypes;
        _phoneCarriers = reference.PhoneCarriers;
        _households = reference.Households;
        _financialDefaults = reference.FinancialDefaults;
        // For these pickers the selected item's id is read before ItemsSource is replaced, then
        // the matching item in the fresh list is reselected; if nothing was selected or that id is
        // gone, the selection ends up null.
        var fundsPicker = FindByName("FundsPicker") as Picker;
        FundDefaultIncomeTypePicker.IncomeTypes = _incomeTypes;
        // The fund default income type picker is always reset to no selection on reload, unlike
        // the pickers below that keep their choice.
        FundDefaultIncomeTypePicker.SelectedIncomeType = null;
        if (fundsPicker is not null)
        {
            var selectedFundId = (fundsPicker.SelectedItem as FundEntity)?.FundId;
            fundsPicker.ItemsSource = _funds;
            fundsPicker.SelectedItem = _funds.FirstOrDefault(x => x.FundId == selectedFundId);
        }
        if (FindByName("IncomeTypesPicker") is IncomeTypePicker incomeTypesPicker)
        {
            var selectedIncomeTypeId = incomeTypesPicker.SelectedIncomeType?.IncomeTypeId;
            incomeTypesPicker.IncomeTypes = _incomeTypes;
            incomeTypesPicker.SelectedIncomeType = _incomeTypes.FirstOrDefault(x => x.IncomeTypeId == selectedIncomeTypeId);
        }
        if (FindByName("PaymentMethodsPicker") is Picker paymentMethodsPicker)
        {
            var selectedPaymentMethodId = (paymentMethodsPicker.SelectedItem as PaymentMethodEntity)?.PaymentMethodId;
            paymentMethodsPicker.ItemsSource = _paymentMethods;
            paymentMethodsPicker.SelectedItem = _paymentMethods.FirstOrDefault(x => x.PaymentMethodId == selectedPaymentMethodId);
        }
        if (FindByName("DonorTypesPicker") is Picker donorTypesPicker)
        {
            var selectedDonorTypeId = (donorTypesPicker.SelectedItem as DonorTypeEntity)?.DonorTypeId;
            donorTypesPicker.ItemsSource = _donorTypes;
            donorTypesPicker.SelectedItem = _donorTypes.FirstOrDefault(x => x.DonorTypeId == selectedDonorTypeId);
        }
        // Runs after _financialDefaults has been replaced so the button text matches the newly
        // loaded defaults.
        UpdateFinancialDefaultButtonText();
        // These pickers get a new source but no restored selection.
        if (FindByName("BudgetCategoriesPicker") is Picker budgetCategoriesPicker)
        {
            budgetCategoriesPicker.ItemsSource = _budgetCategories;
        }
        if (FindByName("MaintenanceTypesPicker") is Picker maintenanceTypesPicker)
        {
            maintenanceTypesPicker.ItemsSource = _maintenanceTypes;
        }
        if (FindByName("MaintenanceAreasPicker") is Picker maintenanceAreasPicker)
        {
            maintenanceAreasPicker.ItemsSource = _maintenanceAreas;
        }
        if (FindByName("PhoneTypesPicker") is Picker phoneTypesPicker)
        {
            phoneTypesPicker.ItemsSource = _phoneTypes;
        }
        if (FindByName("PhoneCarriersPicker") is Picker phoneCarriersPicker)
        {
            phoneCarriersPicker.ItemsSource = _phoneCarriers;
        }
        if (FindByName("HouseholdsPicker") is Picker householdsPicker)
        {
            householdsPicker.ItemsSource = _households;
        }
        // The column layout is read only in unlicensed mode or when the Organizations level is at
        // least Read; otherwise null goes to FromJson.
        string? peopleListColumnsJson =
            !_auth.LicensedAccessEnabled || ReferenceLevel("Organizations") >= ViewAccessLevel.Read
                ? await _db.GetPeopleListColumnsJsonAsync(organizationId)
                : null;
        // A third staleness check, because the column read is another await during which the
        // selection or generation may have moved on.
        if (!IsCurrentLoad(organizationId, generation, actor, cancellationToken))
        {
            if (generation == _loadGeneration && organizationId == _selectedOrgId)
            {
                ClearReferenceDataState(clearAccess: true);
                ApplyReferenceDataAvailability();
            }
            return;
        }
        // A new collection instance is built here, so the CollectionView must be given it as its
        // source again.
        _peopleListColumns = MemberListColumnCatalog.FromJson(peopleListColumnsJson);
        if (FindByName("PeopleListColumnsAdmin") is CollectionView peopleListColumnsAdmin)
            peopleListColumnsAdmin.ItemsSource = _peopleListColumns;
        // Final availability refresh after all lists and columns are in place.
        ApplyReferenceDataAvailability();
    }
    /// <summary>
    /// Resets every reference field to an empty list and unbinds the related controls; clearAccess
    /// decides whether the access map is also reset, and the loader passes false right after
    /// storing fresh levels.
    /// </summary>
    private void ClearReferenceDataState(bool clearAccess = true)
    {
        if (clearAccess)
        {
            // Access keys are compared ordinally, so table names must match case exactly.
            _referenceAccess = new System.Collections.Generic.Dictionary<string, ViewAccessLevel>(
                StringComparer.Ordinal);
        }
        _funds = [];
        _incomeTypes = [];
        _paymentMethods = [];
        _donorTypes = [];
        _budgetCategories = [];
        _maintenanceTypes = [];
        _maintenanceAreas = [];
        _phoneTypes = [];
        _phoneCarriers = [];
        _households = [];
        _financialDefaults = null;
        // Clear empties the current column collection in place, so any control still bound to it
        // sees an empty list.
        _peopleListColumns.Clear();
        FundDefaultIncomeTypePicker.IncomeTypes = _incomeTypes;
        FundDefaultIncomeTypePicker.SelectedIncomeType = null;
        if (FindByName("IncomeTypesPicker") is IncomeTypePicker incomeTypesPicker)
        {
            incomeTypesPicker.IncomeTypes = _incomeTypes;
            incomeTypesPicker.SelectedIncomeType = null;
        }
        // Each named picker has its selection cleared before its source is detached; names that
        // FindByName does not resolve to a Picker are skipped.
        foreach (var pickerName in new[]
        {
            "FundsPicker",
            "PaymentMethodsPicker",
            "DonorTypesPicker",
            "BudgetCategoriesPicker",
            "MaintenanceTypesPicker",
            "MaintenanceAreasPicker",
            "PhoneTypesPicker",
            "PhoneCarriersPicker",
            "HouseholdsPicker"
        })
        {
            if (FindByName(pickerName) is Picker picker)
            {
                picker.SelectedItem = null;
                picker.ItemsSource = null;
            }
        }
        if (FindByName("PeopleListColumnsAdmin") is CollectionView peopleListColumnsAdmin)
            peopleListColumnsAdmin.ItemsSource = null;
        // Called after _financialDefaults is set to null so the button text shows the cleared
        // state.
        UpdateFinancialDefaultButtonText();
    }
    private void MovePeopleColumnUp_Clicked(object? sender, EventArgs e) =>
        MovePeopleColumn(sender, -1);
    private void MovePeopleColumnDown_Clicked(object? sender, EventArgs e) =>
        MovePeopleColumn(sender, 1);
    /// <summary>
    /// Moves the column tied to the clicked button by direction steps; the button's
    /// CommandParameter carries the row's option.
    /// </summary>
    private void MovePeopleColumn(object? sender, int direction)
    {
        if (sender is not Button button ||
            button.CommandParameter is not MemberListColumnOption option)
            return;
        // IndexOf is -1 when the option is not in the current collection, for instance after a
        // reset replaced it.
        int index = _peopleListColumns.IndexOf(option);
        if (index < 0)
            return;
        // The target is clamped to the list bounds, so the first row cannot move up and the last
        // cannot move down: with 5 columns, index 4 plus 1 clamps to 4, equals index, and no move
        // occurs.
        int target = Math.Clamp(index + direction, 0, _peopleListColumns.Count - 1);
        if (target != index)
            _peopleListColumns.Move(index, target);
    }
    /// <summary>
    /// Saves the current column order and visibility, serialized by ToJson, for the scope's
    /// organization.
    /// </summary>
    private async void SavePeopleColumnsBtn_Clicked(object? sender, EventArgs e)
    {
        var referenceScope = await RequireReferenceDataEditAsync(
            "change the People list fields");
        // A null scope means the edit was refused, so nothing is saved.
        if (referenceScope is null) return;
        // Only a non-empty list that has every column hidden is refused; an empty list passes this
        // check.
        if (_peopleListColumns.Count > 0 &&
            _peopleListColumns.All(column => !column.IsVisible))
        {
            await DisplayAlert(
                "People list fields",
                "Keep at least one field visible.",
                "OK");
            return;
        }
        // The mutation handle stays open until the handler returns, covering the commit and the
        // status update.
        using var _ = Access.BeginMutation();
        // When the commit reports false the handler exits without a success message.
        if (!await CommitReferenceChangeAsync(
            referenceScope,
            (org, token) => _referenceData.SavePeopleListColumnsAsync(
                org,
                MemberListColumnCatalog.ToJson(_peopleListColumns),
                token)))
            return;
        OperationStatus.Complete(
            "People list fields saved. They will appear the next time the People page refreshes.");
    }
    /// <summary>
    /// Stores null as the column setting, then shows the catalog defaults locally.
    /// </summary>
    private async void ResetPeopleColumnsBtn_Clicked(object? sender, EventArgs e)
    {
        var referenceScope = await RequireReferenceDataEditAsync(
            "restore the People list fields");
        if (referenceScope is null) return;
        using var _ = Access.BeginMutation();
        if (!await CommitReferenceChangeAsync(
            referenceScope,
            (org, token) => _referenceData.SavePeopleListColumnsAsync(org, null, token)))
            return;
        // The defaults replace the collection only after the null save succeeds, and the new
        // instance has to be rebound to the CollectionView.
        _peopleListColumns = new ObservableCollection<MemberListColumnOption>(
            MemberListColumnCatalog.Defaults());
        if (FindByName("PeopleListColumnsAdmin") is CollectionView peopleListColumnsAdmin)
            peopleListColumnsAdmin.ItemsSource = _peopleListColumns;
        OperationStatus.Complete("The default People list fields were restored.");
    }
    /// <summary>
    /// Fills the polling interval entry for the selected organization, or empties it when none is
    /// selected.
    /// </summary>
    private async Task LoadSyncSettingsAsync(CancellationToken cancellationToken = default)
    {
        if (FindByName("SyncPollIntervalEntry") is not Entry entry)
            return;
        if (string.IsNullOrWhiteSpace(_selectedOrgId))
        {
            entry.Text = string.Empty;
            return;
        }
        // All organizations are fetched and the selected one found by id; the token is checked
        // only once this fetch returns, before the entry is written.
        var organization = (await _db.GetOrganizationsAsync()).FirstOrDefault(
            item => item.OrganizationId == _selectedOrgId);
        cancellationToken.ThrowIfCancellationRequested();
        // A missing organization or null interval sends 0 to NormalizePollIntervalSeconds, and the
        // entry shows whatever that returns.
        entry.Text = RemoteSyncMonitorService.NormalizePollIntervalSeconds(
            organization?.SyncPollIntervalSeconds ?? 0).ToString();
    }
    /// <summary>
    /// Validates and saves the polling interval, then pushes it to the sync monitor and starts an
    /// incremental sync.
    /// </summary>
    private async void SaveSyncSettingsBtn_Clicked(object? sender, EventArgs e)
    {
        if (!RequireOrganizationEdit("save synchronization settings")) return;
        if (string.IsNullOrWhiteSpace(_selectedOrgId))
            return;
        // Accepts whole numbers from 30 to 3600 inclusive: "45" passes, "20" and "4000" fail the
        // range, and blank or "abc" fails the parse.
        if (!int.TryParse(
                (FindByName("SyncPollIntervalEntry") as Entry)?.Text,
                out var interval) ||
            interval is < 30 or > 3_600)
        {
            await DisplayAlert(
                "Sync settings",
                $"Enter a polling interval from {30} to {3_600} seconds.",
                "OK");
            return;
        }
        try
        {
            // Both a missing organization and a failed update throw InvalidOperationException,
            // which the catch below reports the same way as any other error.
            var organization = (await _db.GetOrganizationsAsync()).FirstOrDefault(
                item => item.OrganizationId == _selectedOrgId)
                ?? throw new InvalidOperationException(
                    "The selected organization is not available locally.");
            organization.SyncPollIntervalSeconds = interval;
            if (!await _db.UpdateOrganizationAsync(organization))
                throw new InvalidOperationException(
                    "The organization settings could not be saved.");
            // The monitor receives the new interval only after the database update succeeded; a
            // null monitor or incremental sync service is skipped.
            _syncMonitor?.UpdateOrganizationPollInterval(_selectedOrgId, interval);
            if (_incrementalSync is not null)
            {
                // The selected organization is made active before synchronizing so the immediate
                // sync targets it.
                _incrementalSync.SetActiveOrganization(_selectedOrgId);
                await _incrementalSync.SynchronizeActiveOrganizationAsync(false);
            }
            OperationStatus.Complete(
                $"The fallback safety check is now {interval} seconds. " +
                "Change notifications and local edits can still start synchronization sooner.");
        }
        catch (Exception ex)
        {
            // Any exception, including those thrown above, becomes a failed status built by
            // ReportError.
            OperationStatus.Fail(ReportError(
                ex,
                "saving sync settings",
                "Sync settings could not be saved."));
        }
    }
    /// <summary>
    /// Renames the selected fund by changing the picker's own entity and committing it.
    /// </summary>
    private async void RenameFundBtn_Clicked(object? sender, EventArgs e)
    {
        var referenceScope = await RequireReferenceDataEditAsync("rename a fund");
        if (referenceScope is null) return;
        if (!(FindByName("FundsPicker") is Picker fundsPicker) ||
            fundsPicker.SelectedItem is not FundEntity item)
            return;
        // A missing entry counts as empty text, so the prompt below is shown.
        var newName = (FindByName("NewFundEntry") as Entry)?.Text?.Trim() ?? string.Empty;
        if (newName.Length == 0)
        {
            await DisplayAlert("Fund", "Enter the new fund name.", "OK");
            return;
        }
        // The old name is kept so an InvalidOperationException from the commit can put it back on
        // the shared entity.
        var previousName = item.Name;
        item.Name = newName;
        try
        {
            if (!await CommitReferenceChangeAsync(
                referenceScope,
                (org, token) => _referenceData.UpdateAsync(item, referenceScope.OrganizationId, token)))
                return;
        }
        catch (InvalidOperationException exception)
        {
            item.Name = previousName;
            await DisplayAlert("Fund", exception.Message, "OK");
            return;
        }
        // Reloading gives the pickers fresh lists, and the fund picker reselects this fund by id.
        await LoadReferenceDataAsync();
    }
    /// <summary>
    /// Same flow as the fund rename, with the income type picker as the source.
    /// </summary>
    private async void RenameIncomeTypeBtn_Clicked(object? sender, EventArgs e)
    {
        var referenceScope = await RequireReferenceDataEditAsync("rename an income type");
        if (referenceScope is null) return;
        if (!(FindByName("IncomeTypesPicker") is Picker incomeTypesPicker) ||
            incomeTypesPicker.SelectedItem is not IncomeTypeEntity item)
            return;
        var newName = (FindByName("NewIncomeTypeEntry") as Entry)?.Text?.Trim() ?? string.Empty;
        if (newName.Length == 0)
        {
            await DisplayAlert("Income type", "Enter the new income type name.", "OK");
            return;
        }
        var previousName = item.Name;
        item.Name = newName;
        try
        {
            if (!await CommitReferenceChangeAsync(
                referenceScope,
                (org, token) => _referenceData.UpdateAsync(item, referenceScope.OrganizationId, token)))
                return;
        }
        catch (InvalidOperationException exception)
        {
            // Restores the entity's name before showing the error text from the exception.
            item.Name = previousName;
            await DisplayAlert("Income type", exception.Message, "OK");
            return;
        }
        await LoadReferenceDataAsync();
    }
    /// <summary>
    /// Renames the selected payment method by changing the picker's entity before committing it.
    /// </summary>
    private async void RenamePaymentMethodBtn_Clicked(object? sender, EventArgs e)
    {
        var referenceScope = await RequireReferenceDataEditAsync("rename a payment method");
        if (referenceScope is null) return;
        if (!(FindByName("PaymentMethodsPicker") is Picker paymentMethodsPicker) ||
            paymentMethodsPicker.SelectedItem is not PaymentMethodEntity item)
            return;
        var newName = (FindByName("NewPaymentMethodEntry") as Entry)?.Text?.Trim() ?? string.Empty;
        if (newName.Length == 0)
        {
            await DisplayAlert("Payment method", "Enter the new payment method name.", "OK");
            return;
        }
        item.Name = newName;
        if (!await CommitReferenceChangeAsync(
            referenceScope,
            (org, token) => _referenceData.UpdateAsync(item, referenceScope.OrganizationId, token)))
            return;
        // The reload reselects the payment method by id in its picker.
        await LoadReferenceDataAsync();
    }
    /// <summary>
    /// Renames the selected budget category; after the reload its picker has a new source and no
    /// restored selection.
    /// </summary>
    private async void RenameBudgetCategoryBtn_Clicked(object? sender, EventArgs e)
    {
        var referenceScope = await RequireReferenceDataEditAsync("rename a budget category");
        if (referenceScope is null) return;
        if (!(FindByName("BudgetCategoriesPicker") is Picker budgetCategoriesPicker) ||
            budgetCategoriesPicker.SelectedItem is not BudgetCategoryEntity item)
            return;
        var newName = (FindByName("NewBudgetCategoryEntry") as Entry)?.Text?.Trim() ?? string.Empty;
        if (newName.Length == 0)
        {
            await DisplayAlert("Budget category", "Enter the new budget category name.", "OK");
            return;
        }
        item.Name = newName;
        if (!await CommitReferenceChangeAsync(
            referenceScope,
            (org, token) => _referenceData.UpdateAsync(item, referenceScope.OrganizationId, token)))
            return;
        await LoadReferenceDataAsync();
    }
    /// <summary>
    /// Updates the selected carrier's name and domain, plus its text type and popularity when those
    /// entries hold numbers.
    /// </summary>
    private async void UpdatePhoneCarrierBtn_Clicked(object? sender, EventArgs e)
    {
        var referenceScope = await RequireReferenceDataEditAsync("update a phone carrier");
        if (referenceScope is null) return;
        if (!(FindByName("PhoneCarriersPicker") is Picker phoneCarriersPicker) ||
            phoneCarriersPicker.SelectedItem is not PhoneCarrierEntity item)
            return;
        var carrierName = (FindByName("NewPhoneCarrierNameEntry") as Entry)?.Text?.Trim() ?? string.Empty;
        var domain = (FindByName("NewPhoneCarrierDomainEntry") as Entry)?.Text?.Trim() ?? string.Empty;
        // Name and domain are both required; trimming means entries of spaces count as empty.
        if (carrierName.Length == 0 || domain.Length == 0)
        {
            await DisplayAlert("Phone carrier", "Enter the updated carrier name and domain.", "OK");
            return;
        }
        item.CellCarrier = carrierName;
        item.Domain = domain;
        // The text type and popularity are optional: blank or non-numeric text such as "x" leaves
        // the existing value, while "3" sets it to 3.
        if (int.TryParse(
            (FindByName("NewPhoneCarrierTextTypeEntry") as Entry)?.Text,
            out var textTypeId))
        {
            item.TextTypeId = textTypeId;
        }
        if (int.TryParse(
            (FindByName("NewPhoneCarrierPopularityEntry") as Entry)?.Text,
            out var popularityRating))
        {
            item.PopularityRating = popularityRating;
        }
        if (!await CommitReferenceChangeAsync(
            referenceScope,
            (org, token) => _referenceData.UpdateAsync(item, referenceScope.OrganizationId, token)))
            return;
        await LoadReferenceDataAsync();
    }
    /// <summary>
    /// Creates a household for the scope's organization from the name entry.
    /// </summary>
    private async void AddHouseholdBtn_Clicked(object? sender, EventArgs e)
    {
        var referenceScope = await RequireReferenceDataEditAsync("add a household");
        if (referenceScope is null) return;
        // An empty organization id ends the handler silently, before the name is checked.
        if (string.IsNullOrWhiteSpace(referenceScope.OrganizationId)) return;
        var name = (FindByName("HouseholdNameEntry") as Entry)?.Text?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            await DisplayAlert("Household", "Enter a household name.", "OK");
            return;
        }
        if (!await CommitReferenceChangeAsync(
            referenceScope,
            (org, token) => _referenceData.AddAsync(
                new HouseholdEntity
                {
                    OrganizationId = referenceScope.OrganizationId,
                    Name = name
                },
                referenceScope.OrganizationId,
                token)))
            return;
        // The entry is cleared only after a successful commit, so on failure the typed name stays
        // for another try.
        if (FindByName("HouseholdNameEntry") is Entry entry)
            entry.Text = string.Empty;
        await LoadReferenceDataAsync();
    }
    /// <summary>
    /// Renames the selected household using the same name entry the add handler reads.
    /// </summary>
    private async void RenameHouseholdBtn_Clicked(object? sender, EventArgs e)
    {
        var referenceScope = await RequireReferenceDataEditAsync("rename a household");
        if (referenceScope is null) return;
        if (!(FindByName("HouseholdsPicker") is Picker householdsPicker) ||
            householdsPicker.SelectedItem is not HouseholdEntity item)
            return;
        var newName = (FindByName("HouseholdNameEntry") as Entry)?.Text?.Trim() ?? string.Empty;
        if (newName.Length == 0)
        {
            await DisplayAlert("Household", "Enter the updated household name.", "OK");
            return;
        }
        item.Name = newName;
        if (!await CommitReferenceChangeAsync(
            referenceScope,
            (org, token) => _referenceData.UpdateAsync(item, referenceScope.OrganizationId, token)))
            return;
        await LoadReferenceDataAsync();
    }
    /// <summary>
    /// Asks for confirmation, then removes the selected household for the scope's organization.
    /// </summary>
    private async void RemoveHouseholdBtn_Clicked(object? sender, EventArgs e)
    {
        var referenceScope = await RequireReferenceDataEditAsync("remove a household");
        if (referenceScope is null) return;
        if (!(FindByName("HouseholdsPicker") is Picker householdsPicker) ||
            householdsPicker.SelectedItem is not HouseholdEntity item)
            return;
        var confirmed = await DisplayAlert(
            "Confirm",
            $"Remove household '{item.Name}'?",
            "Yes",
            "No");
        // Choosing "No" returns false from the dialog, and nothing is removed.
        if (!confirmed) return;
        if (!await CommitReferenceChangeAsync(
            referenceScope,
            (org, token) => _referenceData.RemoveAsync(item, referenceScope.OrganizationId, token)))
            return;
        // The reload refreshes the households picker; it keeps no selection, since this picker's
        // selection is not restored.
        await LoadReferenceDataAsync();
    }
}
