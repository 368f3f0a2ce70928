/*
 * Tells whether an exception is a COMException with the EFail HRESULT whose stack trace contains
 * the MAUI menu-item CanExecuteChanged frame. The app's handler marks such exceptions as handled.
 */
namespace CharitySync.Services;

internal static class WindowsMenuItemExceptionPolicy
{
	private const int EFail = unchecked((int)0x80004005);
	private const string StaleMenuFrame =
		"Microsoft.Maui.Controls.Platform.MenuItemCommand.OnCanExecuteChanged";

	internal static bool ShouldHandle(Exception exception) =>
		exception is System.Runtime.InteropServices.COMException comException &&
		ShouldHandle(comException.HResult, exception.StackTrace);

	/// <summary>
	/// Matching is ordinal and case-sensitive. A null stack trace never matches.
	/// </summary>
	internal static bool ShouldHandle(int hresult, string? stackTrace)
	{
		return hresult == EFail &&
			stackTrace?.Contains(StaleMenuFrame, StringComparison.Ordinal) == true;
	}
}
