/*
 * Declares the financial reports page with a parameterless constructor that does no setup of its
 * own.
 */
using CharitySync.Helpers;
using CharitySync.Services;
using CharitySync.ViewModels;
using ClosedXML.Excel;
using Colors = Microsoft.Maui.Graphics.Colors;
using QRCoder;

namespace CharitySync.Views;

public partial class FinancialReportsView : ContentPage
{
    public FinancialReportsView() { }
}
