/*
 * Generated property-change hooks keep the draft income, SelectedIncome, in step with the fund,
 * payment-method and bank-account pickers, and refresh the save state after each change. Fund
 * selection also handles a "(new)" entry that switches the form to new-fund mode. It can also
 * preselect the fund's default income type. Search and view toggles re-run ApplyFilter, and some
 * hooks raise change notifications for dependent computed properties.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using CharitySync.Data.Entities;
using CharitySync.Messages;

namespace CharitySync.ViewModels;

public partial class IncomeViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    /// <summary>
    /// Moves the CollectionChanged subscription to the newly assigned list, so only the current
    /// list reaches OnAvailableFundsChanged.
    /// </summary>
    partial void OnFundsChanged(ObservableCollection<FundEntity> oldValue, ObservableCollection<FundEntity> newValue)
    {
        oldValue.CollectionChanged -= OnAvailableFundsChanged;
        newValue.CollectionChanged += OnAvailableFundsChanged;
        RefreshFundChoices();
    }

    partial void OnSelectedFundChanged(FundEntity value)
    {
        // A draft dated today is created on demand so a picker change made before any draft exists
        // still has a target.
        SelectedIncome ??= new IncomeModelViewEntity { DonationDate = DateTime.Today };

        if (value is null)
        {
            SelectedIncome.FundId = null;
            IsNewFundMode = false;
            NewFundName = string.Empty;
            UpdateCanSave();
            return;
        }

        // The "(new)" entry, matched case-insensitively, is not a stored fund, so FundId stays
        // null until a fund is created.
        if (string.Equals(value.Name, "(new)", StringComparison.OrdinalIgnoreCase))
        {
            IsNewFundMode = true;
            SelectedIncome.FundId = null;
            UpdateCanSave();
            return;
        }

        IsNewFundMode = false;
        SelectedFund = value;
        SelectedIncome.FundId = value.FundId;

        // While _restoringIncomeSelection is set, the fund's default type is not applied, leaving
        // the current income type as is.
        if (!_restoringIncomeSelection && !string.IsNullOrWhiteSpace(value.DefaultIncomeTypeId))
        {
            var defaultType = IncomeTypes.FirstOrDefault(t => t.IncomeTypeId == value.DefaultIncomeTypeId);
            // Assigned even when no match is found, which clears the type selection before the
            // warning.
            SelectedIncomeType = defaultType;

            if (defaultType is null)
            {
                OperationStatus.ShowWarning("This fund's default income type is unavailable. Select a valid type or repair the fund setting in Organization Admin.");
            }
        }

        UpdateCanSave();
    }

    partial void OnIsNewFundModeChanged(bool value) => OnPropertyChanged(nameof(ShowFundPicker));

    partial void OnSelectedPaymentMethodChanged(PaymentMethodEntity value)
    {
        SelectedIncome ??= new IncomeModelViewEntity { DonationDate = DateTime.Today };

        if (value is null)
        {
            // Cleared to an empty string, while PaymentMethodName keeps its previous value.
            SelectedIncome.PaymentMethodId = string.Empty;
            RefreshSelectedReferenceDataStatus();
            UpdateCanSave();
            return;
        }

        SelectedIncome.PaymentMethodId = value.PaymentMethodId;
        SelectedIncome.PaymentMethodName = value.Name;
        RefreshSelectedReferenceDataStatus();
        UpdateCanSave();
    }

    partial void OnSearchQueryChanged(string value) => ApplyFilter();

    partial void OnShowFundAllocationsChanged(bool value)
    {
        OnPropertyChanged(nameof(IsTransactionView));
        ApplyFilter();
    }

    partial void OnIsExpandedChanged(bool value) => OnPropertyChanged(nameof(CanStartIncome));

    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanStartIncome));
        OnPropertyChanged(nameof(CanEditReceipt));
    }

    partial void OnSelectedBankAccountChanged(BankAccountEntity value)
    {
        // Unlike the other pickers, this one never creates a draft; a null account clears both
        // fields.
        if (SelectedIncome is not null)
        {
            SelectedIncome.BankAccountId = value?.BankAccountId;
            SelectedIncome.BankAccountName = value?.AccountName;
        }

        UpdateCanSave();
    }
}
