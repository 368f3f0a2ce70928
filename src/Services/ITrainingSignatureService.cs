/*
 * Handles a signature for each attendance of a training session, keyed by organization, session
 * and attendance id. A signature is uploaded from a stream, downloaded as bytes that may be null,
 * or deleted.
 */
namespace CharitySync.Services;

public interface ITrainingSignatureService
{
    Task UploadSignatureAsync(string organizationId, string trainingSessionId, string attendanceId, Stream content, CancellationToken cancellationToken = default);

    Task<byte[]?> DownloadSignatureAsync(string organizationId, string trainingSessionId, string attendanceId, CancellationToken cancellationToken = default);

    Task DeleteSignatureAsync(string organizationId, string trainingSessionId, string attendanceId, CancellationToken cancellationToken = default);
}
