/*
 * Reads one income record's stored type id in its own database session. On the main thread, it
 * sets SelectedIncomeType to the matching entry of the in-memory IncomeTypes list and copies that
 * entry's id and name onto SelectedIncome. A missing record or blank id clears the selection and
 * those fields instead. Exceptions go to the organization-load failure reporter along with
 * OperationStatus.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CharitySync.Data;
using CharitySync.Data.Entities;
using CharitySync.Helpers;
using CharitySync.Services;
using CommunityToolkit.Maui.Views;
using Microsoft.EntityFrameworkCore;
using CharitySync.Views;
using CharitySync.Views.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CharitySync.Messages;

namespace CharitySync.ViewModels;

public partial class IncomeViewModel : ObservableObject, IRecipient<SelectedOrganizationChangedMessage>
{
    private async Task RestoreSelectedIncomeTypeAsync(string incomeId)
    {
        try
        {
            await using var db = await _sessions.OpenAsync();

            // Only the type id column is projected, and row is null when no income has this id.
            var row = await db.Incomes
                .Where(i => i.IncomeId == incomeId)
                .Select(i => new { i.IncomeTypeId })
                .FirstOrDefaultAsync();

            if (!string.IsNullOrWhiteSpace(row?.IncomeTypeId))
            {
                // An id absent from IncomeTypes gives a null match, so the assignments below clear
                // the selection just like the else branch.
                var match = IncomeTypes.FirstOrDefault(t => t.IncomeTypeId == row.IncomeTypeId);
                // The updates are queued on the main thread and not awaited, so they may run after
                // this method returns.
                Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                {
                    SelectedIncomeType = match;
                    if (SelectedIncome is not null)
                    {
                        SelectedIncome.IncomeTypeId = match?.IncomeTypeId;
                        SelectedIncome.IncomeTypeName = match?.Name;
                    }
                });
            }
            else
            {
                Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
                {
                    SelectedIncomeType = null;
                    if (SelectedIncome is not null)
                    {
                        SelectedIncome.IncomeTypeId = null;
                        SelectedIncome.IncomeTypeName = null;
                    }
                });
            }
        }
        catch (Exception ex)
        {
            _organizationLoads.ReportFailure(ex, OperationStatus, "restoring the selected income type", "The income type selection could not be restored.");
        }
    }
}
