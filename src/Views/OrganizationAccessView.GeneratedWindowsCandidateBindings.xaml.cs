/*
 * Reads a duplicate member candidate's display text, or returns the candidate itself, for the
 * organization access page.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;

namespace CharitySync.Views;

[Microsoft.Maui.Controls.Xaml.XamlFilePathAttribute("Views\\OrganizationAccessView.xaml")]
[global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.CharitySyncVtableClasses.CharitySync_Views_Controls_SearchFilterBarViewWinRTTypeDetails))]
[global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Data.INotifyPropertyChanged")]
public partial class OrganizationAccessView : ContentPage
{
    private sealed class CandidateBindings
    {
        /// <summary>
        /// A null candidate gives default, (null, false), so a caller can tell a missing candidate
        /// from one whose DisplayText is null.
        /// </summary>
        private static (string Value, bool HasValue) GetDisplayText(CharitySync.Services.DuplicateMemberCandidate candidate) => candidate is not null ? (candidate.DisplayText, true) : default;

        /// <summary>
        /// Returns the candidate unchanged, even when it is null.
        /// </summary>
        private static object GetCandidate(CharitySync.Services.DuplicateMemberCandidate candidate) => candidate;
    }
}
