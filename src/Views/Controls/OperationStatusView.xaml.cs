/*
 * Code-behind for a reusable content view whose layout is defined in its XAML.
 */
using System.Runtime.CompilerServices;

using CharitySync.Services;

namespace CharitySync.Views.Controls;

public partial class OperationStatusView : ContentView
{
    public OperationStatusView()
    {
        // Builds the XAML-declared elements before any of them can be used.
        InitializeComponent();
    }
}
