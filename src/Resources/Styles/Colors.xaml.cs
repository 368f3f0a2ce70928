/*
 * Code-behind for a MAUI resource dictionary defined in XAML.
 */
using Microsoft.Maui.Graphics;

namespace CharitySync.Resources.Styles
{
    public partial class Colors : Microsoft.Maui.Controls.ResourceDictionary
    {
        public Colors()
        {
            // Loads the entries declared in the XAML markup.
            InitializeComponent();
        }
    }
}
