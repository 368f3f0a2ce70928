namespace CharitySync.Services;

/// <summary>
/// App entry point for creating a complete person through Firestore batch.
/// Local SQLite is not written by this service.
/// </summary>
public interface IPeopleIntakeService
{
    /// <summary>
    /// The command id is optional and is passed with the submission.
    /// </summary>
    Task<PeopleIntakeOutcome> SubmitNewAsync(
        string organizationId,
        PeopleIntakeDraft draft,
        string? commandId,
        CancellationToken token = default);

    /// <summary>
    /// Returns the intake still pending for the organisation.
    /// </summary>
    Task<PeopleIntakePending> GetPendingAsync(
        string organizationId,
        CancellationToken token = default);

    /// <summary>
    /// Resumes a pending intake for the organisation.
    /// </summary>
    Task<PeopleIntakeOutcome> ResumeAsync(
        string organizationId,
        CancellationToken token = default);
}
