/*
 * Handles the page's buttons for editing organization reference lists (funds, income types,
 * payment methods, donor types, budget categories, maintenance types and areas, phone types and
 * carriers) and for role and member view access. The reference-list handlers share one path:
 * RequireReferenceDataEditAsync returns a scope or null, which ends the handler. Then the input or
 * picker selection is checked, and removals ask for confirmation. CommitReferenceChangeAsync then
 * runs a lambda that calls _referenceData.AddAsync, RemoveAsync or UpdateAsync. Only when it
 * returns true is the input cleared and LoadReferenceDataAsync run to refresh the lists.
 * Role-mapping removal instead uses RequireOrganizationEdit, an Access.BeginMutation scope and _db
 * directly.
 */
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Services;

namespace CharitySync.Views
{
    public partial class OrganizationAccessView : ContentPage
    {
        /// <summary>
        /// Adds a fund named from NewFundEntry to the organization in the edit scope, then clears
        /// the entry and reloads the reference lists.
        /// </summary>
        private async void AddFundBtn_Clicked(object sender, EventArgs e)
        {
            // The property pattern tests for non-null and binds in one step, so a null result from
            // the permission check returns before anything is read or shown.
            if (await RequireReferenceDataEditAsync("add a fund") is not { } referenceScope)
                return;

            // Passing the edit check does not guarantee an organization id; funds are
            // organization-owned, so a blank id stops here with an alert.
            if (string.IsNullOrWhiteSpace(referenceScope.OrganizationId))
            {
                await DisplayAlert("Select org", "Select an organization first.", "OK");
                return;
            }

            // A missing control, null text or whitespace-only text all end up as an empty string;
            // trimming means " General " is stored as "General".
            var name = (FindByName("NewFundEntry") as Entry)?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(name))
            {
                await DisplayAlert("Fund", "Enter a fund name.", "OK");
                return;
            }

            // An InvalidOperationException that escapes the commit is shown as an alert under the
            // "Fund" title, because nothing can await an async void handler to catch it.
            try
            {
                // The new entity carries the scope's organization id, and the same id is passed as
                // the add call's scope argument; a false result means the change was not saved, so
                // the entry keeps its text.
                if (!await CommitReferenceChangeAsync(
                        referenceScope,
                        (org, token) => _referenceData.AddAsync(new FundEntity
                        {
                            Name = name,
                            OrganizationId = referenceScope.OrganizationId
                        }, referenceScope.OrganizationId, token)))
                    return;
            }
            catch (InvalidOperationException ex)
            {
                await DisplayAlert("Fund", ex.Message, "OK");
                return;
            }

            (FindByName("NewFundEntry") as Entry)?.SetValue(Entry.TextProperty, string.Empty);
            // The reload runs only after a successful commit, so the picker reflects the stored
            // list, including the new fund.
            await LoadReferenceDataAsync(CancellationToken.None);
        }

        private async void RemoveFundBtn_Clicked(object sender, EventArgs e)
        {
            if (await RequireReferenceDataEditAsync("remove a fund") is not { } referenceScope)
                return;

            // With no fund selected, or a selection of another type, the handler returns silently
            // without an alert.
            if ((FindByName("FundsPicker") as Picker)?.SelectedItem is not FundEntity fund)
                return;

            // The two-button DisplayAlert returns true only for "Yes", so "No" or dismissing the
            // dialog cancels the removal.
            if (!await DisplayAlert("Confirm", $"Remove fund '{fund.Name}'?", "Yes", "No"))
                return;

            if (!await CommitReferenceChangeAsync(
                    referenceScope,
                    (org, token) => _referenceData.RemoveAsync(fund, referenceScope.OrganizationId, token)))
                return;

            await LoadReferenceDataAsync(CancellationToken.None);
        }

        /// <summary>
        /// Adds an income type using the same checks as funds, but with its own entry field and
        /// alert titles.
        /// </summary>
        private async void AddIncomeTypeBtn_Clicked(object sender, EventArgs e)
        {
            if (await RequireReferenceDataEditAsync("add an income type") is not { } referenceScope)
                return;

            if (string.IsNullOrWhiteSpace(referenceScope.OrganizationId))
            {
                await DisplayAlert("Select org", "Select an organization first.", "OK");
                return;
            }

            var name = (FindByName("NewIncomeTypeEntry") as Entry)?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(name))
            {
                await DisplayAlert("Income type", "Enter an income type name.", "OK");
                return;
            }

