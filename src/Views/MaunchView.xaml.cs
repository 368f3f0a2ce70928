/*
 * Loads the MaunchView page's XAML layout.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using CharitySync.ViewModels;

namespace CharitySync.Views
{
    public partial class MaunchView : ContentPage
    {
        /// <summary>
        /// Returns a new, unstored MaunchViewModel whenever BindingContext holds another type.
        /// </summary>
        private MaunchViewModel ViewModel => BindingContext as MaunchViewModel ?? new MaunchViewModel();
        public MaunchView()
        {
            InitializeComponent();
        }
    }
}
