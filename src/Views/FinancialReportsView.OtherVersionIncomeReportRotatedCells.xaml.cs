using CharitySync.Controls;
using CharitySync.ViewModels;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using BrushColor = Microsoft.Maui.Graphics.Color;
using BrushFactory = Microsoft.Maui.Controls.Brush;
using CharitySync.Helpers;
#if WINDOWS
using Microsoft.Maui.Platform;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using WBorderStyle = Microsoft.UI.Xaml.Controls.BorderMode;
using WColor = Windows.UI.Color;
using WFrameworkElement = Microsoft.UI.Xaml.FrameworkElement;
using WGrid = Microsoft.UI.Xaml.Controls.Grid;
using WHorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using WScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode;
using WSolidColorBrush = Microsoft.UI.Xaml.Media.SolidColorBrush;
using WThickness = Microsoft.UI.Xaml.Thickness;
using WVerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;
using MColor = Microsoft.Maui.Graphics.Color;
using WUIElement = Microsoft.UI.Xaml.UIElement;
#endif

namespace CharitySync.Views;

public partial class FinancialReportsView : ContentPage
{
    private sealed class IncomeReportPageSnapshot
    {
        public string HeaderClientLabel { get; init; } = string.Empty;
        public string HeaderRangeText { get; init; } = string.Empty;
        public List<IncomeReportRotatedCell> RotatedHeaders { get; init; } = new();
        public List<IncomeReportTableRow> Rows { get; init; } = new();
    }

    private sealed class IncomeReportRotatedCellAccessors
    {
        private static (decimal Amount, bool Success) TryGetIncomeReportRotatedCellAmount(IncomeReportRotatedCell? value)
        {
            if (value is IncomeReportRotatedCell cell)
            {
                return (cell.Amount, true);
            }

            return default;
        }

        private static void SetIncomeReportRotatedCellAmount(IncomeReportRotatedCell? value, decimal amount)
        {
            if (value is IncomeReportRotatedCell cell)
            {
                cell.Amount = amount;
            }
        }

        private static object? GetIncomeReportRotatedCellSource(IncomeReportRotatedCell? value)
        {
            return value;
        }
    }

#if WINDOWS
	private static WColor ToWindowsColor(BrushColor color)
	{
		var rgbaColor = color.ToRgba();
		return WColor.FromArgb(
			(byte)Math.Round(rgbaColor.Alpha * 255),
			(byte)Math.Round(rgbaColor.Red * 255),
			(byte)Math.Round(rgbaColor.Green * 255),
			(byte)Math.Round(rgbaColor.Blue * 255));
	}

        private static WSolidColorBrush ToSolidBrush(BrushColor color) => new(ToWindowsColor(color));
        private static WSolidColorBrush ToSolidBrush(WColor color) => new(color);
#endif
}
