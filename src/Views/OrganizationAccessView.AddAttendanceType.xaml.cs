/*
 * Handles the add-attendance-type button: once RequireReferenceDataEditAsync yields a scope and
 * the trimmed name is not blank, the type is committed for _selectedOrgId with the picked default
 * time, then both inputs are reset and the reference data is reloaded.
 */
using System.Linq;
using CharitySync.Data.Entities;
using CharitySync.Services;
using Microsoft.Extensions.DependencyInjection;

namespace CharitySync.Views;

public partial class OrganizationAccessView : ContentPage
{
    private async void OnAddAttendanceTypeClicked(object? sender, EventArgs e)
    {
        var refScope = await RequireReferenceDataEditAsync("add an attendance type");
        if (refScope == null)
            return;

        var name = (FindByName("NewAttendanceTypeEntry") as Entry)?.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(name))
        {
            await DisplayAlert("Attendance type", "Enter an attendance type.", "OK");
            return;
        }

        var defaultWhen = (FindByName("NewAttendanceTypeDefaultWhen") as TimePicker)?.Time ?? new TimeSpan(9, 30, 0);
        // If the commit reports failure, the handler returns before the reset, so the typed name
        // and time stay in place for another try.
        if (!await CommitReferenceChangeAsync(refScope,
                (id, _) => _db.AddAttendanceTypeReferenceAsync(id, name, _selectedOrgId, defaultWhen)))
            return;

        if (FindByName("NewAttendanceTypeEntry") is Entry e2)
            e2.Text = string.Empty;
        if (FindByName("NewAttendanceTypeDefaultWhen") is TimePicker tp2)
            tp2.Time = new TimeSpan(9, 30, 0);
        await LoadReferenceDataAsync();
    }
}
