/*
 * Declares the admin data explorer page as a partial MAUI ContentPage tied to its XAML file, and
 * nests a private sealed helper class that only this page can reach.
 */
namespace CharitySync.Views;
using global::System;
using global::System.Diagnostics;
using global::System.Diagnostics.CodeAnalysis;
using global::System.Runtime.CompilerServices;
using global::System.ComponentModel;
using global::Microsoft.Maui.Controls;
using global::Microsoft.Maui;
using global::Microsoft.Maui.Controls.Xaml;
using global::System.Runtime.InteropServices;
using global::Microsoft.Maui.Controls.Xaml.Diagnostics;


[global::Microsoft.Maui.Controls.Xaml.XamlFilePathAttribute("Views\\AdminDataExplorerView.xaml")]
public partial class AdminDataExplorerView : global::Microsoft.Maui.Controls.ContentPage
{
    private sealed partial class ExplorerHelper
    {
        /// <summary>
        /// Takes no arguments and runs no statements of its own.
        /// </summary>
        public ExplorerHelper()
        {
        }
    }
}
