/*
 * Holds per-page state for a MAUI content page: a nullable API client, a nullable database context
 * and a mutable picker selection string.
 */
using System.Text.Json;
using CharitySync.Data;
using CharitySync.Services;
using CharitySync.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace CharitySync.Views;

[System.Diagnostics.CodeAnalysis.SuppressMessage("Usage", "MA0004:Use ConfigureAwait", Justification = "MAUI UI thread")]
public partial class OrganizationAccessView : ContentPage
{
    /// <summary>
    /// Readonly yet nullable, so any use must handle null.
    /// </summary>
    private readonly ApiClient? _apiClient;
    private readonly CharitySyncDbContext? _db;
    /// <summary>
    /// Null until a selection is assigned.
    /// </summary>
    private string? _selectedAccessForPicker;
}
