/*
 * Renders a training view model, or a minutes title and plain text, to PDF bytes synchronously.
 */
namespace CharitySync.Services;

public interface IPdfExportService
{
    byte[] ExportTraining(CharitySync.ViewModels.TrainingViewModel viewModel);

    byte[] ExportMinutes(string title, string plainText);
}
