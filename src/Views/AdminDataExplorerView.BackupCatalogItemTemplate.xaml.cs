/*
 * Builds the display template for backup catalog entries: each entry becomes a vertical stack of
 * five labels, bound to the item's creation text, file name, size, integrity status and retention
 * status.
 */
using CharitySync.Services;
using System.Runtime.CompilerServices;

namespace CharitySync.Views;

public partial class AdminDataExplorerView : ContentPage
{
    private static DataTemplate CreateBackupCatalogItemTemplate()
    {
        // The factory lambda runs once for every view the list creates, so each entry gets its own
        // fresh labels rather than shared instances.
        return new DataTemplate(() =>
        {
            var createdLabel = new Label();
            // The typed lambda binds against the item set as each view's BindingContext.
            createdLabel.SetBinding(Label.TextProperty, static (AdminBackupCatalogItem item) => item.CreatedText);

            var fileNameLabel = new Label();
            fileNameLabel.SetBinding(Label.TextProperty, static (AdminBackupCatalogItem item) => item.FileName);

            var sizeLabel = new Label();
            sizeLabel.SetBinding(Label.TextProperty, static (AdminBackupCatalogItem item) => item.SizeText);

            var integrityLabel = new Label();
            integrityLabel.SetBinding(Label.TextProperty, static (AdminBackupCatalogItem item) => item.IntegrityStatus);

            var retentionLabel = new Label();
            retentionLabel.SetBinding(Label.TextProperty, static (AdminBackupCatalogItem item) => item.RetentionStatus);

            // The order of the children here is the top-to-bottom order shown to the user.
            return new VerticalStackLayout
            {
                Children =
                {
                    createdLabel,
                    fileNameLabel,
                    sizeLabel,
                    integrityLabel,
                    retentionLabel
                }
            };
        });
    }
}
