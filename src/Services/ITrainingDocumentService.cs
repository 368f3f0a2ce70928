/*
 * Manages documents on a training session, each addressed by organization, session and document
 * id. It lists them and uploads a stream with a file name and an optional content type. It also
 * creates a view URI and deletes a document.
 */
namespace CharitySync.Services;

public interface ITrainingDocumentService
{
    Task<IReadOnlyList<TrainingDocumentItem>> ListAsync(string organizationId, string trainingSessionId, CancellationToken cancellationToken = default);

    Task UploadAsync(string organizationId, string trainingSessionId, string documentId, string fileName, string? contentType, Stream content, CancellationToken cancellationToken = default);

    Task<Uri> CreateViewUriAsync(string organizationId, string trainingSessionId, string documentId, CancellationToken cancellationToken = default);

    Task DeleteAsync(string organizationId, string trainingSessionId, string documentId, CancellationToken cancellationToken = default);
}
