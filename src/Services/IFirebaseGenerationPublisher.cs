/*
 * Publishes one generation request payload to Firebase asynchronously, with optional cancellation.
 */
namespace CharitySync.Services;

public interface IFirebaseGenerationPublisher
{
    Task PublishAsync(
        FirebaseGenerationPublishRequest payload,
        CancellationToken cancellationToken = default);
}
