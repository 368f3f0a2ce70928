namespace CharitySync.Services;

/// <summary>
/// Sends one request through the verified HTTPS callable transport. The
/// transport must not send or write local database content.
/// </summary>
public interface IPeopleIntakeGateway
{
    /// <summary>
    /// inspectOnly is passed to the server with the request, together with the acting scope.
    /// </summary>
    Task<PeopleIntakeServerReply> SendAsync(
        string requestJson,
        AuthAccessScope actor,
        bool inspectOnly,
        CancellationToken token = default);
}