            // Unlike the fund entity, this one is built without an OrganizationId; the
            // organization reaches the store only through the add call's argument.
            var entity = new IncomeTypeEntity { Name = name };
            try
            {
                if (!await CommitReferenceChangeAsync(
                        referenceScope,
                        (org, token) => _referenceData.AddAsync(entity, referenceScope.OrganizationId, token)))
                    return;
            }
            catch (InvalidOperationException ex)
            {
                await DisplayAlert("Income type", ex.Message, "OK");
                return;
            }

            (FindByName("NewIncomeTypeEntry") as Entry)?.SetValue(Entry.TextProperty, string.Empty);
            await LoadReferenceDataAsync(CancellationToken.None);
        }

        /// <summary>
        /// Removes the selected income type after confirmation, reloading the lists only when the
        /// commit succeeds.
        /// </summary>
        private async void RemoveIncomeTypeBtn_Clicked(object sender, EventArgs e)
        {
            if (await RequireReferenceDataEditAsync("remove an income type") is not { } referenceScope)
                return;

            if ((FindByName("IncomeTypesPicker") as Picker)?.SelectedItem is not IncomeTypeEntity item)
                return;
            if (!await DisplayAlert("Confirm", $"Remove income type '{item.Name}'?", "Yes", "No"))
                return;

            // Exceptions are caught here for removal as well as for adding, with the message shown
            // under the "Income type" title.
            try
            {
                if (!await CommitReferenceChangeAsync(
                        referenceScope,
                        (org, token) => _referenceData.RemoveAsync(item, referenceScope.OrganizationId, token)))
                    return;
            }
            catch (InvalidOperationException ex)
            {
                await DisplayAlert("Income type", ex.Message, "OK");
                return;
            }
            await LoadReferenceDataAsync(CancellationToken.None);
        }

        /// <summary>
        /// Adds a payment method, following the same organization and name checks as income types.
        /// </summary>
        private async void AddPaymentMethodBtn_Clicked(object sender, EventArgs e)
        {
            if (await RequireReferenceDataEditAsync("add a payment method") is not { } referenceScope)
                return;

            if (string.IsNullOrWhiteSpace(referenceScope.OrganizationId))
            {
                await DisplayAlert("Select org", "Select an organization first.", "OK");
                return;
            }

            // Empty or whitespace-only input is rejected before any entity is built.
            var name = (FindByName("NewPaymentMethodEntry") as Entry)?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(name))
            {
                await DisplayAlert("Payment method", "Enter a payment method name.", "OK");
                return;
            }

            var entity = new PaymentMethodEntity { Name = name };
            // CommitReferenceChangeAsync shows an InvalidOperationException from AddAsync and
            // returns false, so it does not leave the async void handler.
            if (!await CommitReferenceChangeAsync(
                    referenceScope,
                    (org, token) => _referenceData.AddAsync(entity, referenceScope.OrganizationId, token)))
                return;

            (FindByName("NewPaymentMethodEntry") as Entry)?.SetValue(Entry.TextProperty, string.Empty);
            await LoadReferenceDataAsync(CancellationToken.None);
        }

        /// <summary>
        /// Removes the selected payment method after a confirmation prompt.
        /// </summary>
        private async void RemovePaymentMethodBtn_Clicked(object sender, EventArgs e)
        {
            if (await RequireReferenceDataEditAsync("remove a payment method") is not { } referenceScope)
                return;

            if ((FindByName("PaymentMethodsPicker") as Picker)?.SelectedItem is not PaymentMethodEntity item)
                return;
            if (!await DisplayAlert("Confirm", $"Remove payment method '{item.Name}'?", "Yes", "No"))
                return;

            if (!await CommitReferenceChangeAsync(
                    referenceScope,
                    (org, token) => _referenceData.RemoveAsync(item, referenceScope.OrganizationId, token)))
                return;

            await LoadReferenceDataAsync(CancellationToken.None);
        }

        /// <summary>
        /// Removes the selected donor type; this handler offers removal only.
        /// </summary>
        private async void RemoveDonorTypeBtn_Clicked(object sender, EventArgs e)
        {
            if (await RequireReferenceDataEditAsync("remove a donor type") is not { } referenceScope)
                return;

            if ((FindByName("DonorTypesPicker") as Picker)?.SelectedItem is not DonorTypeEntity item)
                return;
            if (!await DisplayAlert("Confirm", $"Remove donor type '{item.Name}'?", "Yes", "No"))
                return;

            if (!await CommitReferenceChangeAsync(
                    referenceScope,
                    (org, token) => _referenceData.RemoveAsync(item, referenceScope.OrganizationId, token)))
                return;

            await LoadReferenceDataAsync(CancellationToken.None);
        }

        /// <summary>
        /// Adds a budget category as an organization-owned entity, setting OrganizationId on both
        /// the entity and the call.
        /// </summary>
        private async void AddBudgetCategoryBtn_Clicked(object sender, EventArgs e)
        {
            if (await RequireReferenceDataEditAsync("add a budget category") is not { } referenceScope)
                return;

            if (string.IsNullOrWhiteSpace(referenceScope.OrganizationId))
            {
                await DisplayAlert("Select org", "Select an organization first.", "OK");
                return;
            }

            var name = (FindByName("NewBudgetCategoryEntry") as Entry)?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(name))
            {
                await DisplayAlert("Budget category", "Enter a budget category name.", "OK");
                return;
            }

            if (!await CommitReferenceChangeAsync(
                    referenceScope,
                    (org, token) => _referenceData.AddAsync(new BudgetCategoryEntity
                    {
                        Name = name,
                        OrganizationId = referenceScope.OrganizationId
                    }, referenceScope.OrganizationId, token)))
                return;

            (FindByName("NewBudgetCategoryEntry") as Entry)?.SetValue(Entry.TextProperty, string.Empty);
            await LoadReferenceDataAsync(CancellationToken.None);
        }

        /// <summary>
        /// Removes the selected budget category after confirmation.
        /// </summary>
        private async void RemoveBudgetCategoryBtn_Clicked(object sender, EventArgs e)
        {
            if (await RequireReferenceDataEditAsync("remove a budget category") is not { } referenceScope)
                return;

            if ((FindByName("BudgetCategoriesPicker") as Picker)?.SelectedItem is not BudgetCategoryEntity item)
                return;

            if (!await DisplayAlert("Confirm", $"Remove budget category '{item.Name}'?", "Yes", "No"))
                return;

            if (!await CommitReferenceChangeAsync(
                    referenceScope,
                    (org, token) => _referenceData.RemoveAsync(item, referenceScope.OrganizationId, token)))
                return;

            await LoadReferenceDataAsync(CancellationToken.None);
        }

        /// <summary>
        /// Adds a maintenance type. There is no separate organization-id check here; the scope's id
        /// is passed as is.
        /// </summary>
        private async void AddMaintenanceTypeBtn_Clicked(object sender, EventArgs e)
        {
            if (await RequireReferenceDataEditAsync("add a maintenance type") is not { } referenceScope)
                return;

            var name = (FindByName("NewMaintenanceTypeEntry") as Entry)?.Text?.Trim() ?? string.Empty;
            // After Trim, a zero length is equivalent to the whitespace checks used by the other
            // add handlers.
            if (name.Length == 0)
            {
                await DisplayAlert("Maintenance type", "Enter a maintenance type name.", "OK");
                return;
            }

            // Duplicates are checked against the in-memory _maintenanceTypes list, trimmed and
            // case-insensitive. For example, existing " Plumbing " blocks a new "plumbing". The
            // list is only as current as the last LoadReferenceDataAsync.
            if (_maintenanceTypes.Any(item => string.Equals(item.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)))
            {
                await DisplayAlert("Maintenance type", "That maintenance type already exists for this organization.", "OK");
                return;
            }

            if (!await CommitReferenceChangeAsync(
                    referenceScope,
                    (org, token) => _referenceData.AddAsync(new MaintenanceTypeEntity
                    {
                        Name = name,
                        OrganizationId = referenceScope.OrganizationId
                    }, referenceScope.OrganizationId, token)))
                return;

            (FindByName("NewMaintenanceTypeEntry") as Entry)?.SetValue(Entry.TextProperty, string.Empty);
            await LoadReferenceDataAsync(CancellationToken.None);
        }

        /// <summary>
        /// Renames the selected maintenance type to the text in NewMaintenanceTypeEntry, the same
        /// entry the add handler reads.
        /// </summary>
        private async void RenameMaintenanceTypeBtn_Clicked(object sender, EventArgs e)
        {
            if (await RequireReferenceDataEditAsync("rename a maintenance type") is not { } referenceScope)
                return;

            if ((FindByName("MaintenanceTypesPicker") as Picker)?.SelectedItem is not MaintenanceTypeEntity item)
                return;

            // Blank input is rejected before the selected item is touched, so its name is left
            // unchanged.
            var name = (FindByName("NewMaintenanceTypeEntry") as Entry)?.Text?.Trim() ?? string.Empty;
            if (name.Length == 0)
            {
                await DisplayAlert("Maintenance type", "Enter the updated maintenance type name.", "OK");
                return;
            }

            // The picker's object is changed in place before the commit. The reload that replaces
            // it follows only a successful commit. The entry is not cleared after a rename.
            item.Name = name;
            if (!await CommitReferenceChangeAsync(
                    referenceScope,
                    (org, token) => _referenceData.UpdateAsync(item, referenceScope.OrganizationId, token)))
                return;

            await LoadReferenceDataAsync(CancellationToken.None);
        }

        /// <summary>
        /// Removes the selected maintenance type after a confirmation that mentions work-order
        /// history.
        /// </summary>
        private async void RemoveMaintenanceTypeBtn_Clicked(object sender, EventArgs e)
        {
            if (await RequireReferenceDataEditAsync("remove a maintenance type") is not { } referenceScope)
                return;

            if ((FindByName("MaintenanceTypesPicker") as Picker)?.SelectedItem is not MaintenanceTypeEntity item)
                return;

            if (!await DisplayAlert("Confirm", $"Remove maintenance type '{item.Name}'? Existing work orders keep their saved history.", "Yes", "No"))
                return;

            if (!await CommitReferenceChangeAsync(
                    referenceScope,
                    (org, token) => _referenceData.RemoveAsync(item, referenceScope.OrganizationId, token)))
                return;

            await LoadReferenceDataAsync(CancellationToken.None);
        }

        /// <summary>
        /// Adds a maintenance area, with the same trimmed, case-insensitive duplicate check used
        /// for maintenance types.
        /// </summary>
        private async void AddMaintenanceAreaBtn_Clicked(object sender, EventArgs e)
        {
            if (await RequireReferenceDataEditAsync("add a maintenance area") is not { } referenceScope)
                return;

            var name = (FindByName("NewMaintenanceAreaEntry") as Entry)?.Text?.Trim() ?? string.Empty;
            if (name.Length == 0)
            {
                await DisplayAlert("Maintenance area", "Enter a maintenance area name.", "OK");
                return;
            }

            // The check runs against the cached _maintenanceAreas, so " Kitchen " and "kitchen"
            // count as the same name.
            if (_maintenanceAreas.Any(item => string.Equals(item.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)))
            {
                await DisplayAlert("Maintenance area", "That maintenance area already exists for this organization.", "OK");
                return;
            }

            if (!await CommitReferenceChangeAsync(
                    referenceScope,
                    (org, token) => _referenceData.AddAsync(new MaintenanceAreaEntity
                    {
                        Name = name,
                        OrganizationId = referenceScope.OrganizationId
                    }, referenceScope.OrganizationId, token)))
                return;

            (FindByName("NewMaintenanceAreaEntry") as Entry)?.SetValue(Entry.TextProperty, string.Empty);
            await LoadReferenceDataAsync(CancellationToken.None);
        }

        /// <summary>
        /// Renames the selected maintenance area using NewMaintenanceAreaEntry, mutating the item
        /// before committing UpdateAsync.
        /// </summary>
        private async void RenameMaintenanceAreaBtn_Clicked(object sender, EventArgs e)
        {
            if (await RequireReferenceDataEditAsync("rename a maintenance area") is not { } referenceScope)
                return;

            if ((FindByName("MaintenanceAreasPicker") as Picker)?.SelectedItem is not MaintenanceAreaEntity item)
                return;

            var name = (FindByName("NewMaintenanceAreaEntry") as Entry)?.Text?.Trim() ?? string.Empty;
            if (name.Length == 0)
            {
                await DisplayAlert("Maintenance area", "Enter the updated maintenance area name.", "OK");
                return;
            }

            item.Name = name;
            if (!await CommitReferenceChangeAsync(
                    referenceScope,
                    (org, token) => _referenceData.UpdateAsync(item, referenceScope.OrganizationId, token)))
                return;

            await LoadReferenceDataAsync(CancellationToken.None);
        }

        /// <summary>
        /// Removes the selected maintenance area after confirmation, then reloads the lists on
        /// success.
        /// </summary>
        private async void RemoveMaintenanceAreaBtn_Clicked(object sender, EventArgs e)
        {
            if (await RequireReferenceDataEditAsync("remove a maintenance area") is not { } referenceScope)
                return;

            if ((FindByName("MaintenanceAreasPicker") as Picker)?.SelectedItem is not MaintenanceAreaEntity item)
                return;

            if (!await DisplayAlert("Confirm", $"Remove maintenance area '{item.Name}'? Existing work orders keep their saved history.", "Yes", "No"))
                return;

            if (!await CommitReferenceChangeAsync(
                    referenceScope,
                    (org, token) => _referenceData.RemoveAsync(item, referenceScope.OrganizationId, token)))
                return;

            await LoadReferenceDataAsync(CancellationToken.None);
        }

        /// <summary>
        /// Removes the selected phone type; the confirmation shows its TypeOfPhone value because
        /// this entity has no Name used here.
        /// </summary>
        private async void RemovePhoneTypeBtn_Clicked(object sender, EventArgs e)
        {
            if (await RequireReferenceDataEditAsync("remove a phone type") is not { } referenceScope)
                return;

            if ((FindByName("PhoneTypesPicker") as Picker)?.SelectedItem is not TypeOfPhoneLineEntity item)
                return;
            if (!await DisplayAlert("Confirm", $"Remove phone type '{item.TypeOfPhone}'?", "Yes", "No"))
                return;

            if (!await CommitReferenceChangeAsync(
                    referenceScope,
                    (org, token) => _referenceData.RemoveAsync(item, referenceScope.OrganizationId, token)))
                return;

            await LoadReferenceDataAsync(CancellationToken.None);
        }

        /// <summary>
        /// Adds a phone carrier from four entries. Name and domain are required, while text type
        /// and popularity are optional numbers.
        /// </summary>
        private async void AddPhoneCarrierBtn_Clicked(object sender, EventArgs e)
        {
            if (await RequireReferenceDataEditAsync("add a phone carrier") is not { } referenceScope)
                return;

            var name = (FindByName("NewPhoneCarrierNameEntry") as Entry)?.Text?.Trim() ?? string.Empty;
            var domain = (FindByName("NewPhoneCarrierDomainEntry") as Entry)?.Text?.Trim() ?? string.Empty;
            // These two values are not trimmed, but int.TryParse with default styles accepts
            // leading and trailing whitespace, so " 3 " still parses to 3.
            var textTypeText = (FindByName("NewPhoneCarrierTextTypeEntry") as Entry)?.Text ?? string.Empty;
            var popularityText = (FindByName("NewPhoneCarrierPopularityEntry") as Entry)?.Text ?? string.Empty;

            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(domain))
            {
                await DisplayAlert("Phone carrier", "Enter a carrier name and domain.", "OK");
                return;
            }

            // Empty or non-numeric text falls back to 1. So "" or "abc" becomes 1, while "4"
            // becomes 4. Any value that parses is used unchanged, including negatives such as
            // "-2".
            var textTypeId = int.TryParse(textTypeText, out var parsedTextType) ? parsedTextType : 1;
            var popularity = int.TryParse(popularityText, out var parsedPopularity) ? parsedPopularity : 1;

            // The add call passes null rather than the scope's organization id, so carriers are
            // added without an organization argument. Removal below does pass the scope's id.
            if (!await CommitReferenceChangeAsync(
                    referenceScope,
                    (org, token) => _referenceData.AddAsync(new PhoneCarrierEntity
                    {
                        CellCarrier = name,
                        Domain = domain,
                        TextTypeId = textTypeId,
                        PopularityRating = popularity
                    }, null, token)))
                return;

            (FindByName("NewPhoneCarrierNameEntry") as Entry)?.SetValue(Entry.TextProperty, string.Empty);
            (FindByName("NewPhoneCarrierDomainEntry") as Entry)?.SetValue(Entry.TextProperty, string.Empty);
            (FindByName("NewPhoneCarrierTextTypeEntry") as Entry)?.SetValue(Entry.TextProperty, string.Empty);
            (FindByName("NewPhoneCarrierPopularityEntry") as Entry)?.SetValue(Entry.TextProperty, string.Empty);
            // All four carrier entries are cleared before the reload, and only after a successful
            // commit.
            await LoadReferenceDataAsync(CancellationToken.None);
        }

        /// <summary>
        /// Removes the selected carrier after a confirmation showing its CellCarrier value.
        /// </summary>
        private async void RemovePhoneCarrierBtn_Clicked(object sender, EventArgs e)
        {
            if (await RequireReferenceDataEditAsync("remove a phone carrier") is not { } referenceScope)
                return;

            if ((FindByName("PhoneCarriersPicker") as Picker)?.SelectedItem is not PhoneCarrierEntity item)
                return;
            if (!await DisplayAlert("Confirm", $"Remove carrier '{item.CellCarrier}'?", "Yes", "No"))
                return;

            if (!await CommitReferenceChangeAsync(
                    referenceScope,
                    (org, token) => _referenceData.RemoveAsync(item, referenceScope.OrganizationId, token)))
                return;

            await LoadReferenceDataAsync(CancellationToken.None);
        }

        /// <summary>
        /// Removes the role-to-view mapping selected in RoleViewMappingsList. There is no
        /// confirmation prompt, and the organization comes from _selectedOrgId rather than a
        /// reference scope.
        /// </summary>
        private async void RemoveRoleViewMappingBtn_Clicked(object sender, EventArgs e)
        {
            // This check is synchronous and returns a bool, unlike the reference-data check that
            // yields a scope.
            if (!RequireOrganizationEdit("remove role access"))
                return;

            if ((FindByName("RoleViewMappingsList") as CollectionView)?.SelectedItem is not RoleToViewMapDto item)
                return;

            try
            {
                // The mutation scope stays open across both the database removal and the mapping
                // reload, and is disposed when the using block ends or an exception leaves it.
                using (Access.BeginMutation())
                {
                    // The current member's id is passed with the mapping and organization ids. A
                    // false result leaves the list as it was and shows no message.
                    var success = await _db.RemoveRoleToViewMappingAsync(item.RoleToViewXrefId, _selectedOrgId, _auth.GetCurrentMemberId());
                    if (success)
                        await LoadRoleViewMappingsAsync(CancellationToken.None);
                }
            }
            catch (InvalidOperationException ex)
            {
                // Failures go to OperationStatus rather than an alert dialog, and they do not
                // trigger a reload.
                OperationStatus.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Both grant buttons share GrantAccountViewAsync and differ only in the ViewAccessLevel
        /// they pass; this one grants Read, the next grants Edit.
        /// </summary>
        private async void GrantMemberViewBtn_Clicked(object sender, EventArgs e)
            => await GrantAccountViewAsync(ViewAccessLevel.Read);

        private async void GrantMemberEditViewBtn_Clicked(object sender, EventArgs e)
            => await GrantAccountViewAsync(ViewAccessLevel.Edit);
    }
}
