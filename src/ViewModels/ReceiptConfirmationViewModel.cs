/*
 * Lists active, unexpired pledges that have no recorded payment and lets the user confirm the
 * collection of one. LoadAsync rebuilds _allRows and the paid-id set, then calls ApplyFilter.
 * ConfirmAsync checks the receipt permission, drops the row, and records the collection. For
 * donations, when a handover service was supplied, it also stamps the default handover form.
 */
using System.Collections.ObjectModel;
using CharitySync.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CharitySync.ViewModels;

public partial class ReceiptConfirmationViewModel : ObservableObject
{
    private readonly IDataService _data;
    private readonly DocumentationHandoverService? _handover;
    private readonly object? _compliance;
    private readonly object? _securityLedger;
    private readonly List<PledgeSchedule> _allRows = [];

    public ObservableCollection<PledgeSchedule> Schedules { get; } = new();

    [ObservableProperty]
    private bool _isRefreshing;

    public ReceiptConfirmationViewModel(
        IDataService data,
        DocumentationHandoverService? handover = null,
        object? compliance = null,
        object? securityLedger = null)
    {
        _data = data;
        _handover = handover;
        _compliance = compliance;
        _securityLedger = securityLedger;
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsRefreshing = true;
        try
        {
            _allRows.Clear();
            var today = DateTime.Today;

            var pledges = await _data.GetAllPledgesAsync();
            var payments = await _data.GetPledgePaymentsAsync(null);
            // Any payment at all marks its pledge as paid, whatever the amount; payments without a
            // pledge add null, which matches no pledge.
            _paidPledgeIds = new HashSet<int?>(payments.Select(p => p.PledgeId));
            // The EndDate >= today test keeps pledges that end today.
            foreach (var p in pledges.Where(p => p.IsActive && p.EndDate >= today && !_paidPledgeIds.Contains(p.Id)))
                _allRows.Add(new PledgeSchedule(p, today));

            ApplyFilter();
        }
        finally
        {
            // Runs even when a data call throws, so the refresh indicator does not stay on.
            IsRefreshing = false;
        }
    }

    private HashSet<int?> _paidPledgeIds = [];

    [RelayCommand]
    public async Task ConfirmAsync(PledgeSchedule? row)
    {
        if (row?.Pledge == null)
            return;

        int actualPledgeOrIncomeId = row.Pledge.Id;
        // The session's company wins; the pledge's own company is used only when none is set.
        int? companyId = AppSession.CurrentCompanyId ?? row.Pledge.CompanyId;

        if (!await AppPermissions.EnsureAllowedAsync(
                AppPermissions.ReceiptsConfirm,
                companyId,
                "performing this receipt action",
                required: false))
        {
            return;
        }

        // ApplyFilter runs only when the row was still in the list.
        if (_allRows.Remove(row))
        {
            ApplyFilter();
        }

        await _data.ConfirmIncomeCollectionAsync(actualPledgeOrIncomeId);
        if (_handover != null && row.Pledge.Type == "Donation")
        {
            await _handover.StampDefaultHandoverFormAsync(actualPledgeOrIncomeId);
        }
    }
}
